/*
 * Copies named styles from a template drawing stored beside the executing assembly into a target
 * AutoCAD database, skipping names the target already has. A lazily created single instance caches
 * the template's style names per DWGStyleType in _TemplateNames, and the first request for names
 * fills that cache by reading the template file. UseTemplateStyles turns a mixed argument list
 * into per-type name lists and removes names already present in the destination. It then opens the
 * template and clones the remaining entries with WblockCloneObjects. GetContainerId maps each
 * style type to the symbol table or dictionary holding it, for both databases. Most errors are
 * written to Trace instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;

namespace Telrarex.Styles
{
    internal class DWGTemplateManager
    {
        /// <summary>
        /// Created on the first read of Instance and reused afterwards.
        /// </summary>
        private static DWGTemplateManager? g_Manager = null;
        /// <summary>
        /// Stays null until a load is attempted; after a failed file read it becomes an empty
        /// dictionary, so later non-reload calls do not retry. A key exists only for types whose
        /// container was found, and each name set compares case-insensitively under the current
        /// culture.
        /// </summary>
        private Dictionary<DWGStyleType, HashSet<string>>? _TemplateNames = null;

        public static DWGTemplateManager Instance
        {
            get
            {
                if (g_Manager == null)
                {
                    g_Manager = new DWGTemplateManager();
                }
                return g_Manager;
            }
        }

        /// <summary>
        /// Returns ObjectId.Null for a null database or for any style type not handled by the
        /// switch, and callers treat Null as "skip this type".
        /// </summary>
        internal ObjectId GetContainerId(Database db, DWGStyleType TSType)
        {
            if (db != null)
            {
                switch (TSType)
                {
                    case DWGStyleType.TextStyle:
                        return db.TextStyleTableId;
                    case DWGStyleType.DimensionStyle:
                        return db.DimStyleTableId;
                    case DWGStyleType.LinetypeStyle:
                        return db.LinetypeTableId;
                    case DWGStyleType.MLeaderStyle:
                        return db.MLeaderStyleDictionaryId;
                    case DWGStyleType.TableStyle:
                        return db.TableStyleDictionaryId;
                    case DWGStyleType.LayerTableRecord:
                        return db.LayerTableId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Loads the cache once if needed, then returns a new list so callers can change it;
        /// UseTemplateStyles stores this list and later calls RemoveAll on it.
        /// </summary>
        internal List<string> GetTemplateStyles(DWGStyleType TST)
        {
            LoadAvailableStyleNames(false);
            if (_TemplateNames != null && _TemplateNames.ContainsKey(TST))
            {
                return new List<string>(_TemplateNames[TST]);
            }

            return new List<string>();
        }

        /// <summary>
        /// Arguments are read left to right: a DWGStyleType sets the current type, and each string
        /// adds a name to it. For example, (db, LayerTableRecord, "A", TextStyle, "*") asks for
        /// layer "A" plus every template text style. Strings given before any type go to TextStyle,
        /// and other objects are ignored.
        /// </summary>
        public void UseTemplateStyles(Database? db, params object[] aStyleTypesAndNames)
        {
            // DWGStyleType -> style names; "*" --> use all styles of that type from the template DWG
            if (db == null || aStyleTypesAndNames.Length == 0)
            {
                return;
            }

            Dictionary <DWGStyleType, List<string>> styles = new Dictionary<DWGStyleType, List<string>>();
            DWGStyleType current = DWGStyleType.TextStyle;
            foreach (object obj in aStyleTypesAndNames)
            {
                if (obj is DWGStyleType)
                {
                    current = (DWGStyleType)obj;
                }
                else if (obj is String)
                {
                    String sName = (string)obj;
                    if (sName == "*")
                    {
                        List<string> allStyle = GetTemplateStyles(current);
                        // A "*" whose type has no template names adds nothing, so the type may
                        // never get a key.
                        if (allStyle.Count > 0)
                        {
                            if (styles.ContainsKey(current))
                            {
                                styles[current].AddRange(allStyle);
                            }
                            else
                            {
                                styles[current] = allStyle;
                            }
                        }
                    }
                    else
                    {
                        if (!styles.ContainsKey(current))
                        {
                            styles[current] = new List<string>();
                        }
                        styles[current].Add(sName);
                    }
                }
            }

            // Nothing requested, so the template file is never opened.
            if (styles.Count == 0)
            {
                return;
            }

            // exist styles nams in Dest Database
            int styleCount = 0;
            // The first pass only reads the destination database and trims each request list down
            // to the names it lacks; the commit sits in finally so the transaction always ends
            // committed.
            using (OpenCloseTransaction oct = new OpenCloseTransaction())
            {
                try
                {
                    foreach (KeyValuePair<DWGStyleType, List<string>> pair in styles)
                    {
                        ObjectId containerId = GetContainerId(db, pair.Key);
                        if (containerId.IsNull)
                        {
                            // Clearing the list, rather than removing the key, makes the cloning
                            // pass skip this type through its Count check.
                            pair.Value.Clear();
                            continue;
                        }

                        try
                        {
                            DBObject container = oct.GetObject(containerId, OpenMode.ForRead);
                            SymbolTable? destTable = container as SymbolTable;
                            DBDictionary? destDict = container as DBDictionary;
                            if (destTable != null)
                            {
                                // Styles that already exist are dropped here, so existing
                                // destination records are never replaced by template versions.
                                pair.Value.RemoveAll(sName => destTable.Has(sName));
                            }
                            else if (destDict != null)
                            {
                                pair.Value.RemoveAll(sName => destDict.Contains(sName));
                            }

                            // The sum of the names still missing; if it is zero, the template is
                            // not read at all.
                            styleCount += pair.Value.Count;
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"Error reading styles: {ex.ToString()}");
                            // A type whose container cannot be read is emptied so it is skipped
                            // later.
                            pair.Value.Clear();
                        }
                    }
                }
                finally
                {
                    oct.Commit();
                }
            }

            if (styleCount <= 0)
            {
                return;
            }

            try
            {
                // A database built without default objects and not tied to a document, used only
                // as a read source for cloning.
                using (Database dbTemplate = new Database(false, true))
                {
                    dbTemplate.ReadDwgFile(this.TemplateDWGName, FileShare.Read, true, "");

                    // If the cache was never filled, it is filled from this already opened
                    // template instead of reading the file a second time.
                    if (_TemplateNames == null)
                    {
                        LoadAvailableStyleNames(dbTemplate, false);
                    }

                    using (Transaction trTemplate = dbTemplate.TransactionManager.StartTransaction())
                    {
                        // Both transactions stay open while every type is cloned and are committed
                        // together after the loop.
                        using (Transaction trDest = db.TransactionManager.StartTransaction())
                        {
                            foreach (KeyValuePair<DWGStyleType, List<string>> pair in styles)
                            {
                                if (pair.Value.Count == 0)
                                {
                                    continue;
                                }

                                try
                                {
                                    IdMapping ids = new IdMapping();
                                    ObjectIdCollection insertIds = new ObjectIdCollection();

                                    ObjectId containerId = GetContainerId(dbTemplate, pair.Key);
                                    // Requested names that the template lacks are left out of
                                    // insertIds without any message.
                                    DBObject? container = containerId.IsNull ? null : trTemplate.GetObject(containerId, OpenMode.ForRead);
                                    SymbolTable? templateTable = container as SymbolTable;
                                    DBDictionary? templateDict = container as DBDictionary;
                                    if (templateTable != null)
                                    {
                                        foreach (string sName in pair.Value)
                                        {
                                            if (templateTable.Has(sName))
                                            {
                                                insertIds.Add(templateTable[sName]);
                                            }
                                        }
                                    }
                                    else if (templateDict != null)
                                    {
                                        foreach (string sName in pair.Value)
                                        {
                                            if (templateDict.Contains(sName))
                                            {
                                                insertIds.Add(templateDict.GetAt(sName));
                                            }
                                        }
                                    }

                                    if (insertIds.Count > 0)
                                    {
                                        ObjectId destId = GetContainerId(db, pair.Key);
                                        // WblockCloneObjects takes the destination container as
                                        // owner; DuplicateRecordCloning.Ignore keeps any record of
                                        // the same name already in the destination.
                                        if (!destId.IsNull)
                                            dbTemplate.WblockCloneObjects(insertIds, destId, ids,
                                                DuplicateRecordCloning.Ignore, false);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one type is logged and the loop continues with
                                    // the next type.
                                    Trace.WriteLine($"Error cloning {pair.Key} styles: {ex.ToString()}");
                                }
                            }

                            trDest.Commit();
                        }

                        trTemplate.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Error in cloning template styles: {ex.ToString()}");
            }
        }

        public string TemplateDWGName
        {
            get
            {
                // Builds the path by plain concatenation with a backslash, giving the
                // Template\DWGTemplates.dwg file inside the folder holding the executing assembly.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Template\DWGTemplates.dwg";
            }
        }

        /// <summary>
        /// With bReload false this returns at once once the cache exists. On a read failure any
        /// existing cache is kept, and if there was none an empty one is created.
        /// </summary>
        private void LoadAvailableStyleNames(bool bReload)
        {
            if (_TemplateNames != null && !bReload)
            {
                return;
            }

            using (Database db = new Database(false, true))
            {
                try
                {
                    db.ReadDwgFile(this.TemplateDWGName, FileShare.Read, true, "");
                    LoadAvailableStyleNames(db, true);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error loading template database" + ex.ToString());
                    if (_TemplateNames == null)
                    {
                        _TemplateNames = new Dictionary<DWGStyleType, HashSet<string>>();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the whole cache whenever it runs past the first check, so a reload discards
        /// earlier names. A null database leaves an empty cache. Every enum value is tried, and
        /// values that GetContainerId does not map are skipped.
        /// </summary>
        private void LoadAvailableStyleNames(Database db, bool bReload)
        {
            if (_TemplateNames != null && !bReload)
            {
                return;
            }

            _TemplateNames = new Dictionary<DWGStyleType, HashSet<string>>();
            if (db == null)
            {
                return;
            }

            using (OpenCloseTransaction oct = new OpenCloseTransaction())
            {
                foreach (DWGStyleType TST in Enum.GetValues(typeof(DWGStyleType)))
                {
                    try
                    {
                        ObjectId tableId = GetContainerId(db, TST);
                        if (tableId.IsNull)
                        {
                            continue;
                        }

                        // The set is added before reading, so an exception part way through leaves
                        // that type with an empty or partial set.
                        _TemplateNames.Add(TST, new HashSet<string>(StringComparer.CurrentCultureIgnoreCase));
                        DBObject table = oct.GetObject(tableId, OpenMode.ForRead);
                        DBDictionary? dict = table as DBDictionary;
                        SymbolTable? symTable = table as SymbolTable;
                        if (dict != null)
                        {
                            foreach (DBDictionaryEntry entry in dict)
                            {
                                _TemplateNames[TST].Add(entry.Key);
                            }
                        }
                        else if (symTable != null)
                        {
                            foreach (ObjectId tableRecordId in symTable)
                            {
                                SymbolTableRecord? tableRecord = oct.GetObject(tableRecordId, OpenMode.ForRead) as SymbolTableRecord;
                                // Symbol table names containing '$' are left out; dictionary keys
                                // are not filtered this way.
                                if (!tableRecord.Name.Contains("$"))
                                {
                                    _TemplateNames[TST].Add(tableRecord.Name);
                                }
                            }
                        }

                        // Drops null or empty keys so they cannot be offered or requested as style
                        // names.
                        _TemplateNames[TST].RemoveWhere(s => string.IsNullOrEmpty(s));
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("LoadAvailableStyleNames: " + ex.ToString());
                    }
                }

                oct.Commit();
            }
        }
    }
}
