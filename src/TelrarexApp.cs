/*
 * Hooks an AutoCAD extension into the host session on load and removes most of those hooks on
 * unload. Initialize returns early if the module is already loaded. Otherwise it hooks assembly
 * resolution and starts the database and style-template managers. It subscribes to ribbon and
 * workspace events, defers the one-time CUI load, registers overrules for six entity types and
 * attaches a block-reference context menu. It then adds support paths and starts the proxy engine.
 * Terminate uses the shared _aOverrules list to remove exactly the type/overrule pairs that
 * Initialize registered. The CUI load always goes through the chain SetupCUI, then an optional
 * DocumentActivated handler, then an EnteringQuiescentState handler, then LoadCUI.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Telrarex.Reactors;
using Telrarex.Overrules;
using Telrarex.Styles;
using Telrarex.Common;
using Telrarex.Proxies;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Telrarex
{
   /// <summary>
   /// Главный класс SPDS-расширения TELRAREX.
   /// </summary>
   public partial class TelrarexApp : IExtensionApplication
   {
      /// <summary>
      /// Список оверрулов, заводимых при загрузке расширения.
      /// В качестве ключа для списка используются имена типов РХ
      /// DatabaseServices-классов, для которых срабатывают оверрулы.
      /// </summary>
      private static List<KeyValuePair<Type, Overrule>> _aOverrules =
         new List<KeyValuePair<Type, Overrule>>();
      /// <summary>
      /// Флаг завершения сеанса работы AutoCAD.
      /// </summary>
      private static bool _isTerminating = false;

      /// <summary>
      /// Возвращает вычисленное значение для флага завершения
      /// сеанса AutoCAD.
      /// </summary>
      public static bool IsTerminating
      {
         // Set to true as the first step of Terminate and never set back in the shown code, so
         // code that runs during shutdown can test it.
         get
         {
            return _isTerminating;
         }
      }
      //------------------------------------------------------------
      /// <summary>
      /// Метод вызывается при загрузке SPDS-расширения.
      /// </summary>
      public void Initialize()
      {
         // Stops a second load of the same module from registering handlers, overrules and menus
         // twice.
         if (ExtensionLoader.IsLoaded(this.GetType().Module.Name))
            return;
         try
         {
            // The handler returns this assembly only for a request with its exact full name and
            // returns null for every other request.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            // Запуск мониторинга событий, происходящих с DB-объектами.
            DBManager.Start();
            // Every document created after this point gets template styles through
            // LoadAutoCADStyles, which then checks the user option itself.
            DBManager.Instance.DocumentCreated += delegate(object sender, DocumentCollectionEventArgs e)
                                                  {
                                                     LoadAutoCADStyles(e.Document.Database);
                                                  };

            // Запуск файлового вотчера для следежения за изменениями файла шаблона СПДС-стилей.
            StyleDBManager.Start();
         }
         catch (System.Exception ex)
         {
            Trace.WriteLine("SPDS Event initialization failed:" + ex);
            // Rethrowing here aborts Initialize, so no overrules, menu, paths or proxies are set
            // up. Failures in the later CUI, path and proxy steps are only logged, and loading
            // goes on.
            throw;
         }
         try
         {
            // Both handlers end in FixTooltipsPaths, so tooltip paths are reapplied after ribbon
            // commands and after workspace switches.
            DBEvents.CommandEnded_AllDocs += OnRibbonCommandEnded;
            AcadApp.SystemVariableChanged += OnSystemVariableChanged;
            SetupCUI();
         }
         catch (System.Exception ex)
         {
            Trace.WriteLine("CUI initialization failed:" + ex);
         }

         // One instance of each overrule is created and shared by every type it is registered for.
         DrawableOverruleEx oDrOverrule = new DrawableOverruleEx();
         GripOverruleEx gripOverrule = new GripOverruleEx();
         TransformOverruleEx transformOverrule = new TransformOverruleEx();
         ObjectOverruleEx oObjOverrule = new ObjectOverruleEx();
         PropertiesOverruleEx oPropOverrule = new PropertiesOverruleEx();
         OsnapOverruleEx oOsnapOverrule = new OsnapOverruleEx();
         GeometryOverruleEx oGeomOverrule = new GeometryOverruleEx();

         // Работает только с Wipeout. Просто ужас какой-то
         using (Wipeout wo = new Wipeout())
         {
            
         }

         // Every type gets the drawable, grip, transform, properties and geometry overrules.
         // MLeader also gets the osnap overrule and BlockReference also gets the object overrule,
         // which makes 6 × 5 + 2 = 32 pairs in _aOverrules.
         Type[] aTypesToOverrule = new Type[] {
            typeof(MLeader), typeof(Circle),typeof(Polyline),typeof(Autodesk.AutoCAD.DatabaseServices.Wipeout),
            typeof(BlockReference),typeof(Table)
         };

         foreach (Type t in aTypesToOverrule)
         {
            _aOverrules.Add(new KeyValuePair<Type, Overrule>(t, oDrOverrule));
            _aOverrules.Add(new KeyValuePair<Type, Overrule>(t, gripOverrule));
            _aOverrules.Add(new KeyValuePair<Type, Overrule>(t, transformOverrule));
            _aOverrules.Add(new KeyValuePair<Type, Overrule>(t, oPropOverrule));
            _aOverrules.Add(new KeyValuePair<Type, Overrule>(t, oGeomOverrule));
            if (t == typeof(MLeader))
               _aOverrules.Add(new KeyValuePair<Type, Overrule>(t, oOsnapOverrule));
            if (t == typeof(BlockReference))
               _aOverrules.Add(new KeyValuePair<Type, Overrule>(t, oObjOverrule));
         }

         // SetXDataFilter limits each overrule to objects that carry XData under AppName. A shared
         // instance appears in several pairs, so its filter is set more than once with the same
         // value. The false argument appends the overrule to the class's chain instead of putting
         // it at the head.
         foreach (KeyValuePair<Type, Overrule> kvp in _aOverrules)
         {
            kvp.Value.SetXDataFilter(AppName);
            Overrule.AddOverrule(RXObject.GetClass(kvp.Key), kvp.Value, false);
         }

         // The global overruling switch is turned on only after all registrations are in place.
         Overrule.Overruling = true;

         // Adds the editing item to the right-click menu of block references. Terminate detaches
         // it with OGPMenu.Detach.
         OGPMenu.Attach();

         // Add support path
         try
         {
            // The help path comes from a resource. Both entries are resolved relative to the
            // assembly folder by AddPathToSupportPath.
            AddPathToSupportPath(Properties.Resources.HelpPath);
            AddPathToSupportPath("Support");
         }
         catch (System.Exception ex)
         {
            Trace.WriteLine("AddPathToSupportPath failed:" + ex);
         }

            // Initialize the SPDS proxies library engine.
         try
         {
            // A proxy engine failure is logged and does not stop the extension from loading.
            ProxyEngine.Start();
         }
         catch (System.Exception ex)
         {
            Trace.WriteLine("SPDSExtProxy DBX failed:" + ex);
         }

         Trace.WriteLine("SPDS Extension loaded.");
      }
      //------------------------------------------------------------
      /// <summary>
      /// Метод вызывается при выгрузке SPDS-расширения.
      /// </summary>
      public void Terminate()
      {
         // Set before any teardown, so handlers that fire while the managers stop can already see
         // IsTerminating.
         _isTerminating = true;

         // Завершаем мониторинг событий на DB-объектами.
         StyleDBManager.Stop();
         DBManager.Stop();

         // Removes the same class/instance pairs that Initialize added, which makes the removal
         // match the registration one for one.
         foreach (KeyValuePair<Type, Overrule> kvp in _aOverrules)
            Overrule.RemoveOverrule(RXObject.GetClass(kvp.Key), kvp.Value);

         OGPMenu.Detach();

         // Resolution is unhooked only after the overrules and menu are removed.
         AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;

         // These calls are not wrapped in try, so an exception here leaves Terminate.
         RemovePathFromSupportPath(Properties.Resources.HelpPath);
         RemovePathFromSupportPath("Support");
      }
      //------------------------------------------------------------
      // Properties

      /// <summary>
      /// Возвращает имя SPDS-расширеняI AUTOCAD-а.
      /// </summary>
      public static string AppName
      {
         get
         {
            return _appName;
         }
      }
      //------------------------------------------------------------
      /// <summary>
      /// Регистрирует имя SPDS-расширеняя в заданной базе данных AUTOCAD-а.
      /// </summary>
      /// <param name="db">База данных, где регистрируется имя SPDS-расширения.</param>
      /// <returns>Имя SPDS-расширения.</returns>
      public static string RegAppName(Database db)
      {
         // A null db means the active document's database is used. With no documents open, the
         // name is returned and nothing is registered.
         if (db == null)
         {
            if (AcadApp.DocumentManager.Count == 0)
               return _appName;
            db = AcadApp.DocumentManager.MdiActiveDocument.Database;
         }

         // Commit sits in finally, so any work already done is committed even when the lookup
         // throws; the exception then reaches the caller.
         using (Transaction acTrans = new OpenCloseTransaction())
         {
            try
            {
               RegAppTable acRegAppTbl;
               acRegAppTbl = (RegAppTable)acTrans.GetObject(db.RegAppTableId,
                  OpenMode.ForRead, false);

               // Если имени нет в таблице, регистрируем его
               if (!acRegAppTbl.Has(_appName))
               {
                  // The table was opened ForRead and must be upgraded before Add. A record is
                  // added only when the name is missing, so repeated calls leave a single entry.
                  // AddNewlyCreatedDBObject hands the new record to the transaction.
                  acRegAppTbl.UpgradeOpen();
                  RegAppTableRecord acRegAppTblRec = new RegAppTableRecord();
                  acRegAppTblRec.Name = _appName;
                  acRegAppTbl.Add(acRegAppTblRec);
                  acTrans.AddNewlyCreatedDBObject(acRegAppTblRec, true);
               }
            }
            finally
            {
               acTrans.Commit();
            }
         }

         return _appName;
      }
      //------------------------------------------------------------
      /// <summary>
      /// Устанавливает вход в CUI только при первом запуске AutoCAD-а.
      /// </summary>
      private void SetupCUI()
      {
         try
         {
            // With a document open, the code waits for its editor to become idle. With no
            // document, it waits for the first activation, which then waits for idle. Both paths
            // reach LoadCUI once.
            if (AcadApp.DocumentManager.Count > 0)
               AcadApp.DocumentManager.MdiActiveDocument.Editor.EnteringQuiescentState +=
                  OnEnteringQuiescentState_Once;
            else
               AcadApp.DocumentManager.DocumentActivated += OnDocumentActivated_Once;
         }
         catch (System.Exception e)
         {
            Trace.WriteLine("SetupCUI: " + e);
         }
      }
      /// <summary>
      /// Устанавливает наличие SPDS вкладок RIBBON-а.
      /// </summary>
      private static void OnRibbonCommandEnded(object sender, CommandEventArgs e)
      {
         // This is a substring test, so any command whose global name contains RIBBON triggers the
         // fix.
         if (e.GlobalCommandName.Contains("RIBBON"))
         {
            FixTooltipsPaths();
         }
      }
      /// <summary>
      /// Устанавливает наличие SPDS вкладок RIBBON-а.
      /// </summary>
      private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
      {
         // Reacts only to a real change of a variable whose name contains WSCURRENT.
         if (e.Changed && e.Name.Contains("WSCURRENT"))
            FixTooltipsPaths();
      }
      //------------------------------------------------------------
      /// <summary>
      /// Загрузка CUI-файла одноразовая.
      /// </summary>
      private static void OnDocumentActivated_Once(object sender, DocumentCollectionEventArgs e)
      {
         // Unsubscribes first, so later activations do nothing. It then waits for the now-active
         // document's editor to become idle.
         AcadApp.DocumentManager.DocumentActivated -= OnDocumentActivated_Once;
         AcadApp.DocumentManager.MdiActiveDocument.Editor.EnteringQuiescentState +=
            OnEnteringQuiescentState_Once;
      }
      //------------------------------------------------------------
      /// <summary>
      /// Загрузка CUI-файла одноразовая.
      /// </summary>
      private static void OnEnteringQuiescentState_Once(object sender, EventArgs e)
      {

         // Unsubscribing makes this handler fire once. LoadCUI is also guarded by _LoadCUI_Done.
         AcadApp.DocumentManager.MdiActiveDocument.Editor.
            EnteringQuiescentState -= OnEnteringQuiescentState_Once;
         LoadCUI();
      }

      //------------------------------------------------------------
      /// <summary>
      /// Загружает CUI-файл для расширения (если он не загружен ранее).
      /// </summary>
      internal static void LoadCUI()
      {
         // The flag is set only when the body finishes without an outer exception, so a call that
         // throws lets a later call try again.
         if (_LoadCUI_Done)
            return;
         try
         {
            // The code appends .cuix to the MENUNAME value to open the main customization file, so
            // "acad" becomes "acad.cuix". An empty value leaves custSect null and skips the scan.
            string curCUIName = (string)AcadApp.GetSystemVariable("MENUNAME");
            CustomizationSection custSect = null;
            if (!String.IsNullOrEmpty(curCUIName))
            {
               curCUIName = curCUIName + ".cuix";
               custSect = new CustomizationSection(curCUIName);
            } 
               
            bool bLoaded = false;
            // A partial file is checked only if its path contains SPDS in any case. It counts as
            // loaded only when its menu group name is exactly SPDS_EXTENSION. Files that fail to
            // open are skipped silently.
            if (custSect != null)
            foreach (string sCUI in custSect.PartialCuiFiles)
            {
               if(sCUI.IndexOf("SPDS", StringComparison.OrdinalIgnoreCase) != -1)
               {
                  try
                  {
                     CustomizationSection cs = new CustomizationSection(sCUI, true);
                     if (cs != null && cs.MenuGroupName == "SPDS_EXTENSION")
                     {
                        bLoaded = true;
                     }
                  }
                  catch (System.Exception) { }
               }
            }

            // If the group is already loaded, only the tooltip paths are refreshed. Otherwise the
            // file is located and loaded.
            if(bLoaded)
               FixTooltipsPaths();
            else
            {

               // Первый вариант загрузки CUIX-а. Ищем установленный файл
               string path = Assembly.GetExecutingAssembly().Location;
               Document acDoc = AcadApp.DocumentManager.MdiActiveDocument;
               Editor ed = acDoc.Editor;

               // The first candidate is <assembly folder>\<CuixPath resource>\SPDS Extension.cuix.
               // If that file is missing, the code falls back to <assembly folder>\UI\EN\SPDS
               // Extension.cuix.
               string strName = Path.GetDirectoryName(path) + "\\"
                  + Properties.Resources.CuixPath + "\\" + "SPDS Extension.cuix";
               if (!File.Exists(strName))
                  strName = Path.GetDirectoryName(path) + "\\UI\\EN\\SPDS Extension.cuix";
               
               // The chosen path is printed to the command line whether or not the file exists.
               ed.WriteMessage(strName);

               if (File.Exists(strName))
               {
                  try
                  {
                     // The COM application object is used late-bound through reflection.
                     // MenuGroups.Load(path, null) loads the file as a menu group.
                     object acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                     object mnus = acadApp.GetType().InvokeMember("MenuGroups",
                          BindingFlags.GetProperty, null, acadApp, null);
                     if(mnus != null)
                     {
                        object mnuGroup = mnus.GetType().InvokeMember("Load",
                           BindingFlags.InvokeMethod, null, mnus, new object[2] { strName, null });
                        if (mnuGroup != null)
                        {
                           try
                           {
                              // Working variant.
                              object mnuBar = acadApp.GetType().InvokeMember("MenuBar",
                                 BindingFlags.GetProperty, null, acadApp, null);
                              int mnuIndex = (int)mnuBar.GetType().InvokeMember("Count",
                                 BindingFlags.GetProperty, null, mnuBar, null);
                              object mnuCol = mnuGroup.GetType().InvokeMember("Menus",
                                 BindingFlags.GetProperty, null, mnuGroup, null);
                              object mnuPopup = mnuCol.GetType().InvokeMember("Item",
                                 BindingFlags.InvokeMethod, null, mnuCol, new object[] { 0 });
                              mnuPopup.GetType().InvokeMember("InsertInMenuBar",
                                 BindingFlags.InvokeMethod, null, mnuPopup, new object[] { mnuIndex });
                           }
                           catch (System.Exception) { }
                        }
                     }

                     // Runs after any load attempt, including one where MenuGroups was null.
                     FixTooltipsPaths();
                  }
                  catch (System.Exception) { }
               }
            }

            // Also set when neither candidate file exists, so no later call retries the load.
            _LoadCUI_Done = true;
         }
         catch (System.Exception e)
         {
            Trace.WriteLine("Telrarex LoadCUI failed: " + e);
         }
      }
      //------------------------------------------------------------
      internal static void UnloadCUI()
      {
         try
         {
            // Uses the same detection as LoadCUI, through MENUNAME, the partial files and the
            // SPDS_EXTENSION group name.
            string curCUIName = (string)AcadApp.GetSystemVariable("MENUNAME");

            CustomizationSection custSect = null;
            if (!String.IsNullOrEmpty(curCUIName))
            {
               curCUIName = curCUIName + ".cuix";
               custSect = new CustomizationSection(curCUIName);
            } 

            bool bLoaded = false;
            if (custSect != null)
            foreach (string sCUI in custSect.PartialCuiFiles)
            {
               if (sCUI.IndexOf("SPDS", StringComparison.OrdinalIgnoreCase) != -1)
               {
                  try
                  {
                     CustomizationSection cs = new CustomizationSection(sCUI, true);
                     if (cs != null && cs.MenuGroupName == "SPDS_EXTENSION")
                     {
                        bLoaded = true;
                     }
                  }
                  catch (System.Exception) { }
               }
            }

            if (bLoaded)
            {
               Document acDoc = AcadApp.DocumentManager.MdiActiveDocument;
               // The unload is sent as a LISP command string to the active document's queue, so it
               // runs after the current command rather than inside this call. _LoadCUI_Done is not
               // reset here, so a later LoadCUI in the same session returns at once.
               string command = "(command \"_.CUIUNLOAD\" \"SPDS_EXTENSION\")\n";
               acDoc.SendStringToExecute(command, false, false, false);
            }
         }
         catch (System.Exception e)
         {
            Trace.WriteLine("Telrarex UnloadCUI failed: " + e);
         }
      }
      /// <summary>
      /// Разрешает ссылку на сборку SPDS-расширения.
      /// </summary>
      private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
      {
         // Returning null for other names leaves them to other resolve handlers.
         if (args.Name == this.GetType().Assembly.FullName)
            return this.GetType().Assembly;
         return null;
      }
      //------------------------------------------------------------
      /// <summary>
      /// Добавляем путь Support-мапки расширения в AutoCAD SupportPath variable
      /// </summary>
      private static void AddPathToSupportPath(string rPath)
      {
         // Reads Preferences.Files.SupportPath late-bound and builds <assembly folder>\rPath. The
         // path is appended after a ";" only if it is not already a case-insensitive substring.
         // For example, "C:\A" with D:\T\Support becomes "C:\A;D:\T\Support". The value is written
         // back in both cases.
         object preferences = AcadApp.Preferences;
         object fs_object = preferences.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, preferences, null);
         string sCurBefore = (string)fs_object.GetType().InvokeMember("SupportPath", BindingFlags.GetProperty, null, fs_object, null);
         string sNew = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + rPath;

         int iFound = sCurBefore.IndexOf(sNew, StringComparison.CurrentCultureIgnoreCase);

         if (iFound < 0)
         {
            sCurBefore = sCurBefore + ";" + sNew;
         }
         fs_object.GetType().InvokeMember("SupportPath", BindingFlags.SetProperty, null, fs_object, new object[1] { sCurBefore });
      }
      //------------------------------------------------------------
      /// <summary>
      /// Удаляем путь Support-мапки расширения из AutoCAD SupportPath variable
      /// </summary>
      private static void RemovePathFromSupportPath(string rPath)
      {
         // Builds the same path as AddPathToSupportPath and removes only the first
         // case-insensitive match of that text. The value is written back even when nothing
         // matched.
         object preferences = AcadApp.Preferences;
         object fs_object = preferences.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, preferences, null);
         string sCurBefore = (string)fs_object.GetType().InvokeMember("SupportPath", BindingFlags.GetProperty, null, fs_object, null);
         string sNew = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + rPath;

         int iFound = sCurBefore.IndexOf(sNew, StringComparison.CurrentCultureIgnoreCase);

         if (iFound >= 0)
         {
            sCurBefore = sCurBefore.Remove(iFound, sNew.Length);
         }
         fs_object.GetType().InvokeMember("SupportPath", BindingFlags.SetProperty, null, fs_object, new object[1] { sCurBefore });
      }
      //------------------------------------------------------------
      /// <summary>
      /// Назначает стили из шаблонов возможность вызова по умолчанию.
      /// </summary>
      /// <param name="db">База данных, которой заменяются параметры стилей из шаблонов.</param>
      private void LoadAutoCADStyles(Database db)
      {
         // Runs only when the user option is set. The "*" wildcard applies every dimension and
         // text style from the templates, and failures are logged.
         if (UserOptions.Instance.AddStylesImmediately)
         {
            try
            {
               DWGTemplateManager.Instance.UseTemplateStyles(db, new object[] {
                  DWGStyleType.DimensionStyle,"*" ,
                  DWGStyleType.TextStyle,"*"
               });
            }
            catch (System.Exception e)
            {
               Trace.WriteLine("Loading SPDS styles failed: " + e);
            }
         }
      }

      /// <summary>
      /// Holds one static ContextMenuExtension. Attach creates it with one item and registers it
      /// for BlockReference, and Detach removes that same instance, so Attach must run before
      /// Detach.
      /// </summary>
      private class OGPMenu
      {
         private static ContextMenuExtension cme;

         public static void Attach()
         {
            cme = new ContextMenuExtension();

            MenuItem menuItem = new MenuItem(Properties.Resources.OGPEdit);
            menuItem.Click += new EventHandler(OnEdit);
            cme.MenuItems.Add(menuItem);
            RXClass rxClass = RXObject.GetClass(typeof(BlockReference));
            AcadApp.AddObjectContextMenuExtension(rxClass, cme);
         }

         public static void Detach()
         {
            RXClass rxClass = RXObject.GetClass(typeof(BlockReference));
            AcadApp.RemoveObjectContextMenuExtension(rxClass, cme);
         }

         private static void OnEdit(object o, EventArgs e)
         {
            Document acDoc = AcadApp.DocumentManager.MdiActiveDocument;
            // The trailing space ends the command string as Enter would. Passing true makes the
            // document active before the command runs.
            acDoc.SendStringToExecute("_.sibOGPEdit ", true, false, false);
         }
      }
   /// <summary>
   /// Возвращает имя SPDS-расширения.
   /// </summary>
   private const string _appName = "Telrarex";
   /// <summary>
   /// Set at the end of a LoadCUI body that did not throw, and never cleared by UnloadCUI.
   /// </summary>
   private static bool _LoadCUI_Done = false;
   
   }
}
