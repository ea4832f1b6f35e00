/*
 * Interactive AutoCAD commands that draw or convert annotation objects, each built on an MLeader
 * or other entity and wrapped by an EntityWrapper subclass (CrestedLeader, Breaking,
 * NodalSecantLeader, DipKey and others). Each command takes the active document, prepares the
 * layer from the type's default style, and drives a jig through Editor.Drag, handling keywords in
 * a loop. When the user finishes, the entity is appended to the current space inside a
 * transaction. Wrapper properties are stored on the entity through SaveXProp, and settings chosen
 * by keyword carry over to later prompts in the same command.
 */
using System;
using System.Text;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Telrarex.Styles;
using Telrarex.Entities;
using System.Diagnostics;
using System.Reflection;
using Telrarex.Properties;

namespace Telrarex.Commands
{
    public partial class SibCommands
    {
        #region Crested Leader
        /// <summary>
        /// Builds one annotative MLeader with no dogleg or landing, then runs CrestedLeaderJig in
        /// two phases. While PointsReady is false, each OK commits a leader, and Enter with at
        /// least one point moves on to text placement. Once PointsReady is set, OK or Enter appends
        /// the leader to the current space and ends the command. Cancel ends the loop and nothing
        /// is added.
        /// </summary>
        [CommandMethod("TELRAREX", "sibCrestedLeader", "sibCrestedLeader_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Crested Leader")]
        public static void CreateCrestedLeader()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(CrestedLeader)));
            MLeader mLeader = new MLeader();
            mLeader.SetDatabaseDefaults(db);
            mLeader.Annotative = AnnotativeStates.True;
            // The temporary MText gets database defaults before it is assigned, and the using
            // block disposes it once the assignment is done.
            using (MText mText = new MText()) { mText.SetDatabaseDefaults(db); mLeader.MText = mText; }
            mLeader.TextHeight = 3.5;
            mLeader.ArrowSize = 3d;
            mLeader.EnableDogleg = false;
            mLeader.EnableLanding = false;
            // The leader lies in the current UCS plane, built from the UCS origin and its X and Y
            // axes.
            mLeader.SetPlane(new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir));

            CrestedLeader leader = new CrestedLeader(mLeader);
            // Style values are loaded after SetToDefault, so they replace the built-in defaults
            // wherever the style defines them.
            leader.SetToDefault();
            leader.LoadDefaultsFromStyle();
            leader.MainText = "1";
            // Annotative was set to True above, so this branch runs and the scale comes from the
            // drawing.
            if (mLeader.Annotative != AnnotativeStates.False)
                leader.OverallScale = GetOverallScale(db);
            // The wrapper properties are written to the MLeader before dragging starts.
            leader.SaveXProp();

            // The jig works on the same MLeader instance, so the leaders it adds are part of the
            // entity that is appended later.
            CrestedLeaderJig jig = new CrestedLeaderJig(mLeader);
            PromptResult res;
            do
            {
                // Only the point phase offers Undo. NullResponseAccepted makes Enter return
                // PromptStatus.None, which the switch below uses to change phase.
                if (!jig.PointsReady)
                    jig.PromptOptions = new JigPromptPointOptions(Resources.PickConnectionPointsOrUndoLeaderAngleCRestAngle, "Undo LeaderAngle CRestAngle") { UserInputControls = UserInputControls.NullResponseAccepted };
                else
                    jig.PromptOptions = new JigPromptPointOptions(Resources.SpecifyTextLocationLeaderAngleCRestAngle, "LeaderAngle CRestAngle") { UserInputControls = UserInputControls.NullResponseAccepted };
                res = ed.Drag(jig);
                // This is the finish condition: text placement is active and the user picked a
                // point or pressed Enter.
                if (jig.PointsReady && (res.Status == PromptStatus.OK || res.Status == PromptStatus.None))
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // ObjectId.GetObject uses the transaction started just above as the top
                        // transaction.
                        BlockTableRecord curSpace = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForWrite);
                        curSpace.AppendEntity(mLeader);
                        tr.AddNewlyCreatedDBObject(mLeader, true);
                        tr.Commit();
                    }
                    return;
                }

                switch (res.Status)
                {
                    case PromptStatus.Keyword:
                        switch (res.StringResult)
                        {
                            case "LeaderAngle":
                                // Only the keywords 15, 30, 45 and 90 are offered. Enter or cancel
                                // here leaves the current angle unchanged and the drag loop
                                // continues.
                                PromptResult leaderAngleResult = ed.GetKeywords(new PromptKeywordOptions(Resources.SelectLeaderAngleStep15304590, "15 30 45 90") { AllowNone = true });
                                if (leaderAngleResult.Status == PromptStatus.OK)
                                    switch (leaderAngleResult.StringResult)
                                    {
                                        case "15":
                                            jig.LeaderAngle = AngleConstraint.Degrees015;
                                            break;
                                        case "30":
                                            jig.LeaderAngle = AngleConstraint.Degrees030;
                                            break;
                                        case "45":
                                            jig.LeaderAngle = AngleConstraint.Degrees045;
                                            break;
                                        case "60":
                                            jig.LeaderAngle = AngleConstraint.Degrees060;
                                            break;
                                        case "90":
                                            jig.LeaderAngle = AngleConstraint.Degrees090;
                                            break;
                                    }
                                break;
                            case "CRestAngle":
                                // Horizontal maps to 0 radians and Vertical to π/2, about 1.5708
                                // radians.
                                PromptResult crestAngleResult = ed.GetKeywords(new PromptKeywordOptions(Resources.SelectCrestDirectionHorizontalVertical, "Horizontal Vertical") { AllowNone = true });
                                if (crestAngleResult.Status == PromptStatus.OK)
                                    switch (crestAngleResult.StringResult)
                                    {
                                        case "Horizontal":
                                            jig.CrestAngle = 0;
                                            break;
                                        case "Vertical":
                                            jig.CrestAngle = Math.PI / 2;
                                            break;
                                    }
                                break;
                            case "Undo":
                                // Removes the last committed leader inside the jig. The loop then
                                // prompts again.
                                jig.UndoLeader();
                                break;
                            case "Convert":
                                ConvertCrestedLeader();
                                return;
                        }
                        break;
                    case PromptStatus.None:
                        // Enter with no points does nothing and the point prompt repeats. For
                        // example, after two points are picked, Enter sets PointsReady, and the
                        // next drag asks for the text location.
                        if (!jig.PointsReady && jig.GetPointsCount() > 0)
                            jig.PointsReady = true;
                        break;
                    case PromptStatus.OK:
                        // In the point phase a picked point fixes the current leader, and the loop
                        // continues for more leaders.
                        if (!jig.PointsReady)
                            jig.CommitLastLeader();
                        break;
                }
            } while (res.Status != PromptStatus.Cancel);
        }
        public static void ConvertCrestedLeader()
        {

        }
        #endregion

        #region SDDC Convert To Leader

        /// <summary>
        /// Repeatedly asks for an MLeader to convert. A keyword changes the target type, which is
        /// remembered for later picks and shown as the default. A picked leader has any Telrarex
        /// XData cleared. When a non-standard type is chosen, a wrapper of that type is built
        /// around it by reflection and its default and style properties are written. A null or
        /// cancelled prompt ends the command.
        /// </summary>
        [CommandMethod("TELRAREX", "sibCvtLeader", null, CommandFlags.Modal)]
        public static void ConvertSDDCLeader()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            Type type = null;
            // The target type starts as null, which matches the "Standard" default shown in the
            // prompt.
            string prevTypeName = "Standard";
            while (true)
            {
                // The second string holds the global keyword names. The capital letters in the
                // display text are the shortcuts the user can type.
                PromptEntityOptions peoConvert = new PromptEntityOptions("\nSelect an MLeader-derived entity for conversion to [Standard mleader/Chain/cRested/nOdal/noDal secant/Positional/sTage]<"
                    + prevTypeName + ">: ", "Standard Chain cRested nOdal noDalsecant Positional sTage") { AllowNone = false, AllowObjectOnLockedLayer = false };
                peoConvert.SetRejectMessage(Resources.EntityIsNotAMultileader);
                // With exactMatch set to true, only objects whose class is exactly MLeader can be
                // picked.
                peoConvert.AddAllowedClass(typeof(MLeader), true);

                PromptEntityResult per = ed.GetEntity(peoConvert);

                if (per.Status == PromptStatus.Keyword)
                {
                    // The global name is lowercased before matching, so "noDalsecant" becomes
                    // "nodalsecant".
                    switch (per.StringResult.ToLower())
                    {
                        case "standard":
                            type = null;
                            break;
                        case "chain":
                            type = typeof(ChainLeader);
                            break;
                        case "crested":
                            type = typeof(CrestedLeader);
                            break;
                        case "nodal":
                            type = typeof(NodalLeader);
                            break;
                        case "nodalsecant":
                            type = typeof(NodalSecantLeader);
                            break;
                        case "positional":
                            type = typeof(PositionalLeader);
                            break;
                        case "stage":
                            type = typeof(StageLeader);
                            break;
                        default:
                            return;
                    }
                    // Keeps the keyword as typed, so the next prompt shows it in angle brackets as
                    // the current choice.
                    prevTypeName = per.StringResult;
                }
                else if (per.Status == PromptStatus.OK)
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        MLeader ml = per.ObjectId.GetObject(OpenMode.ForWrite) as MLeader;
                        if (ml != null)
                        {
                            ResultBuffer rb = ml.GetXDataForApplication(TelrarexApp.AppName);
                            // A buffer that holds only the registered application name drops that
                            // application's existing XData values from the leader.
                            if (rb != null)
                                ml.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TelrarexApp.RegAppName(db)));
                            // For "Standard" the type is null, so the leader keeps only the
                            // cleared XData and stays a plain multileader.
                            if (type != null && type != typeof(MLeader))
                            {
                                try
                                {
                                    // Only wrapper types with a public constructor taking a single
                                    // Entity are used. If no such constructor exists, the leader
                                    // is left with cleared XData.
                                    ConstructorInfo cInfo = type.GetConstructor(new Type[] { typeof(Autodesk.AutoCAD.DatabaseServices.Entity) });
                                    if (cInfo != null)
                                    {
                                        // The wrapper is built around the opened leader.
                                        // SetToDefault, LoadDefaultsFromStyle and SaveXProp then
                                        // fill it and write new XData in that order.
                                        EntityWrapper ew = (EntityWrapper)cInfo.Invoke(new object[] { ml });
                                        ew.SetToDefault();
                                        ew.LoadDefaultsFromStyle();
                                        ew.SaveXProp();
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    // Failures are only traced. The transaction still commits, so
                                    // the XData change is kept even when the wrapper could not be
                                    // written.
                                    Trace.WriteLine(ex.ToString());
                                }
                            }
                        }
                        trans.Commit();
                    }
                }
                else
                    return;
            }
        }
        #endregion

        #region Breaking
        /// <summary>
        /// Prompts for the first point of a breaking line, with keywords to choose the type, which
        /// lines are shown and the masking type. Each keyword changes a local setting and the
        /// prompt repeats. A picked point starts BreakingJig. Step 0 drags the next point, and
        /// Inner masking adds a Step 1 drag. Degenerate results are rejected. Otherwise the entity
        /// is appended, then styled and saved.
        /// </summary>
        [CommandMethod("TELRAREX", "sibBreaking", "sibBreaking_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Breaking")]
        public static void CreateBreaking()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            Plane plane = new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir);
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(Breaking)));
            BreakingType type = BreakingType.Linear;
            BreakingLines lines = BreakingLines.Both;
            BreakingMaskingType maskingType = BreakingMaskingType.Inner;
            // The overall scale is read once and passed to every jig this command creates.
            double overallScale = GetOverallScale(db);
            PromptPointResult pr;
            do
            {
                PromptPointOptions ppo = new PromptPointOptions(Resources.EnterFirstPointOrTypeLines, "Type Lines Masktype") { AllowNone = true };
                pr = ed.GetPoint(ppo);
                if (pr.Status == PromptStatus.OK)
                {
                    // The picked X and Y are placed on the UCS plane, which turns UCS coordinates
                    // into a world point on that plane.
                    BreakingJig jig = new BreakingJig(new Point3d(plane, new Point2d(pr.Value.X, pr.Value.Y)), type, lines, maskingType, overallScale, plane);
                    jig.Step = 0;
                    PromptResult res = ed.Drag(jig);
                    if (res.Status != PromptStatus.OK)
                        return;
                    // Outer masking skips the second drag.
                    if (maskingType == BreakingMaskingType.Inner)
                    {
                        jig.Step = 1;
                        res = ed.Drag(jig);
                        if (res.Status != PromptStatus.OK)
                            return;
                    }
                    Entity entity = jig.BaseEntity;
                    Breaking bkEntity = jig.GetBreakingEntity(entity);
                    // Double.Epsilon is the smallest positive double, so only lengths of zero fail
                    // this test. For example, a second point equal to the first gives a length of
                    // 0, the message is shown and nothing is added.
                    if (bkEntity.SecondPoint.GetVectorTo(bkEntity.Skew).Length <= Double.Epsilon ||
                        bkEntity.FirstPoint.GetVectorTo(bkEntity.SecondPoint).Length <= Double.Epsilon)
                    {
                        ed.WriteMessage(Resources.BreakingTooThin);
                        return;
                    }
                    // Style defaults and XData are written after the entity is appended, inside
                    // the same transaction.
                    using (Transaction tr = doc.TransactionManager.StartTransaction())
                    {
                        BlockTableRecord curSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        curSpace.AppendEntity(entity);
                        tr.AddNewlyCreatedDBObject(entity, true);
                        bkEntity.LoadDefaultsFromStyle();
                        bkEntity.SaveXProp();
                        tr.Commit();
                    }
                    return;
                }
                else if (pr.Status == PromptStatus.Keyword)
                {
                    // Keywords are matched by the leading letters of their global names: Type,
                    // Lines and Masktype. A cancelled sub-prompt ends the command. Otherwise
                    // pr.Status stays Keyword, so the loop asks for the first point again.
                    if (pr.StringResult.StartsWith("T"))
                    {
                        PromptKeywordOptions pko = new PromptKeywordOptions(Resources.ChooseTypeLinearCUrvilinearCYlindrical, "Linear cUrvilinear cYlindrical");
                        PromptResult prKeyword = ed.GetKeywords(pko);
                        if (prKeyword.Status == PromptStatus.OK)
                        {
                            // Two letters are needed to tell cUrvilinear from cYlindrical, because
                            // both global names start with "c".
                            if (prKeyword.StringResult.StartsWith("L"))
                                type = BreakingType.Linear;
                            else if (prKeyword.StringResult.StartsWith("cU"))
                                type = BreakingType.Curvilinear;
                            else if (prKeyword.StringResult.StartsWith("cY"))
                                type = BreakingType.Cylindrical;
                        }
                        else
                            return;
                    }
                    else if (pr.StringResult.StartsWith("L"))
                    {
                        PromptKeywordOptions pko = new PromptKeywordOptions(Resources.ChooseLinesToShowingFirstSecondBoth, "First Second Both");
                        PromptResult prKeyword = ed.GetKeywords(pko);
                        if (prKeyword.Status == PromptStatus.OK)
                        {
                            if (prKeyword.StringResult.StartsWith("F"))
                                lines = BreakingLines.First;
                            else if (prKeyword.StringResult.StartsWith("S"))
                                lines = BreakingLines.Second;
                            else if (prKeyword.StringResult.StartsWith("B"))
                                lines = BreakingLines.Both;
                        }
                        else
                            return;
                    }
                    else if (pr.StringResult.StartsWith("M"))
                    {
                        PromptKeywordOptions pko = new PromptKeywordOptions(Resources.ChooseMaskingTypeOfBreaking, "Inner Outer");
                        PromptResult prKeyword = ed.GetKeywords(pko);
                        if (prKeyword.Status == PromptStatus.OK)
                        {
                            if (prKeyword.StringResult.StartsWith("I"))
                                maskingType = BreakingMaskingType.Inner;
                            else if (prKeyword.StringResult.StartsWith("O"))
                                maskingType = BreakingMaskingType.Outer;
                        }
                        else
                            return;
                    }
                }
                else
                    return;
            }
            while (pr.Status == PromptStatus.Keyword);
        }
        #endregion

        #region Nodal Secant Leader

        /// <summary>
        /// Places nodal secant leaders one after another until the first-point prompt gets Enter or
        /// cancel. Step 0 of NSLeaderJig drags the first stage. Step 1 accepts keywords that edit
        /// the node name, sheet number and node address before dragging again. On every early exit,
        /// the jig's node name is written back to the static
        /// NodalSecantLeader.NodalSecantLeaderNodeName.
        /// </summary>
        [CommandMethod("TELRAREX", "sibNodalSecantLeader", "sibNodalSecantLeader_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Nodal Secant Leader")]
        public static void CreateNSLeader()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(NodalSecantLeader)));
            PromptPointOptions pPointOpts = new PromptPointOptions(Resources.SpecifyFirstLinePosition) { AllowNone = true };
            PromptPointResult pPoint = ed.GetPoint(pPointOpts);
            while (pPoint.Status == PromptStatus.OK)
            {
                // Converts the UCS point to world coordinates. For example, with UCS origin
                // (10,0,0), X axis (0,1,0), Y axis (-1,0,0) and a picked point of (2,3), the
                // result is (10,0,0)+(0,2,0)+(-3,0,0), which is (7,2,0).
                Point3d loc = db.Ucsorg + pPoint.Value.X * db.Ucsxdir + pPoint.Value.Y * db.Ucsydir;
                NSLeaderJig jig = new NSLeaderJig(db, loc);
                jig.Mleader.SetPlane(new Plane(loc, db.Ucsxdir, db.Ucsydir));
                // The jig starts from the static values, so entries from earlier leaders become
                // the defaults.
                jig.NodeName = NodalSecantLeader.NodalSecantLeaderNodeName;
                jig.SheetNumber = NodalSecantLeader.NodalSecantLeaderSheetNumber;
                jig.NodeAddress = NodalSecantLeader.NodalSecantLeaderNodeAddress;
                jig.Step = 0;
                PromptResult pResult = ed.Drag(jig);
                if (pResult.Status != PromptStatus.OK )
                {
                    NodalSecantLeader.NodalSecantLeaderNodeName = jig.NodeName;
                    return;
                }

                jig.Step = 1;
                pResult = ed.Drag(jig);
                // After each keyword edit the drag repeats with the new text. A cancelled text
                // prompt ends the command.
                while(pResult.Status == PromptStatus.Keyword)
                {
                    switch(pResult.StringResult)
                    {
                        case "Nodename":
                            PromptResult prNodeName = ed.GetString(Resources.EnterNodeName);
                            if (prNodeName.Status != PromptStatus.OK)
                            {
                                NodalSecantLeader.NodalSecantLeaderNodeName = jig.NodeName;
                                return;
                            }
                            jig.NodeName = prNodeName.StringResult;
                            break;
                        case "Sheetnumber":
                            PromptResult prSheetNo = ed.GetString(Resources.EnterSheetNumber);
                            if (prSheetNo.Status != PromptStatus.OK)
                            {
                                NodalSecantLeader.NodalSecantLeaderNodeName = jig.NodeName;
                                return;
                            }
                            jig.SheetNumber = prSheetNo.StringResult;
                            break;
                        case "nOdeaddress":
                            PromptResult prNodeAddress = ed.GetString(Resources.EnterNodeAddress);
                            if (prNodeAddress.Status != PromptStatus.OK)
                            {
                                NodalSecantLeader.NodalSecantLeaderNodeName = jig.NodeName;
                                return;
                            }
                            jig.NodeAddress = prNodeAddress.StringResult;
                            break;
                    }
                    pResult = ed.Drag(jig);
                }
                if (pResult.Status != PromptStatus.OK)
                {
                    NodalSecantLeader.NodalSecantLeaderNodeName = jig.NodeName;
                    return;
                }
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord curSpace = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForWrite);
                    // The leader is the one the jig built. The using block disposes its managed
                    // wrapper after the leader is appended.
                    using (MLeader mLeader = jig.Mleader)
                    {
                        curSpace.AppendEntity(mLeader);
                        trans.AddNewlyCreatedDBObject(mLeader, true);
                    }
                    trans.Commit();
                    // Queues a graphics update so the new leader shows before the next point
                    // prompt.
                    db.TransactionManager.QueueForGraphicsFlush();
                }

                // Asks for the next leader. Any result other than OK ends the loop.
                pPoint = ed.GetPoint(pPointOpts);
            }
        }

        public static void ConvertToNodalSecantLeader()
        { }
        #endregion

        #region Dip Key
        /// <summary>
        /// Repeatedly asks for a curve, which must be planar and coplanar with the UCS XY plane. It
        /// then finds the tangent at the picked point and drags a DipKeyJig from that point and
        /// direction. An accepted drag adds the DipKey's MLeader to the current space. A failed
        /// plane check or a non-curve object leaves the loop and ends the command.
        /// </summary>
        [CommandMethod("TELRAREX", "sibDipMark", "sibDipMark_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Dip Key")]
        public static void CreateDipKey()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(DipKey)));
            PromptEntityOptions peo = new PromptEntityOptions(Resources.SelectCurve) { AllowNone = false };
            peo.SetRejectMessage(Resources.EntityIsNotCurve);
            peo.AddAllowedClass(typeof(Curve), false);
            // The plane passes through the UCS origin, with a normal equal to the cross product of
            // the UCS X and Y axes.
            Plane plane = new Plane(db.Ucsorg, db.Ucsxdir.CrossProduct(db.Ucsydir));
            PromptEntityResult per = ed.GetEntity(peo);

            while (per.Status == PromptStatus.OK)
            {
                // Template text styles are applied again before each dip key is placed.
                DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
                Autodesk.AutoCAD.DatabaseServices.TransactionManager tm = db.TransactionManager;
                Vector3d tangent;
                Point3d point;
                // An OpenCloseTransaction is used only to read the curve, so it is independent of
                // the transaction manager used later.
                using (Transaction tr = new OpenCloseTransaction())
                {
                    DBObject obj = tr.GetObject(per.ObjectId, OpenMode.ForRead, false);
                    if (obj == null || !(obj is Curve))
                        break;
                    Curve c = obj as Curve;
                    // A non-planar curve gets a null plane and is rejected by the same check as a
                    // curve in another plane.
                    Plane plane2 = c.IsPlanar ? c.GetPlane() : null;
                    if (plane2 == null || !plane2.IsCoplanarTo(plane))
                    {
                        ed.WriteMessage(Resources.EntityIsLocatedOnDifferentPlane);
                        break;
                    }
                    // Returns the tangent direction and sets point to the location that
                    // corresponds to the pick on the curve.
                    tangent = DipKey.GetTangentLineAtPickedPoint(obj, per.PickedPoint, out point);
                }

                DipKeyJig jig = new DipKeyJig(db, plane, point, tangent);
                PromptResult pres = ed.Drag(jig);
                if (pres.Status == PromptStatus.OK)
                {
                    DipKey dk = jig.GetEntity();
                    MLeader mi = dk.BaseEntity;
                    // The wrapper properties are written before the MLeader is appended.
                    dk.SaveXProp();
                    using (Transaction trns = tm.StartTransaction())
                    {
                        // tm.GetObject resolves through the transaction started just above.
                        BlockTableRecord curSpace = (BlockTableRecord)tm.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false);
                        curSpace.AppendEntity(mi);
                        tm.AddNewlyCreatedDBObject(mi, true);
                        trns.Commit();
                        db.TransactionManager.QueueForGraphicsFlush();
                    }
                }
                // A drag that is not OK skips the append, but the command still asks for another
                // curve.
                per = ed.GetEntity(peo);
            }
        }
        #endregion

    }
}
