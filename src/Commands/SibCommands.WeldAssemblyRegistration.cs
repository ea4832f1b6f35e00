/*
 * Provides AutoCAD commands that build weld-assembly polylines from picked geometry, register or
 * unregister the plug-in in the registry, and show a styles palette. The weld command turns the
 * user's keyword answers into a short code, such as "L1B" or "AN", and WeldAssembly turns that
 * code into a type. It then reads two picked curves in an outer transaction and creates each
 * candidate polyline in a nested transaction, which is kept or discarded. The register and
 * unregister commands edit the product's Applications key under the local-machine hive, then load
 * or unload the menu customization. The palette command keeps one PaletteSet in the static _PS
 * field and reuses it across calls.
 */
#region Отладка

using System;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using Telrarex.Entities;
using Telrarex.UI;
using Autodesk.AutoCAD.Windows;
using Telrarex.Helpers;
using Telrarex.Styles;
using Telrarex.Properties;
using Application=Autodesk.AutoCAD.ApplicationServices.Application;
using TransactionManager=Autodesk.AutoCAD.DatabaseServices.TransactionManager;


#endregion

namespace Telrarex.Commands
{
    /// <summary>
    /// Класс команд AutoCAD-a для системы SPDS.
    /// </summary>
    public partial class SibCommands
    {
        /// <summary>
        /// Метод создания сварного соединения.
        /// </summary>
        [CommandMethod("TELRAREX", "sibWeldAssembly", "sibWeldAssembly_id", CommandFlags.Modal, HelpFileName = "SPDSExtension.chm", HelpTopic = @"Html\Weld Assembly")]
        public static void CreateWeldAssembly()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            TransactionManager tm = db.TransactionManager;

            // создадим слой для сварных соединений
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(WeldAssembly)));

            // запросим какой тип сварного соединения построить
            string cmdInput = "";

            // The answers build cmdInput step by step: Lap+Bolts gives "L1B", Lap+Plates "L1P",
            // Lap+bOltplate "LBP", Tee "T1B", Butt "B1B", Angular+Bevel "AB" and Angular+Nobevel
            // "AN".
            PromptKeywordOptions pko = new PromptKeywordOptions(Resources.SpecifyAssemblyTypeLapTeeButtAngular, "Lap Tee Butt Angular");
            PromptResult rs = ed.GetKeywords(pko);
            if (rs.Status != PromptStatus.OK) return;
            // Only the initial is kept, which works because the four keywords start with different
            // letters.
            cmdInput += rs.StringResult.Substring(0, 1);

            if (cmdInput.StartsWith("L"))
            {
                // The same options object is reused, and this call replaces both its message and
                // its keyword list.
                pko.SetMessageAndKeywords(Resources.SpecifyObjectTypesBoltsPlatesBOltplate, "Bolts Plates bOltplate");
                rs = ed.GetKeywords(pko);
                if (rs.Status != PromptStatus.OK) return;
                var str = rs.StringResult;
                // The whole keyword is compared here, and this branch appends a fixed "BP", so no
                // initial is taken from "bOltplate".
                if (str != "bOltplate")
                {
                    // For example, Bolts gives "L1B" and Plates gives "L1P".
                    cmdInput += "1";
                    cmdInput += str.Substring(0, 1);
                }
                else
                {
                    cmdInput += "BP";
                }
            }
            else
            {
                if (!cmdInput.StartsWith("A"))
                {
                    // Tee and Butt get no second prompt and always receive the "1B" suffix.
                    cmdInput += "1B";
                }
                else
                {
                    pko.SetMessageAndKeywords(Resources.SpecifyBevelsBevelNoBevel, "Bevel Nobevel");
                    if ((rs = ed.GetKeywords(pko)).Status != PromptStatus.OK) return;
                    // Bevel gives "AB" and Nobevel gives "AN".
                    cmdInput += rs.StringResult.Substring(0, 1);
                }
            }

            // The plane uses the UCS origin and takes its normal from the cross product of the UCS
            // X and Y axes. It later maps the side point onto the plane of the first picked curve.
            Plane drawingPlane = new Plane(db.Ucsorg, db.Ucsxdir.CrossProduct(db.Ucsydir));

            if (rs.Status == PromptStatus.OK)
            {
                WeldAssemblyType weldAssemblyType = WeldAssembly.GetWeldAssemblyTypeFromInput(cmdInput);
                // An unrecognised code ends the command without a message.
                if (weldAssemblyType == WeldAssemblyType.Wrong)
                {
                    return;
                }
                PromptEntityOptions peo = new PromptEntityOptions("") { AllowNone = false };
                // The bolt-based types expect circles and all other types expect polylines.
                // Passing false for exactMatch also accepts classes derived from these.
                if (weldAssemblyType == WeldAssemblyType.Lap1SideBolts ||
                    weldAssemblyType == WeldAssemblyType.Lap2SideBolts ||
                    weldAssemblyType == WeldAssemblyType.LapBoltPlate)
                {
                    if (weldAssemblyType == WeldAssemblyType.LapBoltPlate)
                    {
                        peo.Message = Resources.SelectBolt;
                    }
                    else
                    {
                        peo.Message = Resources.SelectFirstBolt;
                    }
                    
                    peo.SetRejectMessage(Resources.EntityIsNotBolt);
                    peo.AddAllowedClass(typeof(Circle), false);
                }
                else
                {
                    peo.Message = Resources.SelectFirstPlate;
                    peo.SetRejectMessage(Resources.EntityIsNotPlate);
                    peo.AddAllowedClass(typeof(Polyline), false);
                }

                var per = ed.GetEntity(peo);
                if (per.Status == PromptStatus.OK)
                {
                    // The outer transaction stays open for the whole interaction. Any return
                    // inside it disposes it without a commit, so the transaction is rolled back.
                    using (Transaction tr = tm.StartTransaction())
                    {
                        // CheckPickedEntity yields a Curve or null, and null stops the command.
                        Curve picked1 = WeldAssembly.CheckPickedEntity(tr.GetObject(per.ObjectId, OpenMode.ForRead));
                        if (picked1 == null)
                        {
                            ed.WriteMessage(Resources.EntityIsNotPlate);
                            return;
                        }
                        // New options are built so that the allowed classes of the first prompt do
                        // not carry over to this one.
                        peo = new PromptEntityOptions("");
                        if (weldAssemblyType == WeldAssemblyType.Lap1SideBolts ||
                            weldAssemblyType == WeldAssemblyType.Lap2SideBolts)
                        {
                            peo.Message = Resources.SelectSecondBolt;
                            peo.SetRejectMessage(Resources.EntityIsNotBolt);
                            peo.AddAllowedClass(typeof(Circle), false);
                        }
                        else
                        {
                            if (weldAssemblyType == WeldAssemblyType.LapBoltPlate)
                            {
                                peo.Message = Resources.SelectPlate;
                            }
                            else
                            {
                                peo.Message = Resources.SelectSecondPlate;
                            }
                            peo.SetRejectMessage(Resources.EntityIsNotPlate);
                            peo.AddAllowedClass(typeof(Polyline), false);
                        }
                        PromptPointOptions ppo;

                        per = ed.GetEntity(peo);
                        if (per.Status == PromptStatus.OK)
                        {
                            Curve picked2 = WeldAssembly.CheckPickedEntity(tr.GetObject(per.ObjectId, OpenMode.ForRead));
                            if (picked2 == null)
                            {
                                ed.WriteMessage(Resources.EntityIsNotPlate);
                                return;
                            }
                            bool sideSpecified = true;
                            Point3d sidePoint = new Point3d();

                            // Only these types ask for a side point. For the other types,
                            // sidePoint stays at the default origin and is still passed to the
                            // builder.
                            if (weldAssemblyType == WeldAssemblyType.Lap1SideBolts ||
                                weldAssemblyType == WeldAssemblyType.Lap1SidePlates ||
                                weldAssemblyType == WeldAssemblyType.Tee1SideBevel ||
                                weldAssemblyType == WeldAssemblyType.Tee1SideNobevel ||
                                weldAssemblyType == WeldAssemblyType.Butt1SideBevel ||
                                weldAssemblyType == WeldAssemblyType.Butt1SideNobevel ||
                                weldAssemblyType == WeldAssemblyType.Butt2SideBevel)
                            {
                                ppo = new PromptPointOptions(Resources.SpecifySideOfJoint)
                                          {AllowNone = true};

                                // AllowNone lets the user press Enter. That sets sideSpecified to
                                // false, so no polyline is made, but the outer transaction still
                                // commits.
                                PromptPointResult pprSide = ed.GetPoint(ppo);

                                if (pprSide.Status == PromptStatus.OK)
                                {
                                    // Only the X and Y of the picked point are used. They are read
                                    // in the drawing plane and converted into the plane of the
                                    // first picked curve.
                                    sidePoint =
                                        PolylineHelper.Convert2dPointToPlane(
                                            new Point2d(pprSide.Value.X, pprSide.Value.Y),
                                            drawingPlane,
                                            picked1.GetPlane());
                                }
                                else
                                {
                                    sideSpecified = false;
                                }
                            }

                            if (sideSpecified)
                            {
                                // AllowNone makes Enter or Space return None, and the loop below
                                // reads that as a request to try the next type.
                                pko =
                                    new PromptKeywordOptions(
                                        Resources.ChooseBetweenAssemblyTypesByPressingSpaceOrAccept,
                                        "Accept")
                                        { AllowNone = true };

                                // Each pass builds a candidate for the current type in its own
                                // nested transaction. OK commits the candidate and stops, None
                                // aborts it and advances to the next type, and any other status
                                // aborts it and stops.
                                while (true)
                                {
                                    using (Transaction tr1 = tm.StartTransaction())
                                    {

                                        Polyline weldAssemblyPolyline =
                                            WeldAssembly.CreatePolylineForWeldAssembly(weldAssemblyType,
                                                                                       picked1,
                                                                                       picked2, sidePoint);

                                        // A missing polyline, or one with fewer than two vertices,
                                        // counts as failure. Nothing is added and the loop ends.
                                        if (weldAssemblyPolyline == null || weldAssemblyPolyline.NumberOfVertices < 2)
                                        {
                                            ed.WriteMessage(
                                                Resources.CannotCreateWeldAssemblyForSpecifiedObjects);
                                            tr1.Abort();
                                            break;
                                        }

                                        // tm.GetObject works through the top transaction, tr1, so
                                        // aborting tr1 also removes the appended entity.
                                        BlockTableRecord space =
                                            (BlockTableRecord)
                                            tm.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                        space.AppendEntity(weldAssemblyPolyline);
                                        tr1.AddNewlyCreatedDBObject(weldAssemblyPolyline, true);

                                        // Type is set before the style defaults are loaded and
                                        // before SaveXProp is called, so both calls see the chosen
                                        // type.
                                        WeldAssembly weldAssembly =
                                            new WeldAssembly(weldAssemblyPolyline)
                                                {Type = weldAssemblyType};
                                        weldAssembly.LoadDefaultsFromStyle();
                                        weldAssembly.SaveXProp();

                                        // The "AB" and "LBP" codes are committed at once, with no
                                        // cycling through alternatives.
                                        if (cmdInput.StartsWith("AB") || cmdInput.StartsWith("LBP"))
                                        {
                                            tr1.Commit();
                                            break;
                                        }
                                        // The type advances for the next pass and does not affect
                                        // the polyline just built. After the increment,
                                        // LapBoltPlate wraps to Lap1SideBolts, Tee1SideBevel to
                                        // Lap1SidePlates, Butt1SideBevel to Tee1SideBevel,
                                        // AngularNobevel to Butt1SideBevel and AngularBevel to
                                        // AngularNobevel. The checks run in sequence, but none of
                                        // these new values matches a later check.
                                        weldAssemblyType = weldAssemblyType + 1;
                                        if (weldAssemblyType == WeldAssemblyType.LapBoltPlate)
                                            weldAssemblyType = WeldAssemblyType.Lap1SideBolts;
                                        if (weldAssemblyType == WeldAssemblyType.Tee1SideBevel)
                                            weldAssemblyType = WeldAssemblyType.Lap1SidePlates;
                                        if (weldAssemblyType == WeldAssemblyType.Butt1SideBevel)
                                            weldAssemblyType = WeldAssemblyType.Tee1SideBevel;
                                        if (weldAssemblyType == WeldAssemblyType.AngularNobevel)
                                            weldAssemblyType = WeldAssemblyType.Butt1SideBevel;
                                        if (weldAssemblyType == WeldAssemblyType.AngularBevel)
                                            weldAssemblyType = WeldAssemblyType.AngularNobevel;
                                        // The graphics flush shows the candidate on screen before
                                        // the user is asked to accept it.
                                        tm.QueueForGraphicsFlush();
                                        rs = ed.GetKeywords(pko);
                                        // Enter or Space drops this candidate, and the next pass
                                        // builds the advanced type.
                                        if (rs.Status == PromptStatus.None)
                                        {
                                            tr1.Abort();
                                            continue;
                                        }
                                        if (rs.Status == PromptStatus.OK)
                                        {
                                            tr1.Commit();
                                            break;
                                        }
                                        // Cancel or any other status drops the candidate and
                                        // leaves the loop.
                                        tr1.Abort();
                                        break;
                                    }
                                }
                            }
                        }
                        // This commit is reached whenever the second pick was prompted, even if it
                        // was cancelled. It makes the committed nested work final.
                        tr.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Регистрация приложения.
        /// </summary>
        [CommandMethod("TELRAREX", "sibRegister", "sibRegister_id", CommandFlags.Modal)]
        public static void Register()
        {
            try
            {
                // The product root key is a path under HKEY_LOCAL_MACHINE, and CreateSubKey opens
                // each level or creates it when it is missing.
                string prodKey = HostApplicationServices.Current.RegistryProductRootKey;
                string fileName = System.Reflection.Assembly.GetExecutingAssembly().Location;

                // Writing under the local-machine hive can fail without administrator rights, and
                // any such exception goes to the catch below.
                RegistryKey rk1 = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(prodKey);
                RegistryKey rk2 = rk1.CreateSubKey("Applications");
                RegistryKey rk3 = rk2.CreateSubKey(AppName);
                rk3.SetValue("DESCRIPTION", "Autodesk SPDS Extension");
                rk3.SetValue("LOADCTRLS", 2);
                // LOADER stores the full path of the running assembly, so the entry points to
                // wherever the plug-in is loaded from right now.
                rk3.SetValue("LOADER", fileName);
                rk3.SetValue("MANAGED", 1);                                
                
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(Resources.SuccessfullyRegistered.Replace("%APPNAME%", Resources.ApplicationLegacyName));
            }
            catch
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(Resources.ErrorDuringRegistration.Replace("%APPNAME%", Resources.ApplicationLegacyName));
            }
            // The menu is loaded whether or not the registry writes succeeded, because this call
            // sits outside the try block.
            TelrarexApp.LoadCUI();
        }

        /// <summary>
        /// Удаление регистрации приложения.
        /// </summary>
        [CommandMethod("TELRAREX", "sibUnregister", "sibUnregister_id", CommandFlags.Modal)]
        public static void Unregister()
        {
            try
            {
                string prodKey = HostApplicationServices.Current.RegistryProductRootKey;
                string msg;

                string fileName = System.Reflection.Assembly.GetExecutingAssembly().Location;

                // CreateSubKey would create the product and Applications keys if they were
                // missing, so the failure case is left to DeleteSubKey.
                RegistryKey rk1 = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(prodKey);
                RegistryKey rk2 = rk1.CreateSubKey("Applications");

                // The success text is prepared first but shown only after DeleteSubKey returns
                // without throwing.
                msg = Resources.SuccessfullyUnregistered.Replace("%APPNAME%", Resources.ApplicationLegacyName);

                // In .NET, DeleteSubKey throws ArgumentException when the subkey does not exist,
                // and that case is reported as not registered.
                rk2.DeleteSubKey(AppName);
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg);
            }
            catch (ArgumentException)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(Resources.ApplicationIsNotRegistered.Replace("%APPNAME%", Resources.ApplicationLegacyName));
            }
            catch
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(Resources.ErrorDuringUnregistration.Replace("%APPNAME%", Resources.ApplicationLegacyName));
            }
            // The menu is unloaded after every outcome of the try block above.
            TelrarexApp.UnloadCUI();
        }

        private static void SelectionAdded(object sender, SelectionAddedEventArgs e)
        {
        }

        private static void SelectionRemoved(object sender, SelectionRemovedEventArgs e)
        {
        }
        
        private static void CommandCanceled(object sender, CommandEventArgs e)
        {
        }

        private static void ImpliedSelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Вывести панель настройки стилей.
        /// </summary>
        [CommandMethod("TELRAREX", "sibProperties", "sibProperties_id", CommandFlags.Modal, HelpFileName = "SPDSExtension.chm", HelpTopic = @"Html\Style Palette")]
        public static void ShowStylesPalette()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Editor ed = doc.Editor;
                // The palette is built on the first call, or again once it has been disposed. Only
                // then are the handlers subscribed, on the document that is active at that moment.
                if (_PS == null || _PS.IsDisposed)
                {
                    ed.SelectionAdded += SelectionAdded;
                    ed.SelectionRemoved += SelectionRemoved;
                    doc.CommandCancelled += CommandCanceled;
                    doc.ImpliedSelectionChanged += ImpliedSelectionChanged;

                    // The style control is placed into the new palette set, whose title comes from
                    // the StylesPalette resource.
                    _PS = new PaletteSet(Resources.StylesPalette);
                    EntityStyleCtrl sc = new EntityStyleCtrl();
                    sc.PlaceTo(_PS);
                }
                // Later calls only make the existing palette visible again.
                _PS.Visible = true;
            }
            catch (System.Exception)
            {
            }
        }     
    }
}
