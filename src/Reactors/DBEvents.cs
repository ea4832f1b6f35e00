/*
 * Watches one AutoCAD Database and at most one Document that owns it. It reacts to the database's
 * append, deep-clone, open, proxy-resurrection and save events, and to that document's command
 * events. Command names are pushed on a stack when a command starts and popped when it ends, is
 * cancelled or fails. During EXPLODE, pieces registered through AddExplodedEnts are matched by
 * unmanaged pointer in ObjectAppended and only tagged with the application's XData. BeginSave may
 * wrap entities before a save, and SaveComplete or AbortSave unwrap them again, with
 * _bAutoWrapInProgress linking the two steps. When the database is about to be destroyed, the
 * instance disposes itself and then raises DBDestroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Telrarex.Entities;
using Telrarex.Overrules;
using Telrarex.Styles;
using Telrarex.Proxies;

namespace Telrarex.Reactors
{
    internal class DBEvents : IDisposable
    {
        /// <summary>
        /// Raised from DatabaseToBeDestroyed after this instance has already disposed itself;
        /// DBManager subscribes here to drop its map entry.
        /// </summary>
        private event EventHandler _dbDestroyed;
        /// <summary>
        /// Null exactly when the instance is disposed, which is what IsDisposed reports.
        /// </summary>
        private Database _db;
        /// <summary>
        /// Only one document is attached at a time; DocumentCreated sets it, and DocumentDestroyed
        /// or Dispose clears it.
        /// </summary>
        private Document _doc;
        /// <summary>
        /// Null whenever no document is attached, in which case PushCommand and PopCommand do
        /// nothing.
        /// </summary>
        private Stack<string> _commands;
        /// <summary>
        /// Unmanaged pointers of entities produced by exploding a wrapped entity; created lazily in
        /// AddExplodedEnts and reset to null at every command start, end, cancel and failure, so
        /// entries never outlive one command.
        /// </summary>
        private HashSet<IntPtr> _exploded;
        /// <summary>
        /// True only when BeginSave got as far as attempting WrapAll, so SaveEndedImpl unwraps only
        /// after saves it wrapped.
        /// </summary>
        private bool _bAutoWrapInProgress;
        /// <summary>
        /// Returns null instead of throwing for a null database; the result has no document, so
        /// command events are not watched until DocumentCreated attaches one.
        /// </summary>
        public static DBEvents Create(Database db)
        {
            if (db == null)
            {
                return null;
            }

            return new DBEvents(db);
        }

        /// <summary>
        /// Returns null when the document or its database is null; otherwise also attaches the
        /// document, which creates the command stack and subscribes to command events.
        /// </summary>
        public static DBEvents Create(Document doc)
        {
            if (doc == null || doc.Database == null) return null;

            DBEvents dbr = new DBEvents(doc.Database);
            dbr.DocumentCreated(doc);

            return dbr;
        }
        /// <summary>
        /// Fields are cleared before unsubscribing so IsDisposed is already true even if removing a
        /// handler throws; exceptions are only traced. A second call finds both locals null and
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            Document doc = _doc;
            Database db = _db;

            _commands = null;
            _doc = null;
            _db = null;

            try
            {
                if (db != null)
                {
                    doRemoveDBEvents(db);
                }

                if (doc != null)
                {
                    doRemoveDocEvents(doc);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("DBEvents.Dispose: " + e);
            }
        }

        #region Attributes

        /// <summary>
        /// This event fires when a DB is going to die.
        /// </summary>
        internal event EventHandler DBDestroyed
        {
            add { _dbDestroyed += value; }
            remove { _dbDestroyed -= value; }
        }

        /// <summary>
        /// Checker method.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                return (_db == null);
            }
        }

        /// <summary>
        /// Accessor for the DB.
        /// </summary>
        public Database Database
        {
            get
            {
                return _db;
            }
        }

        /// <summary>
        /// Accessor for the Document.
        /// </summary>
        public Document Document
        {
            get
            {
                return _doc;
            }
        }
        #endregion

        #region Constructors.
        /// <summary>
        /// Private so instances come only from the Create overloads; subscribing here means every
        /// created instance listens to its database at once.
        /// </summary>
        private DBEvents(Database db)
        {
            _db = db;
            _doc = null;
            _commands = null;
            _bAutoWrapInProgress = false;
            if (_db != null)
            {
                doAddDBEvents(_db);
            }
        }
        /// <summary>
        /// Each handler is added as a new delegate over an instance method; the matching removal in
        /// doRemoveDBEvents works because delegate equality compares target and method, not
        /// delegate identity.
        /// </summary>
        private void doAddDBEvents(Database db)
        {
            db.DatabaseToBeDestroyed += new EventHandler(DatabaseToBeDestroyed);
            db.ObjectAppended += new ObjectEventHandler(ObjectAppended);
            db.BeginDeepCloneTranslation += new IdMappingEventHandler(BeginDeepCloneTranslation);
            db.InitialDwgFileOpenComplete += new EventHandler(InitialDwgFileOpenComplete);
            db.ProxyResurrectionCompleted += new ProxyResurrectionCompletedEventHandler(ProxyResurrectionCompleted);
            db.BeginSave += new DatabaseIOEventHandler(BeginSave);
            db.SaveComplete += new DatabaseIOEventHandler(SaveComplete);
            db.AbortSave += new EventHandler(AbortSave);
        }
        private void doRemoveDBEvents(Database db)
        {
            db.DatabaseToBeDestroyed -= new EventHandler(DatabaseToBeDestroyed);
            db.ObjectAppended -= new ObjectEventHandler(ObjectAppended);
            db.BeginDeepCloneTranslation -= new IdMappingEventHandler(BeginDeepCloneTranslation);
            db.InitialDwgFileOpenComplete -= new EventHandler(InitialDwgFileOpenComplete);
            db.ProxyResurrectionCompleted -= new ProxyResurrectionCompletedEventHandler(ProxyResurrectionCompleted);
            db.BeginSave -= new DatabaseIOEventHandler(BeginSave);
            db.SaveComplete -= new DatabaseIOEventHandler(SaveComplete);
            db.AbortSave -= new EventHandler(AbortSave);
        }
        private void doAddDocEvents(Document doc)
        {
            doc.CommandWillStart += new CommandEventHandler(CommandWillStart);
            doc.CommandCancelled += new CommandEventHandler(CommandCancelled);
            doc.CommandEnded += new CommandEventHandler(CommandEnded);
            doc.CommandFailed += new CommandEventHandler(CommandFailed);
        }
        private void doRemoveDocEvents(Document doc)
        {
            doc.CommandWillStart -= new CommandEventHandler(CommandWillStart);
            doc.CommandCancelled -= new CommandEventHandler(CommandCancelled);
            doc.CommandEnded -= new CommandEventHandler(CommandEnded);
            doc.CommandFailed -= new CommandEventHandler(CommandFailed);
        }
        #endregion Constructors.

        #region Common Event Handlers.
        /// <summary>
        /// The argument is the global (untranslated) command name, which is what PopCommand later
        /// compares against.
        /// </summary>
        private void PushCommand(string GlobalCommandName)
        {
            if (_commands == null)
            {
                return;
            }

            _commands.Push(GlobalCommandName);
        }

        /// <summary>
        /// A matching top is popped. On a mismatch, when the name lies deeper it pops down to and
        /// including it, discarding newer entries; when the name is absent the stack is left as is.
        /// Example: stack LINE, ZOOM (top) and LINE ends: ZOOM is popped, then LINE, leaving the
        /// stack empty.
        /// </summary>
        private void PopCommand(string GlobalCommandName)
        {
            if (_commands != null && _commands.Count > 0)
            {
                if (_commands.Peek() == GlobalCommandName)
                {
                    _commands.Pop();
                }
                else
                {
                    Trace.WriteLine("CommandEnded mismatch.");
                    if (_commands.Contains(GlobalCommandName))
                    {
                        // The empty body is intended: the loop condition itself pops each entry
                        // until the named one has been removed or the stack is empty.
                        do
                        {
                        } while (_commands.Count > 0 && _commands.Pop() != GlobalCommandName);
                    }
                }
            }
        }

        /// <summary>
        /// Only reacts to its own database. Dispose runs before the event is raised, so subscribers
        /// already see IsDisposed as true; the subscriber list itself is not cleared by Dispose.
        /// </summary>
        private void DatabaseToBeDestroyed(object sender, EventArgs e)
        {
            if (_db == sender as Database)
            {
                Dispose();

                if (_dbDestroyed != null)
                    _dbDestroyed(sender, e);
            }
        }

        private void ObjectAppended(object sender, ObjectEventArgs e)
        {
            // Viewports and objects without an entity header are ignored; everything below works
            // only on objects carrying a header.
            if (e.DBObject is Viewport) return;

            OverrulesHelper.EntityHeader eh = OverrulesHelper.GetEntityHeader(e.DBObject);
            if (eh == null) return;

            DBObject dbo = e.DBObject;

            // During EXPLODE, a piece registered by AddExplodedEnts is removed from the set, so
            // each pointer is consumed once, and is tagged with XData holding only the application
            // name; no further processing happens for it.
            if (_exploded != null && Autodesk.AutoCAD.Internal.Utils.IsCommandActive("EXPLODE"))
            {
                IntPtr p = dbo.UnmanagedObject;
                if (_exploded.Contains(p))
                {
                    _exploded.Remove(p);

                    try
                    {
                        // Writing XData needs the object open for write; any failure in upgrading
                        // or writing is swallowed, leaving the object untouched.
                        if (!dbo.IsWriteEnabled)
                        {
                            dbo.UpgradeOpen();
                        }
                        dbo.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TelrarexApp.AppName));
                    }
                    catch
                    {
                    }

                    return;
                }
            }

            // When no wrapper can be built from the header, the object is given the same
            // application-name XData and processing stops.
            EntityWrapper ew = OverrulesHelper.GetWrapper(e.DBObject, null);          

            if (ew == null)
            {
                try
                {
                    if (!dbo.IsWriteEnabled)
                    {
                        dbo.UpgradeOpen();
                    }
                    dbo.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TelrarexApp.AppName));
                }
                catch
                {
                }

                return;
            }

            if (ew != null)
            {
                // Marks the entity's style as used in the database that owns the appended object.
                if (StyleDBManager.Instance != null)
                {
                    StyleDBManager.Instance.UseStyle(dbo.Database, eh.StyleId);
                }

                // A SeparateAxis appended while EXPLODE runs is detached from its grid, and the
                // change is written back through SaveXProp; errors are swallowed.
                if (ew is SeparateAxis && Autodesk.AutoCAD.Internal.Utils.IsCommandActive("EXPLODE"))
                {
                    SeparateAxis sa = (SeparateAxis)ew;
                    if (sa.IsInGrid)
                    {
                        try
                        {
                            if (!dbo.IsWriteEnabled)
                            {
                                dbo.UpgradeOpen();
                            }
                            sa.IsInGrid = false;
                            sa.SaveXProp();
                        }
                        catch
                        { 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passed on to the style manager only when one exists; otherwise deep cloning goes ahead
        /// with no style handling.
        /// </summary>
        private void BeginDeepCloneTranslation(object sender, IdMappingEventArgs e)
        {
            if (StyleDBManager.Instance != null)
            {
                StyleDBManager.Instance.OnBeginDeepCloneTranslation(sender, e);
            }
        }

        /// <summary>
        /// Once a drawing finishes loading, every proxy in that database is unwrapped.
        /// </summary>
        private void InitialDwgFileOpenComplete(object sender, EventArgs e)
        {
            ProxyEngine.UnwrapAll(sender as Database);
        }

        /// <summary>
        /// Acts only on resurrected proxies from applications whose name starts with the given
        /// prefix. Undo recording is switched off during unwrapping and switched back on in
        /// finally, but only if it was on before; failures are traced.
        /// </summary>
        private void ProxyResurrectionCompleted(object sender, ProxyResurrectionCompletedEventArgs e)
        {
            if (e.ApplicationName.StartsWith("SPDSExtApp"))
            {
                Database db = sender as Database;
                bool wasEnabled = db.UndoRecording;
                try
                {
                    if (wasEnabled)
                    {
                        db.DisableUndoRecording(true);
                    }

                    ProxyEngine.UnwrapOnProxyResurrection(sender as Database, e.Ids);
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine("Auto SPDSExt proxy unwrapping failed: " + ex);
                }
                finally
                {
                    if (wasEnabled)
                    {
                        db.DisableUndoRecording(false);
                    }
                }
            }
        }

        private void BeginSave(object sender, DatabaseIOEventArgs e)
        {
            // Cleared first so an early return never leaves a flag from an earlier save.
            _bAutoWrapInProgress = false;

            if (!ProxyEngine.IsAutoSaveProxies)
            {
                return;
            }

            if (_doc == null)
            {
                return;
            }

            // A quiescent editor means no command is running, so a save not started by a command
            // gets no automatic wrapping.
            if (_doc.Editor.IsQuiescent)
            {   // So no body is doing anything.
                return;
            }

            // Only saves started by commands that ProxyEngine accepts trigger wrapping.
            if (!ProxyEngine.IsSupportedAutoSaveCommand(_doc.CommandInProgress))
            {
                return;
            }

            Trace.WriteLine("Starting SPDSExt automatic proxy wrapping on save:\n  " + e.FileName);
            // Set before wrapping, so SaveEndedImpl still unwraps even when WrapAll throws partway
            // through.
            _bAutoWrapInProgress = true;
            Database db = sender as Database;
            bool wasEnabled = db.UndoRecording;
            try
            {
                if (wasEnabled)
                {
                    db.DisableUndoRecording(true);
                }

                ProxyEngine.WrapAll(db);
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("Auto SPDSExt proxy wrapping failed: " + ex);
            }
            finally
            {
                if (wasEnabled)
                {
                    db.DisableUndoRecording(false);
                }
            }
        }

        /// <summary>
        /// Shared by SaveComplete and AbortSave so entities wrapped for saving are unwrapped
        /// whether the save succeeds or is aborted. Undo recording is handled the same way as in
        /// BeginSave.
        /// </summary>
        private void SaveEndedImpl(Database db)
        {
            if (!_bAutoWrapInProgress)
            {
                return;
            }
            // Cleared before the null check so a later save never inherits this flag.
            _bAutoWrapInProgress = false;

            if (db == null)
            {
                return;
            }

            Trace.WriteLine("SPDSExt proxy unwrapping after save.");
            bool wasEnabled = db.UndoRecording;
            try
            {
                if (wasEnabled)
                {
                    db.DisableUndoRecording(true);
                }

                ProxyEngine.UnwrapAll(db);
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("Auto SPDSExt proxy unwrapping failed: " + ex);
            }
            finally
            {
                if (wasEnabled)
                {
                    db.DisableUndoRecording(false);
                }
            }
        }
        
        private void SaveComplete(object sender, DatabaseIOEventArgs e)
        {
            SaveEndedImpl(sender as Database);
        }
        
        private void AbortSave(object sender, EventArgs e)
        {
            SaveEndedImpl(sender as Database);
        }

        /// <summary>
        /// Ignores documents of other databases. Re-attaching the same document does nothing and
        /// keeps its command stack; attaching a different one removes the old document's handlers
        /// and starts a fresh, empty stack.
        /// </summary>
        internal void DocumentCreated(Document doc)
        {
            if (doc == null || doc.Database != _db)
            {
                return;
            }

            if (doc == _doc)
            {
                return;
            }

            if (_doc != null)
            {
                doRemoveDocEvents(_doc);
            }

            _doc = doc;
            _commands = new Stack<string>();
            doAddDocEvents(_doc);
        }

        /// <summary>
        /// Only the attached document is detached; the database subscriptions stay until the
        /// database itself is destroyed or the instance is disposed.
        /// </summary>
        internal void DocumentDestroyed(Document doc)
        {
            if (doc == null || doc != _doc)
            {
                return;
            }

            _doc = null;
            _commands = null;
            doRemoveDocEvents(doc);
        }

        internal void DocumentLockModeWillChange(object sender, DocumentLockModeWillChangeEventArgs e)
        {
        }

        /// <summary>
        /// Clearing _exploded at every command boundary keeps pointers from one EXPLODE from
        /// matching objects appended by a later command.
        /// </summary>
        private void CommandWillStart(object sender, CommandEventArgs e)
        {
            _exploded = null;
            PushCommand(e.GlobalCommandName);
        }
        
        /// <summary>
        /// After popping, raises the static all-documents event, so one subscription hears command
        /// ends from every tracked document.
        /// </summary>
        private void CommandEnded(object sender, CommandEventArgs e)
        {
            _exploded = null;
            PopCommand(e.GlobalCommandName);

            if (_commandEndedAllDocs != null)
                _commandEndedAllDocs(sender, e);
        }
        
        private void CommandCancelled(object sender, CommandEventArgs e)
        {
            _exploded = null;
            PopCommand(e.GlobalCommandName);
        }
        
        private void CommandFailed(object sender, CommandEventArgs e)
        {
            _exploded = null;
            PopCommand(e.GlobalCommandName);
        }

        /// <summary>
        /// For an OrthogonalGridPlan, MLeader pieces are not registered, so when appended they take
        /// the normal wrapper path in ObjectAppended instead of only being tagged.
        /// </summary>
        internal void AddExplodedEnts(EntityWrapper ew, DBObjectCollection ents)
        {
            if (_exploded == null) _exploded = new HashSet<IntPtr>();

            if (ew is OrthogonalGridPlan)
            {
                foreach (DBObject dbo in ents)
                {
                    if (dbo is MLeader) continue;
                    _exploded.Add(dbo.UnmanagedObject);
                }
            }
            else
            {
                foreach (DBObject dbo in ents)
                {
                    _exploded.Add(dbo.UnmanagedObject);
                }
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances; any instance's CommandEnded raises it.
        /// </summary>
        private static event CommandEventHandler _commandEndedAllDocs;
        public static event CommandEventHandler CommandEnded_AllDocs
        {
            add { _commandEndedAllDocs += value; }
            remove { _commandEndedAllDocs -= value; }
        }

        #endregion Common Event Handlers.       
    }
}
