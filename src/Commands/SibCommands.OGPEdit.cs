/*
 * Implements an AutoCAD command that edits one preselected grid block reference, one axis at a
 * time, through a chain of command-line prompts. EditSelection first reads the axis offsets and
 * marker counts in a read-only transaction. It then asks for an orientation and an axis index, and
 * offers a keyword menu whose length depends on that axis's marker count. Each menu choice opens
 * its own write transaction, changes axis properties through OrthogonalGridPlan.Data, maps the
 * data onto the block, saves it and commits. Every user-facing stop is an
 * EditCommandBreakException that the method swallows, and the finally block restores the original
 * pickfirst selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telrarex.Entities;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
namespace Telrarex.Commands
{
    public partial class SibCommands
    {
        /// <summary>
        /// The command is registered in the TELRAREX group. UsePickSet lets it read what the user
        /// selected before starting it, and that is the only way it gets its target, because it
        /// never prompts for a selection of its own.
        /// </summary>
        [CommandMethod("TELRAREX", "sibOGPEdit", "sibOGPEdit_id", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void EditSelection()
        {
            // Both the Editor and the Document come from the active document. The editor drives
            // every prompt below, and the document's transaction manager opens each read and write
            // transaction.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            // SelectImplied returns the pickfirst set, and its status is OK only when something
            // was already selected when the command started.
            PromptSelectionResult selRes = ed.SelectImplied();

            // This return sits before the try, so the finally block that restores the selection
            // does not run. With nothing preselected, the command simply ends with no message.
            if (selRes.Status != PromptStatus.OK)
            {
                return;
            }
            try
            {
                // Only the first selected entity is edited. Its id is taken before the count
                // check, and it is the only link to the block that the later write transactions
                // use.
                Autodesk.AutoCAD.DatabaseServices.ObjectId objId = selRes.Value[0].ObjectId;
                // When two or more entities are preselected, the user gets a message and the
                // command ends without touching the drawing.
                if (selRes.Value.Count > 1) 
                {
                    ed.WriteMessage(Telrarex.Properties.Resources.OGPSelectOneEntity);
                    // This exception is used for every deliberate stop. The empty catch at the end
                    // of the method absorbs it, so it ends the command quietly instead of
                    // reporting an error.
                    throw new EditCommandBreakException();
                }

                // These are the axis counts for each orientation, filled in step 0. Steps 1 and 2
                // use them to refuse an empty orientation and to set the upper bound of the index
                // prompt.
                int vertNum = 0;
                int horNum = 0;
                
                #region 0 step read data from ogp

                // An OpenCloseTransaction is used because step 0 only reads. All changes are made
                // later in separate regular transactions, one per menu option.
                OpenCloseTransaction trans = doc.TransactionManager.StartOpenCloseTransaction();
                // These lists hold axis offsets in index order. They are normalized below so that
                // axis 0 reads as zero.
                List<double> oldHorMarkPos = new List<double>();
                List<double> oldVertMarkPos = new List<double>();

                // These lists hold the marker count of each axis in index order. Step 3 passes
                // them to GetMarkersCount to choose the menu, and option 02 passes them to
                // SetMarkersCount after changing a count.
                List<int> oldHorMarkCount = new List<int>();
                List<int> oldVertMarkCount = new List<int>();
                using (trans)
                {
                    // The as-cast yields null for any entity that is not a block reference. In
                    // that case no xdata is read, and the null buffer below treats the entity as
                    // not editable.
                    BlockReference ogp = trans.GetObject(objId, OpenMode.ForRead) as BlockReference;
                    ResultBuffer buffer = ogp == null ? null : ogp.GetXDataForApplication(TelrarexApp.AppName);

                    // This test catches two cases: an entity that is not a block, and a block that
                    // carries no extended data registered under TelrarexApp.AppName. Only blocks
                    // with that xdata go on.
                    if (buffer == null)
                    {
                        ed.WriteMessage(Telrarex.Properties.Resources.OGPSelect);
                        throw new EditCommandBreakException();
                    }

                    Plane plane = ogp.GetPlane();
                    CoordinateSystem3d coord = plane.GetCoordinateSystem();
                    Vector3d ogpNormal = plane.Normal;
                    double ogpRotation = ogp.Rotation;

                    // OrthogonalGridPlan wraps the block reference and exposes its axis data
                    // through Data. Every later step reads and writes axes through that object, by
                    // orientation and index.
                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                    vertNum = ogpCell.Data.GetAxisCount(OrthogonalGridPlan.AxisOrientation.Vertical);
                    horNum = ogpCell.Data.GetAxisCount(OrthogonalGridPlan.AxisOrientation.Horizontal);

                    Point3d insertPoint = ogpCell.InsertionPoint;
                    ISeparateAxisStyle axisStyle = ogpCell.GetSAStyle();
                    double overallScale;
                    if (axisStyle != null)
                    {
                        double axisMarkerRadius = axisStyle.MarkerRadius;
                        overallScale = ogpCell.OverallScale;
                    }
                    else
                    {
                        overallScale = ogpCell.OverallScale;
                    }
                    // Horizontal axes are read in index order, so position i in both lists matches
                    // axis index i as used by the index prompt and by GetAxis/SetAxis.
                    for (int i = 0; i < ogpCell.Data.GetAxisCount(OrthogonalGridPlan.AxisOrientation.Horizontal); i++)
                    {
                        //расстояние от каждой оси до начала системы координат ее собственной допускового поля
                        OrthogonalGridPlan.AxisProps ap = ogpCell.Data.GetAxis(OrthogonalGridPlan.AxisOrientation.Horizontal, i);
                        oldHorMarkPos.Add(ap.Offset);
                        // NumOfMarkers is cast to int to fit the count list. Option 02 writes a
                        // new count back to the axis as UInt16.
                        oldHorMarkCount.Add((int)ap.NumOfMarkers);
                    }

                    // The offset of axis 0 is the base for the normalization that follows. Reading
                    // index 0 requires at least one horizontal axis.
                    double horMin = oldHorMarkPos[0];
                    for (int i = 0; i < oldHorMarkPos.Count; i++)
                    {
                        // Subtracting the base turns absolute offsets into distances from axis 0.
                        // For example, offsets 100, 700 and 1300 become 0, 600 and 1200.
                        oldHorMarkPos[i] = oldHorMarkPos[i] - horMin;
                    }

                    // Vertical axes are collected in the same index order as the horizontal ones,
                    // with their offsets and marker counts in parallel lists.
                    for (int i = 0; i < ogpCell.Data.GetAxisCount(OrthogonalGridPlan.AxisOrientation.Vertical); i++)
                    {
                        OrthogonalGridPlan.AxisProps ap = ogpCell.Data.GetAxis(OrthogonalGridPlan.AxisOrientation.Vertical, i);
                        oldVertMarkPos.Add(ap.Offset);
                        oldVertMarkCount.Add((int)ap.NumOfMarkers);
                    }

                    // The same normalization is applied to vertical axes and likewise needs at
                    // least one of them. For example, offsets 50 and 350 become 0 and 300.
                    double vertMin = oldVertMarkPos[0];
                    for (int i = 0; i < oldVertMarkPos.Count; i++)
                    {
                        oldVertMarkPos[i] = oldVertMarkPos[i] - vertMin;
                    }
                    // Committing ends step 0. Only objId, the axis counts and the lists are
                    // carried forward, and each write transaction reopens the block from objId.
                    trans.Commit();
                }
                #endregion
                #region 1 step get hor or ver axis
                // The user chooses between the two keywords. Escape or any other status that is
                // not OK ends the command below.
                PromptKeywordOptions pKwOpts = new PromptKeywordOptions(Telrarex.Properties.Resources.OGPEnterOption, "Horizontalaxisedit Verticalaxisedit");
                PromptResult pRes = ed.GetKeywords(pKwOpts);;

                if (pRes.Status != PromptStatus.OK)
                {
                    throw new EditCommandBreakException();
                }

                OrthogonalGridPlan.AxisOrientation orien, opOrien;
                // Only the first letter is tested, so any result that does not begin with H is
                // handled as vertical.
                if (pRes.StringResult.StartsWith("H"))
                {
                    orien = OrthogonalGridPlan.AxisOrientation.Horizontal;
                    // opOrien holds the perpendicular orientation. Option 01 uses it to shift the
                    // start elevation of those axes when a spacing changes.
                    opOrien = OrthogonalGridPlan.AxisOrientation.Vertical;
                    // An orientation with no axes has nothing to edit. Stopping here also prevents
                    // the index prompt below from getting an upper limit of -1.
                    if (horNum <= 0)
                    {
                        throw new EditCommandBreakException();
                    }
                }
                else
                {
                    orien = OrthogonalGridPlan.AxisOrientation.Vertical;
                    opOrien = OrthogonalGridPlan.AxisOrientation.Horizontal;
                    if (vertNum <= 0)
                    {
                        throw new EditCommandBreakException();
                    }
                }
                #endregion
                #region 2 step request number of axis
                int axisIndex = 0;
                PromptIntegerOptions pIntOpts = new PromptIntegerOptions(Telrarex.Properties.Resources.OGPAxisNumber);
                pIntOpts.LowerLimit = 0;
                // The index range runs from 0 to the count minus one for the chosen orientation.
                // With four horizontal axes, for example, the user may enter 0 to 3.
                pIntOpts.UpperLimit = (orien == OrthogonalGridPlan.AxisOrientation.Horizontal ? horNum : vertNum) - 1;
                PromptIntegerResult pIntRes = ed.GetInteger(pIntOpts);
                // Cancelling the index prompt ends the command before any menu is shown.
                if (pIntRes.Status != PromptStatus.OK)
                {
                    throw new EditCommandBreakException();
                }
                else
                {
                    // axisIndex picks the axis for every option below. Options answered with the
                    // cascading choice also change every axis with a higher index in the same
                    // orientation.
                    axisIndex = pIntRes.Value;
                }
                #endregion
                #region 3 step edit chosen option
                string keyword = string.Empty;
                string currentAxisValue = SeparateAxisJig.AxisNextValue;
                    SeparateAxisJig.AxisNextValue = currentAxisValue;
                    // The menu length follows the chosen axis's marker count from step 0: three
                    // markers give eleven options, two give eight, and any other count gives five.
                    // Options 01 and 02 edit spacing and marker count. Options 03–05, 06–08 and
                    // 09–11 edit the prefix, name and suffix of the first, second and third
                    // marker.
                    if (GetMarkersCount(orien, axisIndex, oldHorMarkCount, oldVertMarkCount) == 3)
                    {
                        pKwOpts = new PromptKeywordOptions(Telrarex.Properties.Resources.OGPChooseAxis, "01 02 03 04 05 06 07 08 09 10 11");
                    }
                    else if (GetMarkersCount(orien, axisIndex, oldHorMarkCount, oldVertMarkCount) == 2)
                    {
                        // The two-marker menu stops at 08, so the third-marker options are not
                        // offered.
                        pKwOpts = new PromptKeywordOptions(Telrarex.Properties.Resources.OGPChooseAxis2, "01 02 03 04 05 06 07 08");
                    }
                    else
                    {
                        // The five-option menu covers spacing, marker count and the first marker's
                        // prefix, name and suffix.
                        pKwOpts = new PromptKeywordOptions(Telrarex.Properties.Resources.OGPChooseAxis1, "01 02 03 04 05");
                    }
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        pKwOpts.Keywords.Default = keyword;
                    }
                    // One menu choice is handled per run of the command. After its branch, control
                    // reaches the regeneration at the end and the command finishes.
                    PromptResult pRes2 = ed.GetKeywords(pKwOpts);
                    if (pRes2.Status != PromptStatus.OK)
                    {
                        // When the menu is cancelled, the drawing is regenerated before the
                        // command ends.
                        ed.Regen();
                        throw new EditCommandBreakException();
                    }
                    keyword = pRes2.StringResult;
                    // Option 01 sets the distance between the chosen axis and the axis just before
                    // it in the same orientation.
                    if (pRes2.StringResult == "01")
                    {
                        PromptDoubleOptions pDblOpts = new PromptDoubleOptions(Telrarex.Properties.Resources.OGPEnterDistance);
                        // The prompt refuses zero, negative and empty input, so the distance
                        // applied below is always a positive number.
                        pDblOpts.AllowNegative = false;
                        pDblOpts.AllowZero = false;
                        pDblOpts.AllowNone = false;
                        PromptDoubleResult pDblRes = ed.GetDouble(pDblOpts);
                        if (pDblRes.Status != PromptStatus.OK)
                        {
                            throw new EditCommandBreakException();
                        }
                        // A regular transaction is opened for writing. If the using block is left
                        // without Commit, for example by an exception, the transaction is aborted
                        // and every change made in it is rolled back.
                        Transaction trans2 = doc.TransactionManager.StartTransaction();
                        using (trans2)
                        {
                            // The hard cast relies on step 0, which already confirmed that objId
                            // is a block reference with the application's xdata.
                            BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                            OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                            // Axis 0 has no predecessor, so for index 0 no offset changes. The
                            // block is still remapped and saved below.
                            if (ogpCell.Data.GetAxisCount(orien) > 0 && axisIndex > 0)
                            {
                                OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex - 1);
                                OrthogonalGridPlan.AxisProps curAxis2 = ogpCell.Data.GetAxis(orien, axisIndex);
                                // offsetDelta is how much the gap grows or shrinks. For example,
                                // with the previous axis at 600, the chosen axis at 1200 and a new
                                // distance of 900, the delta is 900 - 600 = 300.
                                double offsetDelta = pDblRes.Value - (curAxis2.Offset - curAxis.Offset);
                                    // The new offset is measured from the previous axis, not from
                                    // the chosen axis's old position. In the example, the chosen
                                    // axis moves from 1200 to 1500.
                                    curAxis2.Offset = curAxis.Offset + pDblRes.Value;
                                    ogpCell.Data.SetAxis(orien, curAxis2, axisIndex);

                                //move remains of hor axis to the right and ver axes to up
                                for (int i = axisIndex + 1; i < ogpCell.Data.GetAxisCount(orien); i++)
                                {
                                    // Each later axis moves by the same delta, so the spacings
                                    // after the chosen axis stay the same. In the example, an axis
                                    // at 1800 moves to 2100.
                                    OrthogonalGridPlan.AxisProps remainders = ogpCell.Data.GetAxis(orien, i);
                                    remainders.Offset = remainders.Offset + offsetDelta;
                                    ogpCell.Data.SetAxis(orien, remainders, i);
                                }

                                for (int i = 0; i < ogpCell.Data.GetAxisCount(opOrien); i++)
                                {
                                    // Every perpendicular axis has its StartElevation shifted by
                                    // the same delta. In the example, each one moves by 300.
                                    OrthogonalGridPlan.AxisProps remainders = ogpCell.Data.GetAxis(opOrien, i);
                                    remainders.StartElevation = remainders.StartElevation + offsetDelta;
                                    ogpCell.Data.SetAxis(opOrien, remainders, i);
                                }
                            }

                            //recalculate positions of all axis
                            oldHorMarkPos = new List<double>();
                            // The offset lists are rebuilt from the updated data and normalized to
                            // axis 0, in the same way as in step 0.
                            oldVertMarkPos = new List<double>();
                            for (int i = 0; i < ogpCell.Data.GetAxisCount(OrthogonalGridPlan.AxisOrientation.Horizontal); i++)
                            {
                                //расстояние от каждой оси до начала системы координат ее собственной допускового поля
                                OrthogonalGridPlan.AxisProps ap = ogpCell.Data.GetAxis(OrthogonalGridPlan.AxisOrientation.Horizontal, i);
                                oldHorMarkPos.Add(ap.Offset);
                            }

                            // Reading index 0 here again requires at least one axis in each
                            // orientation.
                            double horMin = oldHorMarkPos[0];
                            for (int i = 0; i < oldHorMarkPos.Count; i++)
                            {
                                oldHorMarkPos[i] = oldHorMarkPos[i] - horMin;
                            }

                            for (int i = 0; i < ogpCell.Data.GetAxisCount(OrthogonalGridPlan.AxisOrientation.Vertical); i++)
                            {
                                OrthogonalGridPlan.AxisProps ap = ogpCell.Data.GetAxis(OrthogonalGridPlan.AxisOrientation.Vertical, i);
                                oldVertMarkPos.Add(ap.Offset);
                            }

                            double vertMin = oldVertMarkPos[0];
                            for (int i = 0; i < oldVertMarkPos.Count; i++)
                            {
                                oldVertMarkPos[i] = oldVertMarkPos[i] - vertMin;
                            }

                            // Dimension text points are recalculated from the changed offsets
                            // before the data is mapped onto the block. The call uses the plan's
                            // style viewed as IOrthogonalGridPlanStyle and the plan's overall
                            // scale.
                            ogpCell.Data.RecalculateDimTextPoints(ogpCell.Style as IOrthogonalGridPlanStyle, ogpCell.OverallScale);
                            // MapToBlock applies the axis data to the block reference, and
                            // SaveXProp follows it. Both happen before Commit, so they are
                            // committed or rolled back together with the offset changes.
                            ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                            ogpCell.SaveXProp();
                            trans2.Commit();
                        }
                    }
                    // Option 02 changes how many markers the chosen axis shows.
                    if (pRes2.StringResult == "02")
                    {
                        PromptIntegerOptions pIntOpts2 = new PromptIntegerOptions(Telrarex.Properties.Resources.OGPInputNumberOfMarkers);
                        // The prompt accepts only values from 1 to 3. Cancelling it ends the
                        // command with nothing written.
                        pIntOpts2.LowerLimit = 1;
                        pIntOpts2.UpperLimit = 3;
                        PromptIntegerResult pIntRes2 = ed.GetInteger(pIntOpts2);
                        if (pIntRes2.Status != PromptStatus.OK)
                        {
                            throw new EditCommandBreakException();
                        }
                        Transaction trans2 = doc.TransactionManager.StartTransaction();
                        using (trans2)
                        {
                            // The block is reopened for writing because the step 0 transaction has
                            // already been committed and closed.
                            BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                            OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                            // curAxis is read once, its name and count fields are updated, and
                            // then it is written back with SetAxis at the same index.
                            OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                            bool moveNames = false;
                            //check if the number of markers increased more then existed, confirm rewriting
                            if (curAxis.NumOfMarkers < pIntRes2.Value)
                            {
                                //ask if user want to rewrite number of markers
                                PromptResult chRes = AskYesNo(ed);
                                // The yes/no question is asked only when the count increases.
                                // Cancelling it ends the command, and the transaction, never
                                // committed, leaves the block unchanged.
                                if (chRes.Status != PromptStatus.OK)
                                {
                                    throw new EditCommandBreakException();
                                }
                                else
                                {
                                    // Answering Yes also rewrites the names of all following axes.
                                    // Any other answer, and any decrease or unchanged count,
                                    // affects only the chosen axis.
                                    if (chRes.StringResult == "Yes")
                                    {
                                        moveNames = true;
                                    }
                                }
                            }

                            //rewrite start number axis number of components
                            if (curAxis.NumOfMarkers == 1 && pIntRes2.Value == 2)
                            {
                                // Going from one marker to two, the existing Name1 is handed to
                                // SeparateAxisJig.AxisNextValue, and Name1 and Name2 are then
                                // filled by reading that property.
                                SeparateAxisJig.AxisNextValue = curAxis.Name1;
                                curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                            }
                            if (curAxis.NumOfMarkers == 1 && pIntRes2.Value == 3)
                            {
                                // Going from one marker to three works the same way, starting from
                                // Name1, but fills all three name fields.
                                SeparateAxisJig.AxisNextValue = curAxis.Name1;

                                curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                curAxis.Name3 = SeparateAxisJig.AxisNextValue;
                            }
                            if (curAxis.NumOfMarkers == 2 && pIntRes2.Value == 3)
                            {
                                // Going from two markers to three starts from Name2 and refills
                                // Name2 and Name3, leaving Name1 as it was. A decrease skips all
                                // three cases and only lowers the count.
                                SeparateAxisJig.AxisNextValue = curAxis.Name2;

                                curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                curAxis.Name3 = SeparateAxisJig.AxisNextValue;
                            }
                            // The new count is stored as UInt16. It is always between 1 and 3
                            // because of the prompt limits.
                            curAxis.NumOfMarkers = (UInt16)pIntRes2.Value;
                            ogpCell.Data.SetAxis(orien, curAxis, axisIndex);

                            //rewrite all next axes names
                            if (moveNames)
                            {
                                // Each following axis gets its name fields filled from
                                // AxisNextValue according to its own marker count. An axis whose
                                // count is outside 1 to 3 is written back unchanged.
                                for (int i = axisIndex + 1; i < ogpCell.Data.GetAxisCount(orien); i++)
                                {
                                    curAxis = ogpCell.Data.GetAxis(orien, i);
                                    switch (curAxis.NumOfMarkers)
                                    {
                                        case 1:
                                            curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                            break;
                                        case 2:
                                            curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                            curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                            break;
                                        case 3:
                                            curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                            curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                            curAxis.Name3 = SeparateAxisJig.AxisNextValue;
                                            break;
                                    }

                                    // Every following axis is written back with SetAxis, whichever
                                    // case of the switch it took.
                                    ogpCell.Data.SetAxis(orien, curAxis, i);
                                }
                            }

                            //рисовать можно только 1 (минимально) 2 и трийку максимально

                            SetMarkersCount(orien, axisIndex, oldHorMarkCount, oldVertMarkCount, pIntRes2.Value);
                            // Unlike option 01, no dimension text points are recalculated here.
                            // The block is only remapped, saved and committed.
                            ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                            ogpCell.SaveXProp();
                            trans2.Commit();
                        }
                    }
                    // Option 03 sets the prefix of the first marker.
                    if (pRes2.StringResult == "03")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPEnterPrefix);
                        // If the string prompt or the yes/no question is cancelled, nothing is
                        // written and control falls through to the regeneration at the end.
                        if (pStrRes.Status == PromptStatus.OK)
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            { 
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    // Answering No limits the change to Prefix1 of the chosen
                                    // axis. Any other OK answer writes all three prefixes of the
                                    // chosen axis and of every axis after it.
                                    if(chRes.StringResult == "No")
                                    {
                                        OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Prefix1 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        // The loop starts at the chosen axis itself. For example,
                                        // with five axes and index 2, axes 2, 3 and 4 get the
                                        // prefix.
                                        for (int i = axisIndex; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, i);
                                            curAxis.Prefix1 = pStrRes.StringResult;
                                            curAxis.Prefix2 = pStrRes.StringResult;
                                            curAxis.Prefix3 = pStrRes.StringResult;
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    // Mapping and saving come before Commit, the same as in every
                                    // other option.
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }
                    // Option 04 renames the first marker.
                    if (pRes2.StringResult == "04")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPInputAxisName);
                        // A name that SeparateAxisJig.IsStringAcceptable rejects ends this option
                        // quietly, the same as a cancelled prompt.
                        if (pStrRes.Status == PromptStatus.OK && SeparateAxisJig.IsStringAcceptable(pStrRes.StringResult))
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            {
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    if (chRes.StringResult == "No")
                                    {
                                        OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Name1 = pStrRes.StringResult;
                                        // In the single-axis case, the new name is also stored in
                                        // AxisNextValue after being written to Name1.
                                        SeparateAxisJig.AxisNextValue = curAxis.Name1;
                                        string advancedValue = SeparateAxisJig.AxisNextValue;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        // For the cascade, AxisNextValue is seeded with the input.
                                        // Each name field of the chosen and following axes is then
                                        // filled by reading it, according to each axis's marker
                                        // count.
                                        SeparateAxisJig.AxisNextValue = pStrRes.StringResult;
                                        for (int i = axisIndex; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, i);
                                            switch (curAxis.NumOfMarkers)
                                            {
                                                case 1:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                                case 2:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                                case 3:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name3 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                            }
                                            // Each axis is written back inside the loop, before
                                            // the next index is read.
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }
                    // Option 05 follows the same pattern as option 03, but for the first marker's
                    // suffix.
                    if (pRes2.StringResult == "05")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPEnterSuffix);
                        if (pStrRes.Status == PromptStatus.OK)
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            {
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    if (chRes.StringResult == "No")
                                    {
                                        OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Suffix1 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        for (int i = axisIndex; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, i);
                                            curAxis.Suffix1 = pStrRes.StringResult;
                                            curAxis.Suffix2 = pStrRes.StringResult;
                                            curAxis.Suffix3 = pStrRes.StringResult;
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }
                    // Option 06 sets the prefix of the second marker.
                    if (pRes2.StringResult == "06")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPEnterPrefix);
                        if (pStrRes.Status == PromptStatus.OK)
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            {
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                    // The marker count is re-read from the block. An axis with
                                    // fewer than two markers has no second marker, so the user is
                                    // told, and the uncommitted transaction leaves the block
                                    // unchanged.
                                    if (curAxis.NumOfMarkers <= 1)
                                    {
                                        ed.WriteMessage(Telrarex.Properties.Resources.OGPNoMarker);
                                        throw new EditCommandBreakException();
                                    }
                                    // Answering No changes only Prefix2 of the chosen axis.
                                    if (chRes.StringResult == "No")
                                    {
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Prefix2 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        // In the cascade, only the second and third prefixes of
                                        // the chosen axis change, so its Prefix1 is kept. Every
                                        // later axis gets all three prefixes.
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Prefix2 = pStrRes.StringResult;
                                        curAxis.Prefix3 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);

                                        for (int i = axisIndex + 1; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            curAxis = ogpCell.Data.GetAxis(orien, i);
                                            curAxis.Prefix1 = pStrRes.StringResult;
                                            curAxis.Prefix2 = pStrRes.StringResult;
                                            curAxis.Prefix3 = pStrRes.StringResult;
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }
                    // Option 07 renames the second marker, using the same name validation as
                    // option 04.
                    if (pRes2.StringResult == "07")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPInputAxisName);
                        if (pStrRes.Status == PromptStatus.OK && SeparateAxisJig.IsStringAcceptable(pStrRes.StringResult))
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            {
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    // As in option 06, an axis with fewer than two markers is
                                    // reported and left unchanged.
                                    OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                    if (curAxis.NumOfMarkers <= 1)
                                    {
                                        ed.WriteMessage(Telrarex.Properties.Resources.OGPNoMarker);
                                        throw new EditCommandBreakException();
                                    }
                                    if (chRes.StringResult == "No")
                                    {
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Name2 = pStrRes.StringResult;
                                        // In the single-axis case, the new Name2 is also stored in
                                        // AxisNextValue.
                                        SeparateAxisJig.AxisNextValue = curAxis.Name2;
                                        string advancedValue = SeparateAxisJig.AxisNextValue;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        // AxisNextValue is seeded with the input before the chosen
                                        // and following axes read from it.
                                        SeparateAxisJig.AxisNextValue = pStrRes.StringResult;
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        // On the chosen axis, only Name2 is refilled, plus Name3
                                        // when the axis has three markers, so Name1 stays as it
                                        // was. Later axes are filled in full.
                                        switch (curAxis.NumOfMarkers)
                                        {
                                            case 2:
                                                curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                                break;
                                            case 3:
                                                curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                                curAxis.Name3 = SeparateAxisJig.AxisNextValue;
                                                break;
                                        }
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);

                                        for (int i = axisIndex + 1; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            // Each following axis is filled according to its own
                                            // marker count, in the same way as the cascade in
                                            // option 04.
                                            curAxis = ogpCell.Data.GetAxis(orien, i);
                                            switch (curAxis.NumOfMarkers)
                                            {
                                                case 1:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                                case 2:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                                case 3:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name3 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                            }
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }
                    // Option 08 sets the second marker's suffix, under the same two-marker
                    // requirement as option 06.
                    if (pRes2.StringResult == "08")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPEnterSuffix);
                        if (pStrRes.Status == PromptStatus.OK)
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            {
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                    if (curAxis.NumOfMarkers <= 1)
                                    {
                                        ed.WriteMessage(Telrarex.Properties.Resources.OGPNoMarker);
                                        throw new EditCommandBreakException();
                                    }
                                    if (chRes.StringResult == "No")
                                    {
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Suffix2 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        // In the cascade, the chosen axis keeps Suffix1 and gets
                                        // new Suffix2 and Suffix3. Every later axis gets all three
                                        // suffixes.
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Suffix2 = pStrRes.StringResult;
                                        curAxis.Suffix3 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);

                                        for (int i = axisIndex + 1; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            curAxis = ogpCell.Data.GetAxis(orien, i);
                                            curAxis.Suffix1 = pStrRes.StringResult;
                                            curAxis.Suffix2 = pStrRes.StringResult;
                                            curAxis.Suffix3 = pStrRes.StringResult;
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }
                    // Option 09 sets the prefix of the third marker.
                    if (pRes2.StringResult == "09")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPEnterPrefix);
                        if (pStrRes.Status == PromptStatus.OK)
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            {
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                    // This option needs three markers. An axis with two or fewer
                                    // is reported, and the uncommitted transaction leaves it
                                    // unchanged.
                                    if (curAxis.NumOfMarkers <= 2)
                                    {
                                        ed.WriteMessage(Telrarex.Properties.Resources.OGPNoMarker);
                                        throw new EditCommandBreakException();
                                    }
                                    if (chRes.StringResult == "No")
                                    {
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Prefix3 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        // In the cascade, only Prefix3 changes on the chosen axis,
                                        // while every later axis gets all three prefixes.
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Prefix3 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);

                                        for (int i = axisIndex + 1; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            curAxis = ogpCell.Data.GetAxis(orien, i);
                                            curAxis.Prefix1 = pStrRes.StringResult;
                                            curAxis.Prefix2 = pStrRes.StringResult;
                                            curAxis.Prefix3 = pStrRes.StringResult;
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }
                    // Option 10 renames the third marker, using the same name validation as
                    // options 04 and 07.
                    if (pRes2.StringResult == "10")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPInputAxisName);
                        if (pStrRes.Status == PromptStatus.OK && SeparateAxisJig.IsStringAcceptable(pStrRes.StringResult))
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            {
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                    if (curAxis.NumOfMarkers <= 2)
                                    {
                                        ed.WriteMessage(Telrarex.Properties.Resources.OGPNoMarker);
                                        throw new EditCommandBreakException();
                                    }
                                    if (chRes.StringResult == "No")
                                    {
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Name3 = pStrRes.StringResult;
                                        // In the single-axis case, the new Name3 is also stored in
                                        // AxisNextValue.
                                        SeparateAxisJig.AxisNextValue = curAxis.Name3;
                                        string advancedValue = SeparateAxisJig.AxisNextValue;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        SeparateAxisJig.AxisNextValue = pStrRes.StringResult;
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        // Only an axis with three markers gets past the check
                                        // above, so this switch always sets Name3.
                                        switch (curAxis.NumOfMarkers)
                                        {
                                            case 3:
                                                curAxis.Name3 = SeparateAxisJig.AxisNextValue;
                                                break;
                                        }
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);

                                        for (int i = axisIndex + 1; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            // Following axes are filled from AxisNextValue
                                            // according to their own marker count.
                                            curAxis = ogpCell.Data.GetAxis(orien, i);
                                            switch (curAxis.NumOfMarkers)
                                            {
                                                case 1:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                                case 2:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                                case 3:
                                                    curAxis.Name1 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name2 = SeparateAxisJig.AxisNextValue;
                                                    curAxis.Name3 = SeparateAxisJig.AxisNextValue;
                                                    break;
                                            }
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }
                    // Option 11 sets the third marker's suffix, under the same three-marker
                    // requirement as options 09 and 10.
                    if (pRes2.StringResult == "11")
                    {
                        PromptResult pStrRes = ed.GetString(Telrarex.Properties.Resources.OGPEnterSuffix);
                        if (pStrRes.Status == PromptStatus.OK)
                        {
                            PromptResult chRes = AskYesNo(ed);
                            if (chRes.Status == PromptStatus.OK)
                            {
                                Transaction trans2 = doc.TransactionManager.StartTransaction();
                                using (trans2)
                                {
                                    BlockReference ogp = (BlockReference)trans2.GetObject(objId, OpenMode.ForWrite);
                                    OrthogonalGridPlan ogpCell = new OrthogonalGridPlan(ogp);
                                    OrthogonalGridPlan.AxisProps curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                    if (curAxis.NumOfMarkers <= 2)
                                    {
                                        ed.WriteMessage(Telrarex.Properties.Resources.OGPNoMarker);
                                        throw new EditCommandBreakException();
                                    }
                                    if (chRes.StringResult == "No")
                                    {
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Suffix3 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);
                                    }
                                    else
                                    {
                                        // In the cascade, the chosen axis gets only a new Suffix3,
                                        // while every later axis gets all three suffixes.
                                        curAxis = ogpCell.Data.GetAxis(orien, axisIndex);
                                        curAxis.Suffix3 = pStrRes.StringResult;
                                        ogpCell.Data.SetAxis(orien, curAxis, axisIndex);

                                        for (int i = axisIndex + 1; i < ogpCell.Data.GetAxisCount(orien); i++)
                                        {
                                            curAxis = ogpCell.Data.GetAxis(orien, i);
                                            curAxis.Suffix1 = pStrRes.StringResult;
                                            curAxis.Suffix2 = pStrRes.StringResult;
                                            curAxis.Suffix3 = pStrRes.StringResult;
                                            ogpCell.Data.SetAxis(orien, curAxis, i);
                                        }

                                    }
                                    ogpCell.Data.MapToBlock(ogp, ogpCell.OverallScale);
                                    ogpCell.SaveXProp();
                                    trans2.Commit();
                                }
                            }
                        }
                    }

                    // This regeneration runs after any menu branch that finishes normally,
                    // including one whose prompts were cancelled without writing anything.
                    ed.Regen();
                #endregion
            }
            catch (EditCommandBreakException)
            {
            }
            finally
            {
                // The finally block runs after success, after a deliberate break, and before any
                // other exception leaves the method. It hands the original pickfirst ids back so
                // the edited grid stays selected.
                var ids = new ObjectIdCollection();
                // The selection set's ids are collected into an ObjectIdCollection and copied into
                // an array, because SetImpliedSelection is called with an ObjectId array.
                foreach (var item in selRes.Value.GetObjectIds())
                {
                    ids.Add(item);
                }
                var objIds = new ObjectId[ids.Count];
                ids.CopyTo(objIds, 0);
                // The whole original selection is restored, including entities beyond the first
                // when the command refused a multi-entity selection.
                ed.SetImpliedSelection(objIds);
            }
        }
    }
}
