/*
 * Keeps a single manager that maps each Database to its own DBEvents. Start subscribes to database
 * construction and to document creation and destruction, then registers every document already
 * open. Stop undoes that and disposes every entry. An entry is created when a database is
 * constructed or when its document appears. It is removed and disposed when that DBEvents raises
 * DBDestroyed. Document destruction only detaches the document from its entry. AddExplodedEnts
 * routes exploded pieces to the entry for the exploded entity's database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using Telrarex.Entities;

namespace Telrarex.Reactors
{
    internal class DBManager
    {
        /// <summary>
        /// Null before Start and again after Stop; Instance returns it unchanged.
        /// </summary>
        private static DBManager _me;

        public static DBManager Instance
        {
            get { return _me; }
        }

        /// <summary>
        /// A second call does nothing while running. Each open document is registered in its own
        /// try, so one failing document does not stop the rest.
        /// </summary>
        internal static void Start()
        {
            if (_me != null)
            {
                return;
            }

            _me = new DBManager();
            try
            {
                Database.DatabaseConstructed += new EventHandler(_me.OnDatabaseConstructed);

                Application.DocumentManager.DocumentCreated += new DocumentCollectionEventHandler(_me.OnDocumentCreated);
                Application.DocumentManager.DocumentToBeDestroyed += new DocumentCollectionEventHandler(_me.OnDocumentToBeDestroyed);

                foreach (Document doc in Application.DocumentManager)
                {
                    try
                    {
                        _me.AddDoc(doc);
                    }
                    catch (System.Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                    }
                }

            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// _me is cleared in finally, so the manager counts as stopped even when unsubscribing
        /// fails. The DocumentCreated handler is left attached while the application is
        /// terminating.
        /// </summary>
        internal static void Stop()
        {
            if (_me == null)
            {
                return; // Early Out. :)
            }

            try
            {
                Database.DatabaseConstructed -= new EventHandler(_me.OnDatabaseConstructed);

                if (!TelrarexApp.IsTerminating)
                    Application.DocumentManager.DocumentCreated -= new DocumentCollectionEventHandler(_me.OnDocumentCreated);

                Application.DocumentManager.DocumentToBeDestroyed -= new DocumentCollectionEventHandler(_me.OnDocumentToBeDestroyed);

                _me.RemoveAll();
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            finally
            {
                _me = null;
            }
        }

        /// <summary>
        /// Keyed by Database; the lock is taken around writes only, while lookups read without it.
        /// </summary>
        private Dictionary<Database, DBEvents> _DBEvents = new Dictionary<Database, DBEvents>();

        /// <summary>
        /// When the database is already tracked, for example from DatabaseConstructed, the document
        /// is attached to the existing entry instead of creating a second one.
        /// </summary>
        private void AddDoc(Document doc)
        {
            if (doc == null || doc.Database == null) return;

            DBEvents dbEvents;
            if (_DBEvents.TryGetValue(doc.Database, out dbEvents) && dbEvents != null)
            {
                dbEvents.DocumentCreated(doc);
                return;
            }

            lock (_DBEvents)
            {
                dbEvents = DBEvents.Create(doc);

                if (dbEvents != null)
                {
                    dbEvents.DBDestroyed += new EventHandler(OnDatabaseToBeDestroyed);
                    _DBEvents.Add(doc.Database, dbEvents);
                }
            }
        }

        /// <summary>
        /// Only detaches the document; the entry remains until its database is destroyed.
        /// </summary>
        private void RemoveDoc(Document doc)
        {
            if (doc == null) return;

            DBEvents dbEvents;
            if (_DBEvents.TryGetValue(doc.Database, out dbEvents) && dbEvents != null)
            {
                dbEvents.DocumentDestroyed(doc);
            }
        }

        /// <summary>
        /// Unlike AddDoc, the result of Create is used without a null check; the earlier null
        /// return keeps Create from returning null here.
        /// </summary>
        private void AddDB(Database db)
        {
            if (db == null) return;

            if (_DBEvents.ContainsKey(db)) return;

            lock (_DBEvents)
            {
                DBEvents dbe = DBEvents.Create(db);
                dbe.DBDestroyed += new EventHandler(OnDatabaseToBeDestroyed);
                _DBEvents.Add(db, dbe);
            }
        }

        /// <summary>
        /// Called from DBDestroyed, after the DBEvents has already disposed itself; the second
        /// Dispose finds its fields null and does nothing.
        /// </summary>
        private void RemoveDB(Database db)
        {
            if (db == null) return;

            DBEvents dbEvents;
            if (_DBEvents.TryGetValue(db, out dbEvents))
            {
                lock (_DBEvents)
                {
                    _DBEvents.Remove(db);
                }

                if (dbEvents != null)
                {
                    dbEvents.Dispose();
                }
            }
        }

        /// <summary>
        /// Each entry is disposed in its own try so one failure does not skip the others; the map
        /// is cleared afterwards in all cases where the loop finishes.
        /// </summary>
        private void RemoveAll()
        {
            try
            {
                lock (_DBEvents)
                {
                    foreach (DBEvents dbr in _DBEvents.Values)
                    {
                        try
                        {
                            if (dbr != null)
                            {
                                dbr.Dispose();
                            }
                        }
                        catch (System.Exception e)
                        {
                            Trace.WriteLine(e.ToString());
                        }
                    }

                    _DBEvents.Clear();
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Raised from OnDocumentCreated only after the new document has been registered.
        /// </summary>
        private event DocumentCollectionEventHandler _documentCreated;
        public event DocumentCollectionEventHandler DocumentCreated
        {
            add { _documentCreated += value; }
            remove { _documentCreated -= value; }
        }
        #region Event handlers.
        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            AddDoc(e.Document);

            if (_documentCreated != null)
                _documentCreated(sender, e);
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            RemoveDoc(e.Document);
        }

        private void OnDocumentLockModeWillChange(object sender, DocumentLockModeWillChangeEventArgs e)
        {
        }

        private void OnDatabaseConstructed(object sender, EventArgs e)
        {
            Database db = sender as Database;
            AddDB(db);
        }
        private void OnDatabaseToBeDestroyed(object sender, EventArgs e)
        {
            Database db = sender as Database;
            RemoveDB(db);
        }
        #endregion
        /// <summary>
        /// Works only while EXPLODE is active and there is at least one piece. An entity not in a
        /// database falls back to the active document's database. A database with no entry throws
        /// KeyNotFoundException from the indexer, which is caught and traced.
        /// </summary>
        internal void AddExplodedEnts(EntityWrapper ew, DBObjectCollection ents)
        {
            if (
                !Autodesk.AutoCAD.Internal.Utils.IsCommandActive("EXPLODE") 
                ||  ents.Count <= 0 
                || ew == null)
            {
                return;
            }

            try
            {
                Database db = ew.BaseEntity.Database;
                if (db == null)
                {
                    Trace.WriteLine("Warning: non-db entity EXPLODEd.");
                    db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
                }
                _DBEvents[db].AddExplodedEnts(ew, ents);
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("AddExplodedEnts: " + e);
            }
        }
    }
}
