/*
 * Implements three AutoCAD drawing commands. The first builds an orthogonal grid of axes inside an
 * anonymous block and inserts a reference to it at a picked UCS point, with vertical axes named
 * from "1" and horizontal axes from "А". The second places nodal leaders one after another with a
 * two-phase jig, carrying node name, sheet number and node address between uses in static
 * NodalLeader fields. The third builds a stage leader MLeader, collects its points with a jig and
 * then opens the in-place MText editor. The lines from that editor are kept in
 * _defaultStageLeaderTexts so the next stage leader starts with the same text.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Telrarex.Entities;
using Telrarex.Properties;
using Telrarex.Styles;
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using System.Windows;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Telrarex.Commands
{
    /// <summary>
    /// Команды
    /// </summary>
    public partial class SibCommands
    {
        #region SibOrthogonalGridPlan
        /// <summary>
        /// Picks the count from HC when the orientation is Horizontal and from VC for any other
        /// value, so index must be valid for the chosen list; for example Horizontal with HC = {2,
        /// 3} and index 1 gives 3.
        /// </summary>
        static int GetMarkersCount(OrthogonalGridPlan.AxisOrientation orient, int index, List<int> HC, List<int> VC)
        {
            if (orient == OrthogonalGridPlan.AxisOrientation.Horizontal)
                return HC[index];
            else
                return VC[index];
        }
        /// <summary>
        /// Write counterpart of GetMarkersCount: the same orientation test chooses HC or VC, and
        /// the same index range rule applies.
        /// </summary>
        static void SetMarkersCount(OrthogonalGridPlan.AxisOrientation orient, int index, List<int> HC, List<int> VC, int newVal)
        {
            if (orient == OrthogonalGridPlan.AxisOrientation.Horizontal)
                HC[index] = newVal;
            else
                VC[index] = newVal;
        }

        /// <summary>
        /// Asks a Yes/No question with "No" as the default keyword, so pressing Enter answers "No";
        /// the caller reads the keyword from the returned result.
        /// </summary>
        static PromptResult AskYesNo(Editor ed)
        {
            PromptKeywordOptions pko = new PromptKeywordOptions(Resources.OGPPerformIteration, "Yes No");
            pko.Keywords.Default = "No";
            return ed.GetKeywords(pko);
        }

        /// <summary>
        /// Создание ортогональной сетки осей
        /// </summary>
        [CommandMethod("TELRAREX", "sibOrthogonalGridPlan", "sibOrthogonalGridPlan_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Orthogonal Grid Plan")]
        public static void CreateOrthogonalGridPlan()
        {
            Document acDoc = AcAp.DocumentManager.MdiActiveDocument;
            Editor acDocEd = acDoc.Editor;
            Database acCurDb = acDoc.Database;

            // The layer of the default grid style is prepared before any prompt, so it exists even
            // if the user cancels later.
            EntityWrapper.InitLayer(acDoc.Database, StyleManager.GetDefaultStyle(typeof(OrthogonalGridPlan)));
            // The scale multiplies only the style distances (Cog, dimension and fracture offsets);
            // the cell steps typed by the user are used as they are.
            double overallScale = GetOverallScale(acCurDb);

            // This plane is used to turn the picked UCS point into world coordinates for the block
            // reference.
            Autodesk.AutoCAD.Geometry.Plane UCSPlane =
                    new Autodesk.AutoCAD.Geometry.Plane(acCurDb.Ucsorg, acCurDb.Ucsxdir, acCurDb.Ucsydir);


            // A step is only asked for when its direction has more than one axis, so with a single
            // axis the step stays 0 and every span term computed from it is 0.
            double cellX = 0, cellY = 0;
            //Выбор точки с которой начнутся оси
            PromptPointOptions ptOpts = new PromptPointOptions(Resources.EnterInsertionPoint);
            // Enter is accepted here but gives a status other than OK, so it ends the command like
            // Esc does.
            ptOpts.AllowNone = true;
            PromptPointResult insPt = acDocEd.GetPoint(ptOpts);
            if (insPt.Status != PromptStatus.OK)
                return;
            // Выбор количество осей

            PromptIntegerOptions xCountOpts = new PromptIntegerOptions(Resources.VerticalCount);
            // A count of 0 is allowed and means no axes in that direction; 90 is the most axes a
            // direction can have.
            xCountOpts.LowerLimit = 0;
            xCountOpts.UpperLimit = 90;

            PromptIntegerResult countResult = acDocEd.GetInteger(xCountOpts);
            if (countResult.Status != PromptStatus.OK)
                return;

            int xCount = countResult.Value;

            // The same options serve both step prompts, so each step must be a strictly positive
            // number.
            PromptDoubleOptions cellOpts = new PromptDoubleOptions(Resources.Step);
            {
                cellOpts.AllowNegative = false;
                cellOpts.AllowZero = false;
                cellOpts.AllowNone = false;
            }

            //Выбор дистанция между осями
            if (xCount > 1)
            {
                PromptDoubleResult stepResult = acDocEd.GetDouble(cellOpts);
                if (stepResult.Status != PromptStatus.OK)
                    return;
                // The vertical axes are spaced by cellY: with 3 vertical axes and a step of 6000
                // their offsets are 0, 6000 and 12000.
                cellY = stepResult.Value;
            }
            // The integer options are reused with only the message changed, so the 0 to 90 limits
            // still apply.
            xCountOpts.Message = Resources.HorizontalCount;
            countResult = acDocEd.GetInteger(xCountOpts);

            if (countResult.Status != PromptStatus.OK)
                return;
            int yCount = countResult.Value;

            //Выбор дистанция между осями
            if (yCount > 1)
            {
                PromptDoubleResult stepResult = acDocEd.GetDouble(cellOpts);
                if (stepResult.Status != PromptStatus.OK)
                    return;
                cellX = stepResult.Value;
            }


            // When both counts are 0 nothing is created, even though every prompt has already been
            // answered.
            if ((yCount <= 0) && (xCount <= 0))
                return;
            SeparateAxisJig.GetDashDotStyle();
            //Start Transaction
            using (Transaction acTrans = acDoc.TransactionManager.StartTransaction())
            {
                // Template dimension and text styles are brought into the drawing inside the
                // transaction, before any grid entity is built.
                DWGTemplateManager.Instance.UseTemplateStyles(acCurDb, DWGStyleType.DimensionStyle, "*", DWGStyleType.TextStyle, "*");

                //Opening BlockTable
                BlockTableRecord acActSpaceRec = (BlockTableRecord)acTrans.GetObject(acCurDb.CurrentSpaceId, OpenMode.ForWrite);
                // The "*U" name makes the record anonymous; AutoCAD gives it a unique name when it
                // is added to the block table.
                BlockTableRecord ogpGraphicBTR = new BlockTableRecord();
                ogpGraphicBTR.Name = "*U";

                BlockTable acBlkTbl = (BlockTable)acTrans.GetObject(acCurDb.BlockTableId, OpenMode.ForWrite);
                acBlkTbl.Add(ogpGraphicBTR);
                acTrans.AddNewlyCreatedDBObject(ogpGraphicBTR, true);

                OrthogonalGridPlanStyle currentStyle = StyleManager.OrthogonalGridPlan;

                // The block content is built in block coordinates on the world XY plane at the
                // origin; the block reference then moves and orients it to the UCS.
                OrthogonalGridPlan.OrthogonalGridPlanData.InitBlock(acTrans, ogpGraphicBTR, yCount, xCount, new Autodesk.AutoCAD.Geometry.Plane(Point3d.Origin, Vector3d.ZAxis));
                //Building Graphic Block Reference
                BlockReference acBlkRef = new BlockReference(new Point3d(UCSPlane, new Point2d(insPt.Value.X, insPt.Value.Y)), ogpGraphicBTR.ObjectId);
                // The reference is aligned with the UCS normal, and the picked point is assigned
                // after the normal so it is the last position written.
                acBlkRef.Normal = UCSPlane.Normal;
                acBlkRef.Position = new Point3d(UCSPlane, new Point2d(insPt.Value.X, insPt.Value.Y));

                //Building Main Entity
                OrthogonalGridPlan orthoGridPlan = new OrthogonalGridPlan(acBlkRef);
                //Getting Axis Name

                string firstAxisNextVal = SeparateAxisJig.AxisNextValue;
                // The current next-name value is saved in firstAxisNextVal and then seeded with
                // "1" for the vertical axes; it is put back just before the commit.
                SeparateAxisJig.AxisNextValue = "1";

                if (xCount > 0)
                {
                    // Ставим B оси


                    for (int i = 0; i < xCount; ++i)
                    {
                        // Each vertical axis runs from above the last horizontal axis down past
                        // the dimension area. With 4 horizontal axes at 6000 apart, StartElevation
                        // is 18000 plus Cog×scale. EndElevation lies below the origin by the
                        // dimension offset, dimension step and fracture offset, all scaled.
                        OrthogonalGridPlan.AxisProps axisData = new OrthogonalGridPlan.AxisProps();

                        axisData.Offset = i * cellY;
                        axisData.StartElevation = (yCount - 1) * cellX + currentStyle.Cog * overallScale;
                        axisData.EndElevation = (-currentStyle.DimensionOffset - currentStyle.DimensionStep - currentStyle.FractureOffset) * overallScale;
                        axisData.MarkerOffset = 0;
                        // The name is taken from the shared next-name value as it stands at this
                        // iteration.
                        axisData.Name1 = SeparateAxisJig.AxisNextValue;
                        axisData.DimIsModified = false;

                        // The first axis carries the overall dimension, with its text in the
                        // middle of the whole span on the outer line. Each other axis carries the
                        // span back to the previous axis on the inner line: with a step of 6000,
                        // axis 2 puts its text at 9000.
                        if (i == 0)
                        {
                            axisData.DimXTextMarker = (xCount - 1) * cellY / 2.0;
                            axisData.DimYTextMarker = -currentStyle.DimensionOffset - currentStyle.DimensionStep;
                        }
                        else
                        {
                            axisData.DimXTextMarker = i * cellY - cellY / 2.0;
                            axisData.DimYTextMarker = -currentStyle.DimensionOffset;
                        }


                        orthoGridPlan.Data.AddVAxis(axisData);

                    }
                }

                // The next-name value is reseeded with "А" before the horizontal axes are added.
                SeparateAxisJig.AxisNextValue = "А";

                if (yCount > 0)
                {
                    // Ставим A оси

                    for (int i = 0; i < yCount; ++i)
                    {
                        // Mirror of the vertical loop with the roles of the counts and steps
                        // swapped: offsets use cellX, and the length spans (xCount-1)*cellY plus
                        // the scaled Cog.
                        OrthogonalGridPlan.AxisProps axisData = new OrthogonalGridPlan.AxisProps();

                        axisData.Offset = i * cellX;
                        axisData.StartElevation = (xCount - 1) * cellY + currentStyle.Cog * overallScale; ;
                        axisData.EndElevation = (-currentStyle.DimensionOffset - currentStyle.DimensionStep - currentStyle.FractureOffset) * overallScale;
                        axisData.MarkerOffset = 0;
                        axisData.Name1 = SeparateAxisJig.AxisNextValue;
                        axisData.DimIsModified = false;

                        // The text marker coordinates are also swapped here, so dimension text
                        // sits to the left of the horizontal axes instead of below them.
                        if (i == 0)
                        {
                            axisData.DimXTextMarker = -currentStyle.DimensionOffset - currentStyle.DimensionStep;
                            axisData.DimYTextMarker = (yCount - 1) * cellX / 2.0;

                        }
                        else
                        {
                            axisData.DimXTextMarker = -currentStyle.DimensionOffset;
                            axisData.DimYTextMarker = i * cellX - cellX / 2.0;
                        }

                        orthoGridPlan.Data.AddHAxis(axisData);

                    }
                }

                //Adding graphic block and attrib to the database and transaction
                acActSpaceRec.AppendEntity(acBlkRef);
                acTrans.AddNewlyCreatedDBObject(acBlkRef, true);

                // The order matters: style defaults are loaded first, then the scale and style are
                // set, and SaveXProp runs last so it stores the final values of the reference that
                // is now in the database.
                orthoGridPlan.LoadDefaultsFromStyle();
                orthoGridPlan.OverallScale = overallScale;
                orthoGridPlan.SetSAStyle(currentStyle);
                orthoGridPlan.SaveXProp();

                //Зануляем последнее значение оси
                SeparateAxisJig.AxisNextValue = firstAxisNextVal;
                // Закрываем транзакцию
                acTrans.Commit();
            }
        }
        #endregion
        
        #region SibNodalLeader
        /// <summary>
        /// Создание узловой выноски
        /// </summary>
        [CommandMethod("TELRAREX", "sibNodalLeader", "sibNodalLeader_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Nodal Leader")]
        public static void CreateNLeader()
        {
            // Get the current document
            Document acDoc = AcAp.DocumentManager.MdiActiveDocument;
            // Each pass of the loop below places one leader; the command ends when the node-centre
            // prompt or a drag is not answered with OK.
            Editor acDocEd = acDoc.Editor;
            Database acCurDb = acDoc.Database;
            PromptPointOptions ptOpts = new PromptPointOptions(Resources.EnterNodeCenter);
            ptOpts.AllowNone = true;
            PromptPointResult centerResult = acDocEd.GetPoint(ptOpts);

            // Text styles and the layer are prepared after the first centre prompt, whatever its
            // result.
            DWGTemplateManager.Instance.UseTemplateStyles(acCurDb, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(acDoc.Database, StyleManager.GetDefaultStyle(typeof(NodalLeader)));


            while (centerResult.Status == PromptStatus.OK)
            {
                // GetPoint returns UCS coordinates, so the world point is built as origin + X·xdir
                // + Y·ydir; for example a UCS origin of (100,0,0) with a picked point of (5,2)
                // gives (100,0,0) + 5·xdir + 2·ydir.
                Autodesk.AutoCAD.Geometry.Point3d nodeCenter = acCurDb.Ucsorg + centerResult.Value.X * acCurDb.Ucsxdir + centerResult.Value.Y * acCurDb.Ucsydir;
                NLeaderJig lj = new NLeaderJig(nodeCenter);
                // The leader is drawn in a plane through the node centre that is parallel to the
                // UCS.
                lj.Mleader.SetPlane(new Plane(nodeCenter, acCurDb.Ucsxdir, acCurDb.Ucsydir));
                // The jig starts from the values stored in the static NodalLeader fields, so they
                // carry over from one leader and command run to the next.
                lj.NodeName = NodalLeader.NodalLeaderNodeName;
                lj.SheetNumber = NodalLeader.NodalLeaderSheetNumber;
                lj.NodeAddress = NodalLeader.NodalLeaderNodeAddress;
                // The drawing scale is applied only to an annotative leader; otherwise the jig
                // keeps its own _scale.
                if (lj.Mleader.Annotative != AnnotativeStates.False)
                {
                    lj._scale = GetOverallScale(acCurDb);
                }
                // The first drag runs with Step 0; once it returns OK, the second drag runs with
                // Step 1.
                lj.Step = 0;
                PromptResult promptResult = acDocEd.Drag(lj);
                
                // When the user cancels, only the node name is written back to NodalLeader before
                // leaving.
                if (promptResult.Status != PromptStatus.OK)
                {
                    //Запоминаем введенное имя и выходим 
                    NodalLeader.NodalLeaderNodeName = lj.NodeName;

                    return;
                }
                else
                {
                    lj.Step = 1;
                    promptResult = acDocEd.Drag(lj);
                }
                // As long as a drag returns a keyword, the matching value is asked for and the
                // drag is repeated. Keywords are compared exactly, so a keyword not listed here
                // simply repeats the drag.
                for (; promptResult.Status == PromptStatus.Keyword; promptResult = acDocEd.Drag(lj))
                {
                    switch (promptResult.StringResult)
                    {
                        case "Nodename":
                            // Перезапрашиваем имя
                            PromptStringResult nameStrResult = acDocEd.GetString(Resources.EnterNodeName);

                            // Cancelling any of the three string prompts ends the whole command,
                            // not just the edit of that value.
                            if (nameStrResult.Status != PromptStatus.OK)
                            {
                                //Запоминаем введенное имя и выходим 
                                NodalLeader.NodalLeaderNodeName = lj.NodeName;
                                return;
                            }
                            lj.NodeName = nameStrResult.StringResult;
                            break;
                        case "Sheetnumber":
                            // Перезапрашиваем номер листа
                            nameStrResult = acDocEd.GetString(Resources.EnterSheetNumber);

                            if (nameStrResult.Status != PromptStatus.OK)
                            {
                                //Запоминаем введенное имя и выходим 
                                NodalLeader.NodalLeaderNodeName = lj.NodeName;
                                return;
                            }
                            lj.SheetNumber = nameStrResult.StringResult;
                            break;
                        case "nOdeaddress":
                            // Перезапрашиваем адрес узла
                            nameStrResult = acDocEd.GetString(Resources.EnterNodeAddress);

                            if (nameStrResult.Status != PromptStatus.OK)
                            {
                                //Запоминаем введенное имя и выходим 
                                NodalLeader.NodalLeaderNodeName = lj.NodeName;
                                return;
                            }
                            lj.NodeAddress = nameStrResult.StringResult;
                            break;
                    }
                }
                // Check cancelled or failed
                if (promptResult.Status != PromptStatus.OK)
                {
                    //Запоминаем введенное имя и выходим 
                    NodalLeader.NodalLeaderNodeName = lj.NodeName;
                    return;
                }

                // The wrapper stores its properties on the MLeader before the MLeader is added to
                // the database.
                NodalLeader nl = new NodalLeader(lj.Mleader);

                nl.SaveXProp();

                // Save the new object to the database
                using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
                {
                    // Open current space for write
                    BlockTableRecord acBlkTblRec = (BlockTableRecord)acCurDb.CurrentSpaceId.GetObject(OpenMode.ForWrite);

                    // The jig's MLeader itself is appended, so each pass of the loop needs a new
                    // jig.
                    acBlkTblRec.AppendEntity(lj.Mleader);
                    acTrans.AddNewlyCreatedDBObject(lj.Mleader, true);

                    // Commit the changes
                    acTrans.Commit();

                    // Flushing graphics makes the committed leader visible while the next centre
                    // point is being asked for.
                    acCurDb.TransactionManager.QueueForGraphicsFlush();
                }

                // The same options are reused, so Enter or Esc here ends the loop.
                centerResult = acDocEd.GetPoint(ptOpts);
            }
        }

        /// <summary>
        /// Конвертер
        /// </summary>
        public static void ConvertToNodalLeader()
        {

        }
        #endregion

        #region SibStageLeader

        /// <summary>
        /// Opens the stage leader's text in the in-place MText editor. While editing, the text is
        /// moved to the frame's base line and the leader's own content is hidden; both are put back
        /// afterwards. The edited lines are then copied into _defaultStageLeaderTexts.
        /// </summary>
        static void StageLeaderEditTextInteractive(ObjectId idSL)
        {
            using (Transaction tr = idSL.Database.TransactionManager.StartTransaction())
            {
                // The leader is opened for write because its content type and MText are changed
                // and reassigned below.
                var sl = (MLeader)tr.GetObject(idSL, OpenMode.ForWrite);
                using (var mtext = sl.MText)
                {
                    //читаем информацию о блоке текста MLeader
                    Point3d location = mtext.Location;
                    // GenerateTextBlock fills in the frame corners; the editor position is only
                    // adjusted when exactly four corners come back.
                    Point3dCollection textFrameCorners = new Point3dCollection();
                    new StageLeader(sl).GenerateTextBlock(null, null, textFrameCorners);
                    
                    if (textFrameCorners.Count == 4)
                    {
                        // По аналогии с SA
                        // Точка конца линии первоначально не корректируется
                        Autodesk.AutoCAD.Geometry.Point3d end = textFrameCorners[3];
                        // The edit point starts at corner 3 and moves along the edge toward corner
                        // 2, centring the text on that edge. With an edge of 30 and a text width
                        // of 20, it moves 5 along the edge.
                        Autodesk.AutoCAD.Geometry.Vector3d vectorBase = textFrameCorners[2] - textFrameCorners[3];
                        double vectorBaseLength = vectorBase.Length;
                        // A near-zero edge has no usable direction, so the edit point then stays
                        // at corner 3.
                        if (vectorBaseLength > Tolerance.Global.EqualPoint)
                        {
                            double mLeaderDist = mtext.ActualWidth;
                            end += vectorBase.GetNormal() * (vectorBaseLength - mLeaderDist) / 2.0;
                        }

                        mtext.Location = end;
                    }
                    try
                    {
                        // The content is set to none and the drawing is regenerated so the
                        // leader's text is not drawn under the editor. The editor then works
                        // directly on the native MText object.
                        sl.ContentType = ContentType.NoneContent;
                        tr.TransactionManager.QueueForGraphicsFlush();
                        Document doc = AcAp.DocumentManager.MdiActiveDocument;
                        doc.Editor.Regen();
                        acedEditMTextInteractive(mtext.UnmanagedObject, true, true);
                    }
                    finally
                    {
                        // In the finally block the content type and original location are restored
                        // and the MText is assigned back to the leader, even if the editor throws.
                        sl.ContentType = ContentType.MTextContent;

                        mtext.Location = location;
                        sl.MText = mtext;
                    }
                }

                // The shared list is either created or emptied and then refilled from the edited
                // leader, so the next stage leader starts with these lines.
                if (_defaultStageLeaderTexts == null)
                    _defaultStageLeaderTexts = new List<string>();
                else
                    _defaultStageLeaderTexts.Clear();

                var ssl = new StageLeader(sl);
                foreach (string str in ssl.TextLines)
                {
                    _defaultStageLeaderTexts.Add(str);
                }

                tr.Commit();
            }
        }

        [CommandMethod("TELRAREX", "sibStageLeader", "sibStageLeader_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Stage Construction Leader")]
        public static void CreateStageLeader()
        {
            #region Getting current AutoCAD editor and database
            // Получение текущего редактора Autocad и db
            Document acDoc = AcAp.DocumentManager.MdiActiveDocument;
            Editor acDocEd = acDoc.Editor;
            Database acCurDb = acDoc.Database;
            #endregion

            DWGTemplateManager.Instance.UseTemplateStyles(acCurDb, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(acDoc.Database, StyleManager.GetDefaultStyle(typeof(StageLeader)));

            // получаем указатель на объект
            MLeader ml = new MLeader();
            {
                // Database defaults are applied first, and then annotative scaling is forced on.
                ml.SetDatabaseDefaults(acCurDb);
                ml.Annotative = AnnotativeStates.True;

                using (MText mtext = new MText())
                {
                    mtext.SetDatabaseDefaults(acCurDb);
                    ml.MText = mtext;
                }
                // The text height is set after the MText is assigned, and the dogleg and landing
                // are turned off.
                ml.TextHeight = 2.5;
                ml.EnableDogleg = false;
                ml.EnableLanding = false;
                ml.SetPlane(new Plane(acCurDb.Ucsorg, acCurDb.Ucsxdir, acCurDb.Ucsydir));

                // The order matters: SetToDefault runs first, then the default style is assigned,
                // and LoadDefaultsFromStyle reads that style.
                StageLeader sl = new StageLeader(ml);
                sl.SetToDefault();
                sl.Style = StyleManager.GetDefaultStyle(sl.GetType()); // Стиль выноски
                //Заполнение данных о построенной выноске
                sl.LoadDefaultsFromStyle();

                // Генерируем список тестов заполнения и их заполняем
                if (_defaultStageLeaderTexts == null)
                    _defaultStageLeaderTexts = new List<string>(new string[] { "1" });

                sl.TextLines.Clear();
                _defaultStageLeaderTexts.ForEach(s => sl.TextLines.Add(s));

                // An empty list, for example after all the text was deleted in the editor, still
                // gives one empty line.
                if (sl.TextLines.Count == 0)
                    sl.TextLines.Add("");//Проверка на пустоту

                // The drawing scale is applied only when the leader is annotative.
                if (ml.Annotative != AnnotativeStates.False)
                {
                    sl.OverallScale = GetOverallScale(acCurDb);
                }

                sl.SaveXProp();
            }

            // The jig has two phases: connection points are collected until PointsReady is set,
            // and then the text block location is asked for relative to the last point.
            StageLeaderJig lj = new StageLeaderJig(ml);
            PromptResult res;
            do
            {
                if (!lj.PointsReady)
                {
                    lj.PromptOptions = new JigPromptPointOptions(Resources.PickConnectionPoint);
                    // Enter is accepted in both phases; the switch below decides what an empty
                    // answer means.
                    lj.PromptOptions.UserInputControls = UserInputControls.NullResponseAccepted;
                }
                else
                {
                    lj.PromptOptions = new JigPromptPointOptions(Resources.SpecifyTextBlockLocationUndo, "Undo");
                    lj.PromptOptions.UserInputControls = UserInputControls.NullResponseAccepted;
                    lj.PromptOptions.UseBasePoint = true;
                    lj.PromptOptions.BasePoint = lj.LastPoint;
                }
                res = acDocEd.Drag(lj); // with AutoCAD 2010 SP1

                // In the location phase, OK or Enter appends the leader, commits it and then opens
                // the text editor on the committed object.
                if (lj.PointsReady && (res.Status == PromptStatus.OK || res.Status == PromptStatus.None))
                {
                    ObjectId id = ObjectId.Null;
                    using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
                    {
                        // Open current space for write
                        BlockTableRecord currentSpace = (BlockTableRecord)tr.GetObject(acCurDb.CurrentSpaceId, OpenMode.ForWrite);
                        id = currentSpace.AppendEntity(ml);
                        tr.AddNewlyCreatedDBObject(ml, true);
                        tr.Commit();
                    }

                    StageLeaderEditTextInteractive(id);
                    break;
                }
                else
                {
                    // The statuses handled here move the jig between phases or handle keywords;
                    // the loop ends on Cancel, after placement, or when Convert is chosen.
                    switch (res.Status)
                    {
                        case PromptStatus.Keyword:
                            switch (res.StringResult)
                            {
                                case "ArrowType":
                                    break;
                                case "Undo":
                                    // Undo is offered only in the location phase, where it calls
                                    // UndoLeader on the jig.
                                    lj.UndoLeader();
                                    break;
                                case "Convert":
                                    // Конверт
                                    ConvertStageLeader();
                                    // Convert hands over to ConvertStageLeader and ends the
                                    // command without adding the leader.
                                    return;
                            }
                            break;
                        case PromptStatus.OK:
                            // The first OK in the point phase commits that leader line and
                            // switches to the location phase.
                            if (!lj.PointsReady)
                            {
                                lj.CommitLastLeader();
                                lj.PointsReady = true;
                            }
                            break;
                        case PromptStatus.None:
                            // Enter moves to the location phase only when at least one point
                            // exists; with no points it prompts again.
                            if ((!lj.PointsReady) && (lj.GetPointsCount() > 0))
                                lj.PointsReady = true;
                            break;
                    }
                }


            } while (res.Status != PromptStatus.Cancel);
        }

        /// <summary>
        /// Конвертер
        /// </summary>
        public static void ConvertStageLeader()
        {

        }
        #endregion
    }

}
