/*
 * Four interactive drawing commands live here: hole fillings, weld joints, numbered node marks and
 * plan level marks, plus the fields and a leader jig shared by the partial command class. Each
 * command takes the active document, prepares the layer from the default style of its entity type,
 * and asks the user through the editor's prompts. The new object is built as an ordinary AutoCAD
 * entity (circle, polyline, block entity or multileader) and wrapped in a Telrarex class that
 * stores its settings as extended data with SaveXProp. The entity is then appended to the current
 * space inside a transaction. The hole and weld commands can also turn an existing circle or
 * polyline into the custom object, or turn it back.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Telrarex.Entities;
using Telrarex.Styles;
using System.Collections.Generic;
using Telrarex.Properties;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using TransactionManager = Autodesk.AutoCAD.DatabaseServices.TransactionManager;

namespace Telrarex.Commands
{
    public partial class SibCommands
    {
        #region Fields
        /// <summary>
        /// Static, so a single reference is kept for the whole session and shared by every open
        /// document; it stays null until something assigns it.
        /// </summary>
        private static UI.StylesForm _stylesForm = null;

        /// <summary>
        /// Static counter that starts at 1 and keeps its value between command runs for as long as
        /// the class is loaded.
        /// </summary>
        private static int _fragmentMarkNumber = 1;

        private static UI.OptionsForm _optionsForm = null;
        /// <summary>
        /// Unlike the other fields this is not read-only by declaration, so any code in the class
        /// can reassign it.
        /// </summary>
        private static string AppName = "Autodesk SPDS Extension";
        private static Autodesk.AutoCAD.Windows.PaletteSet _PS = null;
        /// <summary>
        /// Starts as null rather than an empty list, so code that reads it must check for null
        /// first.
        /// </summary>
        private static List<string> _defaultStageLeaderTexts = null;
        #endregion

        #region Methods
        /// <summary>
        /// The hole filling command runs a prompt loop driven by two strings. oldKeyWord names the
        /// prompt to show next. keyWord remembers the main mode ("Center" or "Convert") that the
        /// option prompts return to. The loop runs while the last status is OK or Keyword, so Enter
        /// (None) or Esc (Cancel) at any prompt ends the command. Example: in Center mode the user
        /// picks the Diameter option, so ps is Keyword and oldKeyWord becomes "Diameter". The next
        /// pass asks for the diameter; entering 12 sets r to 6 and sends oldKeyWord back to
        /// "Center".
        /// </summary>
        [CommandMethod("TELRAREX", "sibHoleFilling", "sibHoleFilling_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Hole Filling")]
        public static void CreateHoleFilling()
        {
            string str;
            // The command always starts in point-placement mode.
            string oldKeyWord = "Center";
            string keyWord = oldKeyWord;
            PromptStatus ps = PromptStatus.OK;

            // параметры по умолчанию
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            Plane ucsPlane = new Plane(doc.Database.Ucsorg, doc.Database.Ucsxdir, doc.Database.Ucsydir);
            // Session defaults for this run only. The radius of 5 gives a default diameter of 10
            // at the diameter prompt, and the settings chosen through options apply to every hole
            // placed afterwards in the same run.
            double r = 5.0;
            bool showScrew = false;
            double screwOffset = 0.5;
            // Fills the top-left and bottom-right quarters, which is what keyword "11" (index 10)
            // gives in the type table below.
            HoleFillingType filType = HoleFillingType.TLQuarter | HoleFillingType.BRQuarter;
            TransactionManager tm = db.TransactionManager;
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(HoleFilling)));
            // The result is stored on each new or converted hole as OverallScale and is used to
            // scale diameters during conversion.
            double overallScale = GetOverallScale(db);

            do
            {
                if (oldKeyWord == "Center")
                {
                    keyWord = "Center";
                    // The prompt text is built from localized resources, while the keyword list
                    // passed with it uses fixed global names, so the string comparisons below keep
                    // working in any language.
                    str = Resources.HF_SpecifyCenterPointOfHoleOr + Resources.HF_Convert + "/" + Resources.HF_Diameter + "/" +
                        Resources.HF_FillingType + "/" + Resources.HF_ShowScrew + "/" + Resources.HF_ScrewOffset + "]: ";
                    PromptPointOptions pop = new PromptPointOptions(str, "Convert Diameter Type Show Offset");
                    // AllowNone lets Enter return status None, which ends the loop instead of
                    // asking again.
                    pop.AllowNone = true;

                    PromptPointResult ppr = ed.GetPoint(pop);
                    ps = ppr.Status;
                    if (ps == PromptStatus.OK)
                    {
                        // The circle is built in UCS coordinates from the picked point and radius,
                        // then moved into world coordinates by the UCS plane transform, so holes
                        // land on the current UCS plane.
                        Circle c = new Circle();
                        c.Center = ppr.Value;
                        c.Radius = r;
                        c.TransformBy(Matrix3d.PlaneToWorld(ucsPlane));
                        HoleFilling holeFilling = new HoleFilling(c);
                        // The wrapper's settings are filled in and its extended data is written
                        // onto the circle before the circle is added to the database.
                        // LoadDefaultsFromStyle runs after the explicit values are set.
                        holeFilling.Direction = new Point3d(1, 0, 0);
                        holeFilling.ShowScrew = showScrew; 
                        holeFilling.ScrewOffset = screwOffset;
                        holeFilling.FillingType = filType;
                        holeFilling.OverallScale = overallScale;
                        holeFilling.LoadDefaultsFromStyle();
                        holeFilling.SaveXProp();
                        // The circle is only database-resident after AppendEntity and
                        // AddNewlyCreatedDBObject; committing makes it part of the drawing, and
                        // the flush redraws it at once.
                        using (Transaction trans = tm.StartTransaction())
                        {
                            BlockTableRecord blr = (BlockTableRecord)tm.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                            blr.AppendEntity(c);
                            tm.AddNewlyCreatedDBObject(c, true);
                            trans.Commit();
                            db.TransactionManager.QueueForGraphicsFlush();
                        }
                    }
                    else
                    {
                        // On a keyword, StringResult holds the global keyword name, which selects
                        // the next branch. On None or Cancel the value stored here does not
                        // matter, because ps ends the loop.
                        oldKeyWord = ppr.StringResult;
                    }
                }
                else
                {
                    if (oldKeyWord == "Convert")
                    {
                        // Entering Convert mode makes later option prompts return here instead of
                        // to point placement.
                        keyWord = "Convert";
                        str = Resources.HF_SelectCircleOrHoleOr + Resources.HF_CenterPoint + "/" + Resources.HF_Diameter + "/" +
                            Resources.HF_FillingType + "/" + Resources.HF_ShowScrew + "/" + Resources.HF_ScrewOffset + "]: ";
                        PromptEntityOptions peo = new PromptEntityOptions(str, "Center Diameter Type Show Offset");
                        peo.AllowNone = false;
                        peo.SetRejectMessage(Resources.HF_EntityIsNotACircleOrAHole);
                        // The true argument is exactMatch, so only Circle objects themselves are
                        // accepted, not classes derived from Circle.
                        peo.AddAllowedClass(typeof(Circle), true);

                        PromptEntityResult per = ed.GetEntity(peo);
                        ps = per.Status;
                        if (ps == PromptStatus.OK)
                        {
                            using (Transaction trans = tm.StartTransaction())
                            {
                                Circle circle = per.ObjectId.GetObject(OpenMode.ForWrite) as Circle;
                                if (circle != null)
                                {
                                    // The presence of this application's extended data decides the
                                    // direction of the conversion: a plain circle becomes a hole
                                    // filling, and a circle that already carries data is turned
                                    // back into a plain circle.
                                    ResultBuffer rb = circle.GetXDataForApplication(TelrarexApp.AppName);
                                    if (rb == null)
                                    {
                                        HoleFilling holeFilling = new HoleFilling(circle);
                                        holeFilling.ShowScrew = showScrew;
                                        holeFilling.ScrewOffset = screwOffset;
                                        holeFilling.FillingType = filType;
                                        // The circle's drawn size is divided by the overall scale
                                        // so the stored diameter is in unscaled units. For
                                        // example, a 20-unit circle at scale 2 is stored as
                                        // diameter 10.
                                        holeFilling.Diameter = holeFilling.Diameter / overallScale;
                                        holeFilling.OverallScale = overallScale;
                                        holeFilling.SaveXProp();
                                    }
                                    else
                                    {
                                        HoleFilling holeFilling = new HoleFilling(circle);
                                        // The reverse of the step above: the stored diameter is
                                        // multiplied back by the saved scale so the plain circle
                                        // keeps its drawn size.
                                        holeFilling.Diameter = holeFilling.Diameter * holeFilling.OverallScale;
                                        // The extended data is replaced by a buffer that holds
                                        // only the registered application name, which drops every
                                        // property the hole filling had stored.
                                        rb = new ResultBuffer();
                                        rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TelrarexApp.RegAppName(db)));
                                        circle.XData = rb;
                                    }
                                }
                                // The commit also runs when the object is not a circle, so the
                                // transaction is never left open.
                                trans.Commit();
                                db.TransactionManager.QueueForGraphicsFlush();
                            }
                        }
                        else
                        {
                            // A keyword typed at the selection prompt switches the mode or opens
                            // an option prompt, the same way as in Center mode.
                            oldKeyWord = per.StringResult;
                        }
                    }
                    else
                    {
                        if (oldKeyWord == "Diameter")
                        {
                            // With UseDefaultValue, pressing Enter returns OK with the current
                            // diameter (twice r), so the radius stays the same. Esc returns Cancel
                            // and ends the whole command.
                            str = Resources.HF_SpecifyHoleDiameter;
                            PromptDoubleOptions pdo = new PromptDoubleOptions(str);
                            pdo.DefaultValue = r * 2;
                            pdo.UseDefaultValue = true;
                            PromptDoubleResult pdr = ed.GetDouble(pdo);
                            ps = pdr.Status;
                            if (pdr.Status == PromptStatus.OK)
                            {
                                r = pdr.Value / 2;
                                // After the value is set, control returns to whichever main mode
                                // was active before.
                                oldKeyWord = keyWord;
                            }
                        }
                        else
                        {
                            if (oldKeyWord == "Type")
                            {
                                // The filling type names come from one resource string separated
                                // by semicolons. They are numbered from 1, and the numbers become
                                // both the prompt labels and the keywords.
                                str = Resources.E_HoleFillingType;
                                string[] types = str.Split(';');
                                int i = 1;
                                string keywords = "";
                                str = Resources.HF_SpecifyFillingType;
                                foreach (string s in types)
                                {
                                    if (i > 1)
                                    {
                                        // A slash goes between labels in the prompt text and a
                                        // space between keywords, which is the separator
                                        // PromptKeywordOptions expects.
                                        str += "/"; keywords += " ";
                                    }
                                    str += i.ToString() + "=" + s.ToLower();
                                    keywords += i.ToString();
                                    i++;
                                }
                                str += "]?: ";

                                // Only the generated digit strings are accepted, so the parse
                                // below always receives one of them.
                                PromptKeywordOptions pko = new PromptKeywordOptions(str, keywords);

                                PromptResult pres = ed.GetKeywords(pko);
                                ps = pres.Status;
                                if (pres.Status == PromptStatus.OK)
                                {
                                    // The keyword is turned into a zero-based index. For example,
                                    // keyword "6" becomes index 5.
                                    i = int.Parse(pres.StringResult);
                                    i = i - 1;
                                    // The flags are cleared first, so index 0 gives an empty
                                    // filling and every other index sets exactly the quarters
                                    // listed in the four switches below.
                                    filType = HoleFillingType.None;

                                    // Each of the four switches adds one quarter whenever the
                                    // index appears in its case list. Indexes 1 to 4 give single
                                    // quarters (TL, TR, BL, BR). Indexes 5 to 10 give pairs
                                    // (TL+TR, BL+BR, TL+BL, TR+BR, TR+BL, TL+BR). Indexes 11 to 14
                                    // give three quarters, and 15 gives all four.
                                    switch (i)
                                    {
                                        case 1:
                                        case 5:
                                        case 7:
                                        case 10:
                                        case 11:
                                        case 12:
                                        case 13:
                                        case 15:
                                            filType = filType | HoleFillingType.TLQuarter;
                                            break;
                                    }
                                    switch (i)
                                    {
                                        case 2:
                                        case 5:
                                        case 8:
                                        case 9:
                                        case 11:
                                        case 12:
                                        case 14:
                                        case 15:
                                            filType = filType | HoleFillingType.TRQuarter;
                                            break;
                                    }
                                    switch (i)
                                    {
                                        case 3:
                                        case 6:
                                        case 7:
                                        case 9:
                                        case 11:
                                        case 13:
                                        case 14:
                                        case 15:
                                            filType = filType | HoleFillingType.BLQuarter;
                                            break;
                                    }
                                    switch (i)
                                    {
                                        case 4:
                                        case 6:
                                        case 8:
                                        case 10:
                                        case 12:
                                        case 13:
                                        case 14:
                                        case 15:
                                            filType = filType | HoleFillingType.BRQuarter;
                                            break;
                                    }

                                    oldKeyWord = keyWord;
                                }
                            }
                            else
                            {
                                if (oldKeyWord == "Show")
                                {
                                    // The prompt shows localized Yes/No text, but the keywords are
                                    // the global names, so the comparison against "Yes" below does
                                    // not depend on the language.
                                    str = Resources.HF_SpecifyShowScrew + Resources.Yes + "/" + Resources.No + "]?: ";
                                    PromptKeywordOptions pko = new PromptKeywordOptions(str, "Yes No");

                                    PromptResult pres = ed.GetKeywords(pko);
                                    ps = pres.Status;
                                    if (pres.Status == PromptStatus.OK)
                                    {
                                        showScrew = pres.StringResult.Equals("Yes");
                                        oldKeyWord = keyWord;
                                    }
                                }
                                else
                                {
                                    if (oldKeyWord == "Offset")
                                    {
                                        str = Resources.HF_SpecifyScrewOffset;
                                        PromptDoubleOptions pdo = new PromptDoubleOptions(str);
                                        // The current offset is offered as the default, so
                                        // pressing Enter keeps it.
                                        pdo.DefaultValue = screwOffset;
                                        pdo.UseDefaultValue = true;
                                        PromptDoubleResult pdr = ed.GetDouble(pdo);
                                        ps = pdr.Status;
                                        if (pdr.Status == PromptStatus.OK)
                                        {
                                            screwOffset = pdr.Value;
                                            oldKeyWord = keyWord;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            } while (ps == PromptStatus.OK || ps == PromptStatus.Keyword);
        }

        /// <summary>
        /// The weld joint command alternates between two input modes: picking points to draw a new
        /// joint, and selecting an existing polyline to convert. bInputPoint decides which prompt
        /// is shown next. The outer loop runs while that prompt returns OK or a keyword. In point
        /// mode a jig collects the vertices; the joint is saved only if it ends with more than one
        /// vertex, and otherwise the command ends.
        /// </summary>
        [CommandMethod("TELRAREX", "sibWeldJoint", "sibWeldJoint_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Weld Joint")]
        public static void CreateWeldJoint()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            TransactionManager tm = db.TransactionManager;
            Plane modelplane = new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir);
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(WeldJoint)));
            double overallScale = GetOverallScale(db);
            // The command starts in point mode; the "Polyline" and "Points" keywords switch
            // between the two modes.
            bool bInputPoint = true;

            PromptPointOptions ppo = new PromptPointOptions(Resources.SpecifyFirstPointOnContourOrPolyline, "Polyline");
            ppo.AllowNone = true;

            PromptEntityOptions peo = new PromptEntityOptions(Resources.SpecifyPolylineWeldJointOrPoints, "Points");
            peo.AllowNone = false;
            peo.SetRejectMessage(Resources.EntityIsNotAPolylineOrAWeldJoint);
            // Only exact Polyline objects can be selected, because exactMatch is true.
            peo.AddAllowedClass(typeof(Polyline), true);

            PromptResult pr = ed.GetPoint(ppo);
            while (pr.Status == PromptStatus.OK || pr.Status == PromptStatus.Keyword)
            {
                if (pr.Status == PromptStatus.OK)
                {
                    // The result type shows which prompt produced the OK status: a point result
                    // comes from point mode, and an entity result comes from selection mode.
                    if (pr is PromptPointResult)
                    {
                        PromptPointResult ppr = pr as PromptPointResult;
                        // An empty polyline is placed on the UCS plane so that the vertices the
                        // jig adds lie in that plane.
                        Polyline prfPolyline = new Polyline();
                        prfPolyline.TransformBy(Matrix3d.PlaneToWorld(modelplane));

                        WeldJoint weldJoint = new WeldJoint(prfPolyline);
                        weldJoint.OverallScale = overallScale;
                        weldJoint.LoadDefaultsFromStyle();
                        // The picked UCS X and Y are mapped onto the UCS plane in world
                        // coordinates, and the picked Z is dropped.
                        Point3d pnt = new Point3d(modelplane, new Point2d(ppr.Value.X, ppr.Value.Y));

                        WeldJointJig jig = new WeldJointJig(pnt, weldJoint);

                        PromptResult pr_drag = ed.Drag(jig);
                        // Preview polylines are added inside this transaction, and it is always
                        // aborted at the end, so the previews never stay in the drawing. The
                        // finished joint is appended later in a separate transaction.
                        using (Transaction trans = tm.StartTransaction())
                        {
                            while (pr_drag.Status == PromptStatus.OK || pr_drag.Status == PromptStatus.Keyword)
                            {
                                if (pr_drag.Status == PromptStatus.Keyword)
                                {
                                    // Keywords are matched by their first letter: L switches to
                                    // line segments, A switches to arc segments, and C removes the
                                    // last vertex, closes the polyline and leaves the drag loop
                                    // with status Keyword.
                                    if (jig.IsArc && pr_drag.StringResult.StartsWith("L"))
                                    {
                                        jig.IsArc = false;
                                    }
                                    else if (!jig.IsArc && pr_drag.StringResult.StartsWith("A"))
                                    {
                                        jig.IsArc = true;
                                    }
                                    else if (pr_drag.StringResult.StartsWith("C"))
                                    {
                                        jig.RemoveLastVertex();
                                        jig.ClosePolyline();
                                        break;
                                    }
                                }
                                else if (pr_drag.Status == PromptStatus.OK)
                                {
                                    // Each accepted point fixes a vertex. From the second vertex
                                    // on, a copy of the current outline is drawn as a preview.
                                    jig.AddLastVertex();
                                    if (weldJoint.BaseEntity.NumberOfVertices > 1)
                                    {
                                        Polyline temp_poly = Telrarex.Helpers.PolylineHelper.ConstructPolylineFromBasePolyline(weldJoint.BaseEntity);
                                        // Each colour channel is inverted by XOR with 255, so the
                                        // preview stands out from the joint's own colour. For
                                        // example, red (255,0,0) becomes (0,255,255).
                                        temp_poly.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(
                                               (byte)(byte.MaxValue ^ weldJoint.BaseEntity.Color.Red),
                                               (byte)(byte.MaxValue ^ weldJoint.BaseEntity.Color.Green),
                                               (byte)(byte.MaxValue ^ weldJoint.BaseEntity.Color.Blue));
                                        BlockTableRecord blr = (BlockTableRecord)tm.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                        blr.AppendEntity(temp_poly);
                                        tm.AddNewlyCreatedDBObject(temp_poly, true);
                                        tm.QueueForGraphicsFlush();
                                    }
                                }
                                pr_drag = ed.Drag(jig);
                            }
                            trans.Abort();
                        }

                        // When the user cancels, the last vertex is removed before saving.
                        if (pr_drag.Status == PromptStatus.Cancel)
                        {
                            jig.RemoveLastVertex();
                        }

                        // A cancel or a close keyword finishes the joint. If the polyline then has
                        // fewer than two vertices, or the drag ended in any other way, the unused
                        // polyline is disposed and the whole command ends.
                        if (pr_drag.Status == PromptStatus.Cancel || pr_drag.Status == PromptStatus.Keyword)
                        {
                            if (weldJoint.BaseEntity.NumberOfVertices > 1)
                            {
                                // The joint's extended data is written before the polyline enters
                                // the database, just as for new holes.
                                weldJoint.SaveXProp();

                                using (Transaction trans = tm.StartTransaction())
                                {
                                    BlockTableRecord blr = (BlockTableRecord)tm.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                    blr.AppendEntity(weldJoint.BaseEntity);
                                    tm.AddNewlyCreatedDBObject(weldJoint.BaseEntity, true);
                                    trans.Commit();
                                    db.TransactionManager.QueueForGraphicsFlush();
                                }
                            }
                            else
                            {
                                prfPolyline.Dispose();
                                break;
                            }
                        }
                        else
                        {
                            prfPolyline.Dispose();
                            break;
                        }
                    }
                    else
                    {
                        if (pr is PromptEntityResult)
                        {
                            PromptEntityResult per = pr as PromptEntityResult;

                            using (Transaction trans = tm.StartTransaction())
                            {
                                Polyline pline = per.ObjectId.GetObject(OpenMode.ForWrite) as Polyline;
                                ResultBuffer rb = null;
                                if (pline != null)
                                {
                                    // As with circles, this application's extended data decides
                                    // the direction: an untouched polyline becomes a weld joint,
                                    // and one that already has data is reduced to the application
                                    // name only.
                                    rb = pline.GetXDataForApplication(TelrarexApp.AppName);
                                    if (rb == null)
                                    {
                                        WeldJoint weldJoint = new WeldJoint(pline);
                                        weldJoint.OverallScale = overallScale;
                                        weldJoint.LoadDefaultsFromStyle();
                                        weldJoint.SaveXProp();
                                    }
                                    else
                                    {
                                        rb = new ResultBuffer();
                                        rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TelrarexApp.RegAppName(db)));
                                        pline.XData = rb;
                                    }
                                }
                                trans.Commit();
                                db.TransactionManager.QueueForGraphicsFlush();
                            }
                        }
                    }
                }
                else
                {
                    // A keyword at either prompt only changes which prompt is shown next; nothing
                    // is drawn on that pass.
                    if (pr.Status == PromptStatus.Keyword)
                    {
                        switch (pr.StringResult)
                        {
                            case "Polyline":
                                bInputPoint = false;
                                break;
                            case "Points":
                                bInputPoint = true;
                                break;
                        }
                    }
                }

                if (bInputPoint)
                    pr = ed.GetPoint(ppo);
                else
                    pr = ed.GetEntity(peo);
            }
        }

        /// <summary>
        /// The node mark command places node marks one after another until the jig returns anything
        /// other than OK. Each mark takes its name from the static counter NodeMark.nodeMarkName,
        /// and the counter goes up only after a mark has been appended. Because the counter is
        /// static, numbering carries on across runs of the command.
        /// </summary>
        [CommandMethod("TELRAREX", "sibNodeMark", "sibNodeMark_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Node Key")]
        public static void CreateNodeMark()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Plane modelplane = new Plane(doc.Database.Ucsorg, doc.Database.Ucsxdir, doc.Database.Ucsydir);
            // Text styles from the template are brought in with the "*" pattern before any mark is
            // created, so the jig has them available.
            DWGTemplateManager.Instance.UseTemplateStyles(doc.Database, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(NodeMark)));

            while (true)
            {
                string nodeMarkName = NodeMark.nodeMarkName.ToString();
                // Every mark is created with an empty sheet value.
                string sheet = "";
                NodeMarkJig jig = new NodeMarkJig(doc.Database, nodeMarkName, sheet, modelplane);
                PromptResult pr = ed.Drag(jig);
                if (pr.Status != PromptStatus.OK)
                    break;
                // The jig builds the entity; the wrapper stores its settings as extended data
                // before the entity is added to the drawing.
                Entity newEnt = jig.GetEntity();
                NodeMark newNodeMark = new NodeMark(newEnt);
                newNodeMark.SaveXProp();
                Database db = doc.Database;
                TransactionManager tm = db.TransactionManager;
                using (Transaction blockAddTrans = tm.StartTransaction())
                {
                    // место вставки блока хранится в текущем пространстве чертежа
                    BlockTableRecord currentSpace = (BlockTableRecord)tm.GetObject(
                            db.CurrentSpaceId,
                            OpenMode.ForWrite
                        );

                    currentSpace.AppendEntity(newEnt);
                    tm.AddNewlyCreatedDBObject(newEnt, true);
                    // The counter is raised inside the transaction just before the commit, so an
                    // Esc at the jig leaves the number for the next mark unchanged.
                    NodeMark.nodeMarkName++;
                    blockAddTrans.Commit();
                    db.TransactionManager.QueueForGraphicsFlush();
                }
            }

        }

        /// <summary>
        /// The level mark command places one level mark per run, at a point the user picks. The
        /// mark is an annotative multileader whose text starts as "0.000" and which has no dogleg
        /// or landing. Enter or Esc at the point prompt returns before any style or layer is set
        /// up.
        /// </summary>
        [CommandMethod("TELRAREX", "sibLevelMarkOnPlan", "sibLevelMarkOnPlan_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Level Mark On Plan")]
        public static void CreateLevelMarkOnPlan()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            double overallScale = GetOverallScale(db);
            Plane modelplane = new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir);
            PromptPointOptions ppo = new PromptPointOptions(Resources.EnterInsertionPoint);
            ppo.AllowNone = true;
            PromptPointResult ppr = ed.GetPoint(ppo);
            if (ppr.Status != PromptStatus.OK)
                return;

            DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(LevelMarkOnPlan)));
            MLeader ml = new MLeader();
            ml.SetDatabaseDefaults(db);
            // The multileader is made annotative, so its size follows the annotation scale.
            ml.Annotative = AnnotativeStates.True;
            ml.ContentType = ContentType.MTextContent;
            // The MText is used only to set the leader's content and is disposed when the using
            // block ends.
            using (MText mtext = new MText())
            {
                mtext.SetDatabaseDefaults();
                mtext.Contents = "0.000";
                ml.MText = mtext;
            }
            ml.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
            ml.EnableDogleg = false;
            ml.EnableLanding = false;
            // The bottom-of-top attachment is set for both left and right leaders, so the text
            // sits the same way on either side.
            ml.SetTextAttachmentType(TextAttachmentType.AttachmentBottomOfTop, LeaderDirectionType.LeftLeader);
            ml.SetTextAttachmentType(TextAttachmentType.AttachmentBottomOfTop, LeaderDirectionType.RightLeader);
            // The leader is placed on the current UCS plane, matching how the content position is
            // computed below.
            ml.SetPlane(modelplane);

            LevelMarkOnPlan levelMark = new LevelMarkOnPlan(ml);
            // The UCS X and Y of the picked point are mapped onto the UCS plane; the picked Z is
            // dropped.
            levelMark.ContentsPosition = new Point3d(modelplane, new Point2d(ppr.Value.X, ppr.Value.Y));
            levelMark.OverallScale = overallScale;
            using (Transaction trans = doc.TransactionManager.StartTransaction())
            {
                BlockTableRecord blr = (BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                blr.AppendEntity(ml);
                trans.AddNewlyCreatedDBObject(ml, true);
                // Here the style defaults are loaded and the extended data is saved after the
                // leader has been appended, while the transaction is still open, and all of it is
                // committed together.
                levelMark.LoadDefaultsFromStyle();
                levelMark.SaveXProp();
                trans.Commit();
            }
        }
        #endregion

        #region PositionalLeader Jigs

        private partial class PositionalLeaderJig : EntityJig
        {
            /// <summary>
            /// The jig passes the multileader to the EntityJig base class, which exposes it as
            /// Entity.
            /// </summary>
            Point3d m_lastPoint = Point3d.Origin;
            /// <summary>
            /// Starts at -1, which is below any valid zero-based index.
            /// </summary>
            int m_lastLlIndex = -1;

            public PositionalLeaderJig(MLeader ml)
                : base(ml)
            {
            }

            /// <summary>
            /// A new PositionalLeader wrapper is created around the jig's entity on every call.
            /// </summary>
            PositionalLeader GetEntity()
            {
                return new PositionalLeader(Entity);
            }
        }
        #endregion
    }
}
