/*
 * Stores style definitions inside each drawing database as Xrecords under a two-level
 * named-object-dictionary path ("Telrarex" then "Styles"). Each style gets one Xrecord, keyed by
 * its Guid string, and each database keeps a cache of them that loads on first use. A single
 * manager, created by Start and cleared by Stop, follows databases through construction, open,
 * save and destruction events. Each database's DatabaseStyleCache reads the dictionary on first
 * access, writes it back at BeginSave and drops itself when the styles dictionary is changed or
 * erased from outside. Loaded styles are registered with StyleManager.Default for their database,
 * and deep-clone handling copies the styles dictionary into other databases on WBLOCK and insert.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace Telrarex.Styles
{
    internal class StyleDBManager
    {
        /// <summary>
        /// Key of the root dictionary in the named objects dictionary; the styles dictionary sits
        /// beneath it under _TelrarexStylesDict, so the full path is NOD, then Telrarex, then
        /// Styles.
        /// </summary>
        private const string _TelrarexRootDict = "Telrarex";
        private const string _TelrarexStylesDict = "Styles";

        #region XRecord helper class
        /// <summary>
        /// Pairs one Style with the ObjectId of the Xrecord that stores it; id stays ObjectId.Null
        /// until the record has been written into a dictionary.
        /// </summary>
        private class StyleXRecord
        {
            /// <summary>
            /// Used by Load, which sets id and style itself through the object initializer.
            /// </summary>
            private StyleXRecord()
            {
            }
            public StyleXRecord(Style S)
            {
                style = S;
                id = ObjectId.Null;
            }
            /// <summary>
            /// Returns null unless the Xrecord's first typed value is an XTextString that
            /// Style.Deserialize turns into a style; any values after the first are ignored. It
            /// opens its own OpenCloseTransaction, so it can run while another transaction is
            /// active.
            /// </summary>
            static public StyleXRecord Load(ObjectId id)
            {
                StyleXRecord SXR = null;
                using (OpenCloseTransaction tr = new OpenCloseTransaction())
                {
                    Xrecord xrec = tr.GetObject(id, OpenMode.ForRead) as Xrecord;
                    if (xrec != null)
                    {
                        ResultBufferEnumerator rbe = xrec.Data.GetEnumerator();
                        if (rbe.MoveNext())
                        {
                            if (rbe.Current.TypeCode == (short)DxfCode.XTextString)
                            {
                                Style styleX = Style.Deserialize(rbe.Current.Value as string);
                                if (styleX != null)
                                    SXR = new StyleXRecord() { id = id, style = styleX };
                            }
                        }
                    }
                    tr.Commit();
                }
                return SXR;
            }
            /// <summary>
            /// Serializes the style without its IsDefault state and replaces the whole data of the
            /// given Xrecord with that single text value. Given null, it creates a new Xrecord that
            /// the caller must still add to a dictionary and to its transaction.
            /// </summary>
            public Xrecord Save(Xrecord XR)
            {
                string strXRData = style.Serialize(StyleSerializationFlags.WithoutIsDefault);
                if (XR == null)
                    XR = new Xrecord();
                XR.Data = new ResultBuffer(new TypedValue((int)DxfCode.XTextString, strXRData));
                return XR;
            }
            public ObjectId id { get; set; }
            public Style style { get; private set; }
            /// <summary>
            /// Gives Guid.Empty when no style is held; callers use this value both as cache key and
            /// as dictionary entry name.
            /// </summary>
            public Guid guid { get { if (style == null) return Guid.Empty; return style.Id; } }
        }
        #endregion

        /// <summary>
        /// Instance returns null before Start and after Stop, so callers of Instance must check it.
        /// </summary>
        private static StyleDBManager g_Manager = null;
        public static StyleDBManager Instance { get { return g_Manager; } }

        private StyleDBManager()
        {
            _DBs = new Dictionary<Database, DatabaseStyleCache>();
        }

        /// <summary>
        /// Subscribes to DatabaseConstructed before registering the databases of already open
        /// documents, so databases created later are picked up too. A second call while running
        /// does nothing, and errors while walking documents are only traced, leaving the manager
        /// started.
        /// </summary>
        internal static void Start()
        {
            if (g_Manager == null)
            {
                g_Manager = new StyleDBManager();
                Database.DatabaseConstructed += g_Manager.OnDatabaseConstructed;
                try
                {
                    foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
                        g_Manager.AddDB(doc.Database);
                }
                catch (System.Exception EX)
                {
                    Trace.WriteLine(EX.ToString());
                }
            }
        }
        /// <summary>
        /// Unhooks the construction event and drops every per-database cache and its StyleManager
        /// table. It then clears the instance so a later Start builds a fresh one.
        /// </summary>
        internal static void Stop()
        {
            if (g_Manager != null)
            {
                Database.DatabaseConstructed -= g_Manager.OnDatabaseConstructed;
                g_Manager.RemoveAll();
                g_Manager = null;
            }
        }

        /// <summary>
        /// Looks up the styles dictionary read-only without creating anything and returns
        /// ObjectId.Null if any level is missing. The finally block commits the transaction even on
        /// the early returns inside try.
        /// </summary>
        public static ObjectId GetStyleDictionaryId(Database db)
        {
            if (db == null)
                return ObjectId.Null;

            ObjectId objId = ObjectId.Null;
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                try
                {
                    DBDictionary dictND = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (dictND == null || !dictND.Contains(_TelrarexRootDict))
                        return ObjectId.Null;
                    ObjectId objidRoot = dictND.GetAt(_TelrarexRootDict);
                    if (objidRoot.IsNull)
                        return ObjectId.Null;
                    dictND = tr.GetObject(objidRoot, OpenMode.ForRead) as DBDictionary;
                    if (dictND == null || !dictND.Contains(_TelrarexStylesDict))
                        return ObjectId.Null;
                    objId = dictND.GetAt(_TelrarexStylesDict);
                }
                finally
                {
                    tr.Commit();
                }
            }
            return objId;
        }
        /// <summary>
        /// Returns the styles dictionary id, creating the root and styles dictionaries as needed.
        /// Both are created with TreatElementsAsHard so their entries are hard-owned and travel
        /// with WBLOCK cloning.
        /// </summary>
        internal static ObjectId CreateStyleDictionary(Database db)
        {
            if (db == null)
                return ObjectId.Null;
            ObjectId objId = ObjectId.Null;
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                try
                {
                    // CreateRootDictionary commits its own transaction before this one reads the
                    // root, so a root created just now is already visible here.
                    ObjectId objidRoot = CreateRootDictionary(db);
                    if (objidRoot.IsNull)
                        return ObjectId.Null;

                    DBDictionary dictRoot = tr.GetObject(objidRoot, OpenMode.ForRead) as DBDictionary;
                    if (dictRoot.Contains(_TelrarexStylesDict))
                        objId = dictRoot.GetAt(_TelrarexStylesDict);
                    if (objId.IsNull)
                    {
                        // The root was opened read-only; it is upgraded only when the styles child
                        // has to be added.
                        if (!dictRoot.IsWriteEnabled) dictRoot.UpgradeOpen();
                        DBDictionary dictNew = new DBDictionary();
                        dictNew.TreatElementsAsHard = true;
                        objId = dictRoot.SetAt(_TelrarexStylesDict, dictNew);
                        tr.AddNewlyCreatedDBObject(dictNew, true);
                    }
                }
                finally
                {
                    tr.Commit();
                }
            }
            return objId;
        }
        /// <summary>
        /// Read-only counterpart of CreateRootDictionary; returns ObjectId.Null when the root entry
        /// does not exist.
        /// </summary>
        public static ObjectId GetRootDictionaryId(Database db)
        {
            if (db == null)
                return ObjectId.Null;
            ObjectId objId = ObjectId.Null;
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                DBDictionary dictND = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (dictND != null && dictND.Contains(_TelrarexRootDict))
                    objId = dictND.GetAt(_TelrarexRootDict);
                tr.Commit();
            }
            return objId;
        }
        internal static ObjectId CreateRootDictionary(Database db)
        {
            if (db == null)
                return ObjectId.Null;

            ObjectId objId = ObjectId.Null;
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {

                try
                {
                    DBDictionary dictND = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (dictND == null)
                        return ObjectId.Null;
                    if (dictND.Contains(_TelrarexRootDict))
                        objId = dictND.GetAt(_TelrarexRootDict);
                    // The named objects dictionary is opened for write only when the root entry is
                    // missing, so existing drawings are not written here.
                    if (objId.IsNull)
                    {
                        dictND.UpgradeOpen();
                        DBDictionary dictNew = new DBDictionary();
                        dictNew.TreatElementsAsHard = true;
                        objId = dictND.SetAt(_TelrarexRootDict, dictNew);
                        tr.AddNewlyCreatedDBObject(dictNew, true);
                    }
                }
                finally
                {
                    tr.Commit();
                }
            }
            return objId;
        }

        #region Databases
        /// <summary>
        /// Per-database caches keyed by the Database object; AddDB, RemoveDB and the public load
        /// and purge methods lock on this dictionary.
        /// </summary>
        private Dictionary<Database, DatabaseStyleCache> _DBs;

        /// <summary>
        /// Holds the loaded styles of one database and watches its styles dictionary. _styles is
        /// null until LoadStyles runs and is set back to null by ResetStyleCache, so readers call
        /// LoadStyles(false) first to rebuild it on demand.
        /// </summary>
        private class DatabaseStyleCache
        {
            private Database _db;

            private Dictionary<Guid, StyleXRecord> _styles;

            /// <summary>
            /// Id of the styles dictionary whose Erased, Modified and SubObjectModified events this
            /// cache has hooked, or ObjectId.Null when none.
            /// </summary>
            private ObjectId _idStylesWithReactors = ObjectId.Null;
            /// <summary>
            /// Set while this cache writes into the styles dictionary itself, so the Modified
            /// events it causes do not throw the cache away.
            /// </summary>
            private bool _bSkipOnModified;

            public DatabaseStyleCache(Database db)
            {
                _db = db;
                _styles = null;
            }
            /// <summary>
            /// Leaves the hooks alone when they are already on this very object; otherwise the old
            /// hooks are removed first. It also clears _bSkipOnModified, so a caller about to write
            /// must set the flag again afterwards.
            /// </summary>
            private void AddStyleReactors(DBObject dbS)
            {
                _bSkipOnModified = false;
                if (dbS != null && dbS.ObjectId == _idStylesWithReactors)
                    return;
                RemoveStyleReactors();
                _idStylesWithReactors = dbS.ObjectId;
                if (!_idStylesWithReactors.IsNull)
                {
                    dbS.Erased += OnStyleErased;
                    dbS.Modified += OnStyleModified;
                    dbS.SubObjectModified += OnStyleModified;
                }
            }
            /// <summary>
            /// Unhooks by reopening the recorded dictionary read-only. A null or no longer valid id
            /// is simply forgotten, and an exception is traced and leaves the id recorded.
            /// </summary>
            private void RemoveStyleReactors()
            {
                _bSkipOnModified = false;
                ObjectId objId = _idStylesWithReactors;
                if (objId.IsNull || !objId.IsValid)
                {
                    _idStylesWithReactors = ObjectId.Null;
                    return;
                }
                using (OpenCloseTransaction tr = new OpenCloseTransaction())
                {
                    try
                    {
                        DBObject dbS = tr.GetObject(objId, OpenMode.ForRead);
                        if (dbS != null)
                        {
                            dbS.Erased -= OnStyleErased;
                            dbS.Modified -= OnStyleModified;
                            dbS.SubObjectModified -= OnStyleModified;
                            _idStylesWithReactors = ObjectId.Null;
                        }
                    }
                    catch (System.Exception EX)
                    {
                        Trace.WriteLine(EX.ToString());
                    }
                    finally
                    {
                        tr.Commit();
                    }
                }
            }
            /// <summary>
            /// Unhooks the events from the object passed in, without reopening it; used in the
            /// event handlers and in SaveStyles, where the dictionary is already open.
            /// </summary>
            private bool RemoveStyleReactors(object sender)
            {
                _bSkipOnModified = false;
                DBObject dbS = sender as DBObject;
                if (dbS == null && dbS.Id != _idStylesWithReactors)
                    return false;
                try
                {
                    dbS.Erased -= OnStyleErased;
                    dbS.Modified -= OnStyleModified;
                    dbS.SubObjectModified -= OnStyleModified;
                    _idStylesWithReactors = ObjectId.Null;
                }
                catch (System.Exception EX)
                {
                    Trace.WriteLine(EX.ToString());
                    return false;
                }
                return true;
            }
            /// <summary>
            /// An outside erase of the styles dictionary drops the hooks and the cache, and the
            /// next read reloads from the database.
            /// </summary>
            private void OnStyleErased(object sender, ObjectErasedEventArgs e)
            {
                RemoveStyleReactors(sender);
                ResetStyleCache();
            }
            /// <summary>
            /// Ignored while this cache is writing; any other change resets the cache so the next
            /// read reloads from the database.
            /// </summary>
            private void OnStyleModified(object sender, EventArgs e)
            {
                if (_bSkipOnModified)
                    return;
                RemoveStyleReactors(sender);
                ResetStyleCache();
            }

            /// <summary>
            /// Discards the loaded styles, drops the dictionary hooks, resets this database's table
            /// in StyleManager.Default and raises OnDBStylesModified with the database as sender.
            /// </summary>
            public void ResetStyleCache()
            {
                _styles = null;
                RemoveStyleReactors();
                StyleManager.Default.ResetDatabaseTable(_db);
                if (OnDBStylesModified != null)
                    OnDBStylesModified(_db, EventArgs.Empty);
            }
            /// <summary>
            /// Used when the database goes away: like ResetStyleCache, but it removes the
            /// StyleManager table instead of resetting it, raises no event and only traces errors.
            /// </summary>
            public void RemoveStyleCache()
            {
                try
                {
                    _styles = null;
                    RemoveStyleReactors();
                    StyleManager.Default.RemoveDatabaseTable(_db);
                }
                catch (System.Exception EX)
                {
                    Trace.WriteLine(EX.ToString());
                }
            }
            /// <summary>
            /// Returns null for a Guid not stored in this database; it does not fall back to
            /// StyleManager.Default.
            /// </summary>
            public Style GetStyle(Guid key)
            {
                LoadStyles(false);
                StyleXRecord SXR;
                if (!_styles.TryGetValue(key, out SXR))
                    return null;
                return SXR.style;
            }
            /// <summary>
            /// Ensures the style with this key is stored in the database and returns the database's
            /// copy. A cached style is returned as is, even when SNew differs. Otherwise SNew, or
            /// the StyleManager.Default style with that key, is cloned and written as a new Xrecord
            /// named by its Guid string. Returns null for Guid.Empty, when no style is found, or
            /// when writing fails.
            /// </summary>
            public Style UseStyle(Guid key, Style SNew)
            {
                if (key == Guid.Empty)
                    return null;
                LoadStyles(false);
                StyleXRecord SXR;
                if (_styles.TryGetValue(key, out SXR))
                    return SXR.style;
                Style S = SNew ?? StyleManager.Default[key];
                if (S == null)
                    return null;
                // The Id check sits outside the try, so this AutoCAD exception reaches the caller
                // instead of being traced.
                if (S.Id != key)
                    throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.WrongObjectType);
                Style SFinal = null;
                try
                {
                    SFinal = S.Clone(false);
                    SXR = new StyleXRecord(SFinal);
                    using (OpenCloseTransaction tr = new OpenCloseTransaction())
                    {
                        try
                        {
                            // Creates the root and styles dictionaries on first use.
                            ObjectId idStylesDB = CreateStyleDictionary(_db);
                            DBDictionary dictStylesDB = (DBDictionary)tr.GetObject(idStylesDB, OpenMode.ForWrite);
                            // Hooks are attached before the write and _bSkipOnModified is set
                            // afterwards, because AddStyleReactors clears the flag.
                            AddStyleReactors(dictStylesDB);
                            _bSkipOnModified = true;
                            Xrecord XR = SXR.Save(null);
                            SXR.id = dictStylesDB.SetAt(SXR.guid.ToString(), XR);
                            tr.AddNewlyCreatedDBObject(XR, true);
                        }
                        finally
                        {
                            // The dictionary is closed at commit, which is where its Modified
                            // event fires, so the skip flag is cleared only after the commit.
                            tr.Commit();
                            _bSkipOnModified = false;
                        }
                    }
                    // When _styles is null the record is not added here; the next LoadStyles reads
                    // it from the dictionary.
                    if (_styles != null)
                        _styles.Add(SXR.guid, SXR);
                    // Registers the stored copy with StyleManager.Default for this database
                    // through AddIfAbsent.
                    StyleManager.Default.AddIfAbsent(SXR.style, _db);
                }
                catch (System.Exception EX)
                {
                    SFinal = null;
                    Trace.WriteLine("Error adding Telrarex DB style: " + EX.ToString());
                }
                return SFinal;
            }
            /// <summary>
            /// With bForceReload false this loads only when nothing is cached. Loading first resets
            /// the cache, which raises OnDBStylesModified, then reads each Xrecord of the styles
            /// dictionary and hooks its events. A database without a styles dictionary ends with an
            /// empty, non-null cache.
            /// </summary>
            public void LoadStyles(bool bForceReload)
            {
                if (_styles != null && bForceReload == false)
                    return;
                if (_db == null)
                    return;
                ResetStyleCache();
                Dictionary<Guid, StyleXRecord> styles = new Dictionary<Guid, StyleXRecord>();
                ObjectId idStylesDB = StyleDBManager.GetStyleDictionaryId(_db);
                if (!idStylesDB.IsNull)
                {
                    using (OpenCloseTransaction tr = new OpenCloseTransaction())
                    {
                        DBDictionary dictStylesDB = tr.GetObject(idStylesDB, OpenMode.ForRead) as DBDictionary;
                        if (dictStylesDB != null)
                        {
                            AddStyleReactors(dictStylesDB);
                            foreach (DBDictionaryEntry entry in dictStylesDB)
                            {
                                try
                                {
                                    // An entry is kept only if its key parses as a Guid, its
                                    // Xrecord deserializes, the style's Id equals that Guid and
                                    // the Guid was not seen before. Otherwise the exception is
                                    // traced and the entry skipped but left in the dictionary
                                    // until SaveStyles removes it; an entry named "abc", for
                                    // example, fails in the Guid constructor.
                                    Guid key = new Guid(entry.Key);
                                    StyleXRecord SXR = StyleXRecord.Load(entry.Value);
                                    if (SXR == null || SXR.guid != key || styles.ContainsKey(SXR.guid))
                                        throw new System.Exception("Invalid Telrarex style XRecord.");
                                    styles.Add(SXR.guid, SXR);
                                    StyleManager.Default.AddIfAbsent(SXR.style, _db);
                                }
                                catch (System.Exception EX)
                                {
                                    Trace.WriteLine("Invalid Telrarex style XRecord: " + EX.ToString());

                                }
                            }
                        }
                        tr.Commit();
                    }
                }
                _styles = styles;

            }
            /// <summary>
            /// Writes the cache back into the styles dictionary inside a database transaction:
            /// missing records are added, misnamed ones renamed and rewritten, and entries not in
            /// the cache are removed and erased. Does nothing when the cache has not been loaded,
            /// so an untouched database is not written. The dictionary hooks are removed for the
            /// write and restored in finally.
            /// </summary>
            public void SaveStyles(bool bForceRewrite)
            {
                if (_db == null || _styles == null)
                    return;

                ObjectId idStylesDB = ObjectId.Null;
                try
                {
                    using (Transaction tr = _db.TransactionManager.StartTransaction())
                    {
                        idStylesDB = CreateStyleDictionary(_db);
                        if (idStylesDB.IsNull)
                            return;
                        DBDictionary dictStylesDB = (DBDictionary)tr.GetObject(idStylesDB, OpenMode.ForWrite);
                        // Unhooking before the edits keeps them from resetting the cache while it
                        // is being written.
                        RemoveStyleReactors(dictStylesDB);

                        foreach (StyleXRecord SXR in _styles.Values)
                        {
                            // A record with no id, or whose id is no longer an entry of the
                            // dictionary, gets a fresh Xrecord under its Guid string.
                            if (SXR.id.IsNull || !dictStylesDB.Contains(SXR.id))
                            {
                                Xrecord xrec = SXR.Save(null);
                                SXR.id = dictStylesDB.SetAt(SXR.guid.ToString(), xrec);
                                tr.AddNewlyCreatedDBObject(xrec, true);
                            }
                            else
                            {
                                // With bForceRewrite false, a record whose entry name already
                                // equals its Guid string, ignoring case, is left untouched.
                                // Otherwise the entry is renamed to the Guid string and the
                                // Xrecord data is overwritten in place.
                                string strName = dictStylesDB.NameAt(SXR.id);
                                if (bForceRewrite == false)
                                {
                                    if (strName.Equals(SXR.guid.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                        continue;
                                }
                                dictStylesDB.SetName(strName, SXR.guid.ToString());
                                Xrecord xrec = tr.GetObject(SXR.id, OpenMode.ForWrite) as Xrecord;
                                xrec = SXR.Save(xrec);
                            }
                        }
                        // Names are collected first and removed afterwards, since the dictionary
                        // is being enumerated here.
                        List<string> unused = new List<string>();
                        foreach (DBDictionaryEntry entry in dictStylesDB)
                        {
                            try
                            {
                                // Keys that are not valid Guid strings count as unused too and are
                                // removed.
                                Guid key = new Guid(entry.Key);
                                if (!_styles.ContainsKey(key))
                                    unused.Add(entry.Key);
                            }
                            catch (System.Exception)
                            {
                                unused.Add(entry.Key);
                            }
                        }
                        foreach (string strGuid in unused)
                        {
                            // Remove only detaches the entry, so the returned object is also
                            // opened and erased.
                            ObjectId idDict = dictStylesDB.Remove(strGuid);
                            DBObject dbO = tr.GetObject(idDict, OpenMode.ForWrite);
                            if (dbO != null) dbO.Erase();
                        }
                        tr.Commit();
                    }
                }
                finally
                {
                    // Reattaches the hooks whenever the styles dictionary id was obtained, even if
                    // the write threw.
                    if (!idStylesDB.IsNull)
                    {
                        OpenCloseTransaction tr = new OpenCloseTransaction();
                        try
                        {
                            DBDictionary dictStylesDB = (DBDictionary)tr.GetObject(idStylesDB, OpenMode.ForRead);
                            AddStyleReactors(dictStylesDB);
                        }
                        finally
                        {
                            tr.Commit();
                        }
                    }
                }
            }
            /// <summary>
            /// Removes every stored style that no entity references. It loads the cache, collects
            /// the style ids used in all non-xref block records, drops the others from the cache
            /// and saves, then resets the cache so the next access rereads the database. With
            /// bSearchErasedEntities, styles used only by erased entities are kept.
            /// </summary>
            public void PurgeUnusedStyles(bool bSearchErasedEntities)
            {
                LoadStyles(false);
                if (_styles == null)
                    return;
                HashSet<Guid> hsUsed = null;
                StyleDBManager.FindStylesInUse(_db, ref hsUsed, bSearchErasedEntities);
                HashSet<Guid> hsUnused = new HashSet<Guid>(_styles.Keys);
                // hsUsed is not null here, because FindStylesInUse creates the set when it is
                // passed null.
                hsUnused.ExceptWith(hsUsed);

                foreach (Guid gUnusedStyle in hsUnused)
                    _styles.Remove(gUnusedStyle);
                SaveStyles(false);
                ResetStyleCache();
            }

            /// <summary>
            /// A null EntityType returns all styles; otherwise only styles whose EntityType is that
            /// exact Type are returned, so base or derived types do not match.
            /// </summary>
            public List<Style> GetStyles(Type EntityType)
            {
                LoadStyles(false);
                List<Style> styles = new List<Style>(_styles.Count);
                if (EntityType != null)
                {
                    foreach (KeyValuePair<Guid, StyleXRecord> kv in _styles)
                        if (kv.Value.style.EntityType == EntityType)
                            styles.Add(kv.Value.style);
                }
                else
                {
                    foreach (KeyValuePair<Guid, StyleXRecord> kv in _styles)
                        styles.Add(kv.Value.style);
                }
                return styles;
            }
        }
        /// <summary>
        /// Returns the existing cache for a database, or creates and registers one and hooks its
        /// destruction, open-complete and save events on that first registration. Returns null for
        /// a null db; creating the cache loads no styles.
        /// </summary>
        private DatabaseStyleCache AddDB(Database db)
        {
            if (_DBs == null || db == null)
                return null;
            DatabaseStyleCache SX = null;
            lock (_DBs)
            {
                if (!_DBs.TryGetValue(db, out SX))
                {
                    SX = new DatabaseStyleCache(db);
                    _DBs.Add(db, SX);
                    db.DatabaseToBeDestroyed += OnDatabaseToBeDestroyed;
                    db.InitialDwgFileOpenComplete += OnInitialDwgFileOpenComplete;
                    db.BeginSave += OnBeginSave;
                }
            }
            return SX;
        }
        /// <summary>
        /// Drops the cache's StyleManager table before removing the cache and unhooking the
        /// database events.
        /// </summary>
        private void RemoveDB(Database db)
        {
            if (_DBs == null)
                return;
            lock (_DBs)
            {
                DatabaseStyleCache SX = null;
                if (_DBs.TryGetValue(db, out SX) && SX != null)
                    SX.RemoveStyleCache();
                if (_DBs.Remove(db) && db != null)
                {
                    db.DatabaseToBeDestroyed -= OnDatabaseToBeDestroyed;
                    db.InitialDwgFileOpenComplete -= OnInitialDwgFileOpenComplete;
                    db.BeginSave -= OnBeginSave;
                }
            }
        }
        private void RemoveAll()
        {
            try
            {
                // Works on a copy of the keys because RemoveDB changes _DBs during the loop.
                List<Database> dbs = new List<Database>(_DBs.Keys);
                foreach (Database db in dbs)
                    RemoveDB(db);
            }
            catch (System.Exception EX)
            {
                Trace.WriteLine(EX.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Adds to Used the non-empty style ids found in entity headers of every block table record
        /// except external and overlay references, creating the set if null. Existing contents are
        /// kept, so calls can accumulate. With bSearchErased, erased block records and erased
        /// entities are included, and objects whose header cannot be read are skipped.
        /// </summary>
        public static void FindStylesInUse(Database db, ref HashSet<Guid> Used, bool bSearchErased)
        {
            if (Used == null)
                Used = new HashSet<Guid>();
            if (db == null)
                return;
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                BlockTable tbl = tr.GetObject(db.BlockTableId, OpenMode.ForRead, bSearchErased) as BlockTable;
                if (tbl == null)
                    return;
                if (bSearchErased)
                    tbl = tbl.IncludingErased;
                foreach (ObjectId idBlk in tbl)
                {
                    try
                    {
                        BlockTableRecord BTR = tr.GetObject(idBlk, OpenMode.ForRead, bSearchErased) as BlockTableRecord;
                        if (BTR == null)
                            continue;
                        if (BTR.IsFromExternalReference || BTR.IsFromOverlayReference)
                            continue;
                        if (bSearchErased)
                            BTR = BTR.IncludingErased;
                        foreach (ObjectId idObj in BTR)
                        {
                            try
                            {
                                DBObject dbObj = tr.GetObject(idObj, OpenMode.ForRead, bSearchErased);
                                Overrules.OverrulesHelper.EntityHeader eh = Overrules.OverrulesHelper.GetEntityHeader(dbObj);
                                if (eh == null)
                                    continue;
                                if (eh.StyleId != Guid.Empty)
                                    Used.Add(eh.StyleId);
                            }
                            catch (System.Exception)
                            {
                                continue;
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                }
                tr.Commit();
            }
        }
        /// <summary>
        /// Lists the ids of objects whose entity header carries gStyle, skipping xref and overlay
        /// blocks and erased objects while still opening objects on locked layers. Returns null for
        /// a null database and an empty list when nothing matches.
        /// </summary>
        public static List<ObjectId> FindEntities(Database db, Guid gStyle)
        {
            if (db == null)
                return null;
            List<ObjectId> Objs = new List<ObjectId>();
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                BlockTable tbl = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (tbl == null)
                    return Objs;
                foreach (ObjectId idBlk in tbl)
                {
                    try
                    {
                        BlockTableRecord BTR = tr.GetObject(idBlk, OpenMode.ForRead) as BlockTableRecord;
                        if (BTR == null)
                            continue;
                        if (BTR.IsFromExternalReference || BTR.IsFromOverlayReference)
                            continue;
                        foreach (ObjectId idObj in BTR)
                        {
                            try
                            {
                                DBObject dbObj = tr.GetObject(idObj, OpenMode.ForRead, false, true);
                                Overrules.OverrulesHelper.EntityHeader eh = Overrules.OverrulesHelper.GetEntityHeader(dbObj);
                                if (eh == null)
                                    continue;
                                if (eh.StyleId == gStyle)
                                    Objs.Add(idObj);
                            }
                            catch (System.Exception EX)
                            {
                                Trace.WriteLine("Find entities: " + EX.ToString());
                                continue;
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                }
                tr.Commit();
            }
            return Objs;
        }

        #region Reactors
        /// <summary>
        /// Each new database is registered here, so its open-complete and save events are hooked
        /// before a drawing is read into it.
        /// </summary>
        private void OnDatabaseConstructed(object sender, EventArgs e)
        {
            AddDB(sender as Database);
        }
        private void OnDatabaseToBeDestroyed(object sender, EventArgs e)
        {
            RemoveDB(sender as Database);
        }
        /// <summary>
        /// After a drawing is read, its styles are force-reloaded from the file, replacing anything
        /// cached before the read finished.
        /// </summary>
        private void OnInitialDwgFileOpenComplete(object sender, EventArgs e)
        {
            AddDB(sender as Database).LoadStyles(true);
        }
        /// <summary>
        /// Writes the cache into the drawing just before it is saved, so styles added since the
        /// last load end up in the file.
        /// </summary>
        private void OnBeginSave(object sender, DatabaseIOEventArgs e)
        {
            Database db = sender as Database;
            DatabaseStyleCache SX = null;
            if (_DBs.TryGetValue(db, out SX))
                SX.SaveStyles(false);
        }
        /// <summary>
        /// Brings styles across when objects are cloned from one database into another. WBLOCK
        /// clones the whole root dictionary into the destination. INSERT and INSERTCOPY copy only
        /// styles whose Guid entry is missing there, so the destination's existing version of a
        /// style wins. Same-database clones, other contexts and sources without a styles dictionary
        /// are ignored.
        /// </summary>
        internal void OnBeginDeepCloneTranslation(object sender, IdMappingEventArgs e)
        {
            if (
                e.IdMapping.DeepCloneContext != DeepCloneType.Wblock &&
                e.IdMapping.DeepCloneContext != DeepCloneType.Insert &&
                e.IdMapping.DeepCloneContext != DeepCloneType.InsertCopy
                )
                return;

            Database origDb = e.IdMapping.OriginalDatabase;
            Database destDb = e.IdMapping.DestinationDatabase;
            if (origDb == destDb)
                return;
            ObjectId idOrig = GetStyleDictionaryId(origDb);
            if (idOrig.IsNull)
                return;

            AddDB(origDb);
            DatabaseStyleCache dSC = AddDB(destDb);
            if (e.IdMapping.DeepCloneContext == DeepCloneType.Wblock)
            {
                using (Transaction tr = destDb.TransactionManager.StartTransaction())
                {
                    using (OpenCloseTransaction trOC = origDb.TransactionManager.StartOpenCloseTransaction())
                    {
                        DBDictionary dict = (DBDictionary)trOC.GetObject(idOrig, OpenMode.ForRead);
                        // Hard ownership on both the styles dictionary and its owner makes the
                        // WblockClone below carry every style Xrecord with it.
                        if (!dict.TreatElementsAsHard)
                        {
                            dict.UpgradeOpen();
                            dict.TreatElementsAsHard = true;
                            dict.DowngradeOpen();
                        }
                        DBDictionary dictRoot = (DBDictionary)trOC.GetObject(dict.OwnerId, OpenMode.ForRead);
                        if (!dictRoot.TreatElementsAsHard)
                        {
                            dictRoot.UpgradeOpen();
                            dictRoot.TreatElementsAsHard = true;
                            dictRoot.DowngradeOpen();
                        }
                        // Clones the root dictionary, with the styles dictionary and its Xrecords,
                        // into the destination using the running clone operation's id mapping.
                        DBObject objX = dictRoot.WblockClone(destDb, e.IdMapping, false);
                        if (objX != null && objX != dictRoot)
                            tr.AddNewlyCreatedDBObject(objX, true);
                        trOC.Commit();
                    }
                    tr.Commit();
                    // Resetting the destination cache makes it reread the newly cloned dictionary
                    // on its next access.
                    dSC.ResetStyleCache();
                }
                return;
            }

            // Insert: copy out parts that are missing

            using (Transaction tr = destDb.TransactionManager.StartTransaction())
            {
                ObjectId idDest = CreateStyleDictionary(destDb);
                if (idDest.IsNull)
                    return;
                DBDictionary dictD = (DBDictionary)tr.GetObject(idDest, OpenMode.ForWrite);
                using (OpenCloseTransaction trOC = origDb.TransactionManager.StartOpenCloseTransaction())
                {
                    DBDictionary dictO = (DBDictionary)trOC.GetObject(idOrig, OpenMode.ForRead);
                    if (dictO != null)
                    {
                        foreach (DBDictionaryEntry entry in dictO)
                        {
                            if (!dictD.Contains(entry.Key))
                            {
                                DBObject objO = trOC.GetObject(entry.Value, OpenMode.ForRead);
                                // Each missing Xrecord is deep-cloned with the destination styles
                                // dictionary as owner and then stored under the same Guid key.
                                DBObject objX = objO.DeepClone(dictD, e.IdMapping, true);
                                if (objX != null)
                                {
                                    if (objX != objO )
                                        tr.AddNewlyCreatedDBObject(objX, true);
                                    dictD.SetAt(entry.Key, objX);
                                }
                            }
                        }
                    }
                    trOC.Commit();
                }
                tr.Commit();
                dSC.ResetStyleCache();
            }
        }
        /// <summary>
        /// Raised by ResetStyleCache with the affected Database as sender, which includes every
        /// load.
        /// </summary>
        public static event EventHandler OnDBStylesModified;

        #endregion

        #region style Access

        /// <summary>
        /// These accessors register the database on first use, unlike GetDatabaseStyles, which only
        /// reads databases already known.
        /// </summary>
        public Style GetStyle(Database db, Guid guid)
        {
            DatabaseStyleCache SX = AddDB(db);
            if (SX == null)
                return null;
            return SX.GetStyle(guid);
        }
        public Style UseStyle(Database db, Guid guid)
        {
            DatabaseStyleCache SX = AddDB(db);
            if (SX == null)
                return null;
            return SX.UseStyle(guid, null);
        }
        /// <summary>
        /// SNew must not be null; its Id is the key under which it is stored.
        /// </summary>
        public Style UseStyle(Database db, Style SNew)
        {
            DatabaseStyleCache SX = AddDB(db);
            if (SX == null)
                return null;
            return SX.UseStyle(SNew.Id, SNew);
        }
        /// <summary>
        /// Loads or reloads every registered database; a failure in one database is traced and the
        /// others still load.
        /// </summary>
        public void LoadStyles(bool bForceReload)
        {
            if (_DBs == null)
                return;
            lock (_DBs)
            {
                foreach (KeyValuePair<Database, DatabaseStyleCache> kv in _DBs)
                {
                    try
                    {
                        if (kv.Value != null)
                            kv.Value.LoadStyles(bForceReload);
                    }
                    catch (System.Exception EX)
                    {
                        Trace.WriteLine("Load Styles failed: " + EX.ToString());

                    }
                }
            }
        }
        public void LoadStyles(Database db, bool bForceReload)
        {
            if (_DBs == null || db == null)
                return;
            lock (_DBs)
            {
                DatabaseStyleCache SX = null;
                if (_DBs.TryGetValue(db, out SX))
                    SX.LoadStyles(bForceReload);
            }
        }
        public void PurgeUnusedStyles(Database db)
        {
            if (_DBs == null || db == null)
                return;
            lock (_DBs)
            {
                DatabaseStyleCache SX = null;
                if (_DBs.TryGetValue(db, out SX))
                    SX.PurgeUnusedStyles(false); // always false for command   
            }
        }
        /// <summary>
        /// Moves every entity that uses gOldID to NewStyle. NewStyle is stored in the database
        /// first, and if a style with its Id is already there, that stored version is assigned
        /// instead. Nothing happens when the resulting style has the old Id or no entity uses the
        /// old Id.
        /// </summary>
        public void UpdateEntityStyle(Database db, Guid gOldID, Style NewStyle)
        {
            if (db == null || NewStyle == null)
                return;
            Style usedStyle = this.UseStyle(db, NewStyle);
            if (usedStyle == null)
                return;
            if (usedStyle.Id == gOldID)
                return;
            List<ObjectId> objs = FindEntities(db, gOldID);
            if (objs.Count == 0)
                return;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {

                foreach (ObjectId idObj in objs)
                {
                    try
                    {
                        // Opens for write even on locked layers. Each entity gets the style, saves
                        // its extended properties and is flagged for redraw, and a failure on one
                        // entity is traced without stopping the rest.
                        DBObject dbO = tr.GetObject(idObj, OpenMode.ForWrite, false, true);
                        Entities.EntityWrapper entW = Overrules.OverrulesHelper.GetWrapper(dbO, null);
                        if (entW != null)
                        {
                            entW.Style = usedStyle;
                            entW.SaveXProp();
                            entW.BaseEntity.RecordGraphicsModified(true);
                        }
                    }
                    catch (System.Exception EX)
                    {
                        Trace.WriteLine("Update Entity Style: " + EX.ToString());
                    }
                }
                tr.Commit();
            }
        }
        /// <summary>
        /// Returns an empty list for a database that is not registered instead of creating its
        /// cache.
        /// </summary>
        public List<Style> GetDatabaseStyles(Database db, Type EntityType)
        {
            DatabaseStyleCache SX;
            if (_DBs != null && db != null && _DBs.TryGetValue(db, out SX))
                return SX.GetStyles(EntityType);
            return new List<Style>();
        }
        /// <summary>
        /// User-profile and predefined styles from StyleManager.Default come first. Database styles
        /// are appended only when no style with the same Id is already listed.
        /// </summary>
        public List<Style> GetAvailableStylesForEntity(Database db, Type EntityType)
        {
            HashSet<Guid> hsStyles = new HashSet<Guid>();
            List<Style> styles = new List<Style>();
            foreach (Style S in StyleManager.Default.GetStyles(EntityType))
            {
                if (S.FromUserProfile || S.IsPredefined)
                {
                    hsStyles.Add(S.Id);
                    styles.Add(S);
                }
            }
            foreach (Style S in GetDatabaseStyles(db, EntityType))
            {
                if (!hsStyles.Contains(S.Id))
                    styles.Add(S);
            }
            return styles;
        }
        #endregion
    }
}
