/*
 * AutoCAD command handlers that place this plug-in's annotation objects: fragment marks, bounding
 * forms, separate axes and dead joints, plus an options dialog. Most commands take the active
 * document and prepare text styles and a layer from the object's default style. They compute an
 * overall scale with GetOverallScale, then collect points through an editor jig. The wrapper's
 * properties are written onto the underlying AutoCAD entity with SaveXProp, and the entity is
 * appended to the current space inside a transaction. State shared across calls lives in static
 * members: the fragment number counter, the cached options form and BoundingForm.BoundingFormType.
 */
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Telrarex.Entities;
using Telrarex.Helpers;
using Telrarex.Properties;
using Telrarex.Styles;
using Telrarex.UI;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using PlanarEntity = Autodesk.AutoCAD.Geometry.PlanarEntity;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using TransactionManager = Autodesk.AutoCAD.DatabaseServices.TransactionManager;
using System.Windows.Forms;

namespace Telrarex.Commands
{
    public partial class SibCommands
    {
        /// <summary>
        /// Builds an annotative MLeader with no dogleg or landing on the current UCS plane and
        /// wraps it in a FragmentMark. A staged jig then collects points: an OK at the start-point
        /// stage advances Stage by one, and an OK at the end-point or text stage appends the leader
        /// and returns. The loop ends without adding anything when the user cancels or presses
        /// Enter, which returns PromptStatus.None.
        /// </summary>
        [CommandMethod("TELRAREX", "sibFragmentMark", "sibFragmentMark_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Fragment Key")]        
        public static void CreateFragmentMark()
        {
            Document acDoc = AcAp.DocumentManager.MdiActiveDocument;
            Editor editor = acDoc.Editor;
            Database db = acDoc.Database;

            // Requests text styles from the DWG template with the "*" pattern, so the mark's text
            // style can be found in db before the leader is styled.
            DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
            // Prepares the layer described by the FragmentMark default style before any entity is
            // created on it.
            EntityWrapper.InitLayer(acDoc.Database, StyleManager.GetDefaultStyle(typeof(FragmentMark)));

            #region creating MLeader with dogleg and landing = 0 and planar UCS
            MLeader mLeader = new MLeader();
            // Database defaults are set before the properties below, so the explicit values that
            // follow are not overwritten.
            mLeader.SetDatabaseDefaults(db);
            mLeader.Annotative = AnnotativeStates.True;

            using (MText mText = new MText())
            {
                mText.SetDatabaseDefaults(db);
                mLeader.MText = mText;
            }

            mLeader.TextHeight = 2.5;
            mLeader.EnableDogleg = false;
            mLeader.EnableLanding = false;
            // The plane is built from the UCS origin and axes, so the leader is drawn in the
            // current UCS rather than in world XY.
            mLeader.SetPlane(new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir));
            
            FragmentMark fragmentMark = new FragmentMark(mLeader);
            // Hard defaults come first and style values are loaded after them, so anything the
            // style defines is applied last.
            fragmentMark.SetToDefault();
            fragmentMark.LoadDefaultsFromStyle();

            // Calculate overall scale
            double overallScale = GetOverallScale(db);
            fragmentMark.OverallScale = overallScale;
            // Gives the mark an initial length along the UCS X axis before the user picks. For
            // example, overallScale 100 and BraceRadius 2 put EndPoint 4 * 100 * 2 = 800 units
            // from StartPoint.
            fragmentMark.EndPoint = fragmentMark.StartPoint + (4 * overallScale * ((IFragmentMarkStyle)fragmentMark.Style).BraceRadius * db.Ucsxdir);
            fragmentMark.UseLeader_Smart = false;

            // The name comes from the static counter, which advances only after a successful
            // commit. Marks that are cancelled therefore do not use up a number: with a counter of
            // 3 the mark is named "3", and the next one is "4" only if this one is added.
            fragmentMark.FragmentName = _fragmentMarkNumber.ToString();
            // Stores the wrapper's properties on the leader before the jig starts working on it.
            fragmentMark.SaveXProp();
            #endregion

            // The jig works on the same mLeader instance that is appended after the final pick, so
            // the geometry it drags is what gets saved.
            var fragmentMarkJig = new FragmentMarkJig(mLeader);
            
            PromptResult result;
            do
            {
                // Each stage gets its own prompt. NullResponseAccepted lets Enter return
                // PromptStatus.None, which the loop condition treats as the end of the command.
                switch (fragmentMarkJig.Stage)
                {
                    case FragmentMarkJig.FKJStage.eStartPoint:
                        fragmentMarkJig.PromptOptions = new JigPromptPointOptions(Properties.Resources.PickFirstPoint)
                        {
                            UserInputControls =
                                UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted
                        };
                        break;
                    case FragmentMarkJig.FKJStage.eEndPoint:
                        // Using StartPoint as the base point draws a rubber-band line from the
                        // first pick while the second point is dragged.
                        fragmentMarkJig.PromptOptions = new JigPromptPointOptions(Properties.Resources.PickSecondPoint)
                        {
                            UserInputControls =
                                UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted,
                            BasePoint = fragmentMarkJig.GetEntity().StartPoint,
                            UseBasePoint = true
                        };
                        break;
                    // At the text stage the rubber band starts from the brace's middle point
                    // instead.
                    case FragmentMarkJig.FKJStage.eText:
                        fragmentMarkJig.PromptOptions = new JigPromptPointOptions(Properties.Resources.PickTextLocation)
                        {
                            UserInputControls =
                                UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted,
                            BasePoint = fragmentMarkJig.GetEntity().BraceMiddlePoint,
                            UseBasePoint = true
                        };
                        break;
                }

                // Computed before Drag because Stage decides whether an OK result finishes the
                // command or only advances to the next stage.
                var lastInput = fragmentMarkJig.Stage == FragmentMarkJig.FKJStage.eEndPoint ||
                                fragmentMarkJig.Stage == FragmentMarkJig.FKJStage.eText;

                result = editor.Drag(fragmentMarkJig);

                // Only here is the leader added to the database. Leaving the command by any other
                // path leaves it out of the drawing.
                if (lastInput && result.Status == PromptStatus.OK)
                {
                    //Начинаем замыкающую транзакцию
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        //Открываем текущее пространство на запись
                        var curSpace = (BlockTableRecord) trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        // Добавляем объекты в BlockTableRecord
                        curSpace.AppendEntity(mLeader);
                        // Registers the new leader with the transaction so it is committed along
                        // with the space change.
                        trans.AddNewlyCreatedDBObject(mLeader, true);
                        //Подтверждаем транзакцию
                        trans.Commit();
                        // Incremented after Commit so the next mark receives the next number.
                        _fragmentMarkNumber++;
                    }
                    
                    return;
                }
                
                // A cancel leaves the leader out of the database.
                if (result.Status == PromptStatus.Cancel)
                    return;

                // The Convert keyword hands control to ConvertFragmentMark and ends this command.
                if (result.Status == PromptStatus.Keyword)
                    if (result.StringResult == "Convert")
                    {
                        ConvertFragmentMark();
                        return;
                    }

                // An OK at the start stage moves the jig to the end-point stage.
                if (result.Status == PromptStatus.OK)
                    if (!lastInput)
                        fragmentMarkJig.Stage += 1;
            } while (result.Status != PromptStatus.Cancel && result.Status != PromptStatus.None);
        }

        public static void ConvertFragmentMark()
        {
        }

        /// <summary>
        /// Runs a prompt loop with two modes. In point mode the first pick starts a jig that draws
        /// a new polyline vertex by vertex, with Line, Arc and Close keywords. In entity mode the
        /// user picks an existing polyline: it is turned into a bounding form if it has no data for
        /// the application, and its data is reset otherwise. The Polyline, Points and Type keywords
        /// switch the mode or choose the form type.
        /// </summary>
        [CommandMethod("TELRAREX", "sibBoundingForm", "sibBoundingForm_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Bounding Forms")]        
        public static void CreateBoundingForm()
        {
            Document acDoc = AcAp.DocumentManager.MdiActiveDocument;
            Editor editor = acDoc.Editor;
            Database db = acDoc.Database;
            TransactionManager tm = db.TransactionManager;
            // UCS plane used both to orient the new polyline and to map picked coordinates onto
            // it.
            Plane acPlane = new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir);

            EntityWrapper.InitLayer(acDoc.Database, StyleManager.GetDefaultStyle(typeof(BoundingForm)));

            // Calculate overall scale
            double overallScale = GetOverallScale(db);

            // Determine input mode
            var inputMode = true;

            // Define prompts
            PromptPointOptions inputPointPromptOpts =
                new PromptPointOptions(Properties.Resources.SpecifyFirstPointOnContourOrTypePolyline, "Type Polyline")
                {
                    AllowNone = true
                };
            // The entity prompt refuses an empty response, so in entity mode the loop ends only on
            // a cancel or a non-polyline error.
            PromptEntityOptions inputEntityPromptOpts = new PromptEntityOptions(
                Properties.Resources.SpecifyPolylineBoundingFormOrTypePoints, "Type Points")
            {
                AllowNone = false
            };

            inputEntityPromptOpts.SetRejectMessage(Properties.Resources.EntityIsNotAPolylineOrABoundingForm);
            // With exactMatch set to true, only Polyline itself is accepted, not classes derived
            // from it.
            inputEntityPromptOpts.AddAllowedClass(typeof (Polyline), true);

            // Await input
            PromptResult promptResult = editor.GetPoint(inputPointPromptOpts);

            // Start loop: await input until cancelation or termination
            while (promptResult.Status == PromptStatus.OK || promptResult.Status == PromptStatus.Keyword)
            {
                // If result is a PointResult of polygon
                if (promptResult.Status == PromptStatus.OK)
                {
                    // The runtime type of the result shows which prompt produced it: GetPoint
                    // gives a PromptPointResult and GetEntity gives a PromptEntityResult.
                    if (promptResult is PromptPointResult)
                    {
                        var pPtRes = promptResult as PromptPointResult;

                        // Create polyline
                        var lBaseLine = new Polyline();
                        // Puts the empty polyline in the UCS plane before vertices are added, so
                        // its normal and elevation follow the UCS.
                        lBaseLine.TransformBy(Matrix3d.PlaneToWorld(acPlane));
                        // BoundaryType comes from the static BoundingForm.BoundingFormType set by
                        // the Type keyword, so a chosen type stays in effect for later forms.
                        var lBoundingForm = new BoundingForm(lBaseLine)
                        {
                            BoundaryType = BoundingForm.BoundingFormType,
                            OverallScale = overallScale
                        };
                        lBoundingForm.LoadDefaultsFromStyle();

                        // Construct first vertex point on UCS AcPlane
                        var firstVrtx = new Point3d(acPlane, new Autodesk.AutoCAD.Geometry.Point2d(pPtRes.Value.X,
                            pPtRes.Value.Y));

                        // Tell the current polyline to begin the jig from the first point specified on the UCS plane using our scroll jig logic
                        var boundingFormJig = new BoundingFormJig(firstVrtx, lBoundingForm);

                        // Wait for vertices input
                        promptResult = editor.Drag(boundingFormJig);

                        // This transaction only holds preview copies of the polyline appended
                        // during input. It is aborted after the loop, so none of those copies stay
                        // in the drawing.
                        Transaction polyAddTrans = tm.StartTransaction();
                        try
                        {
                            // While mouse point or keyword input continues
                            while (promptResult.Status == PromptStatus.OK || promptResult.Status == PromptStatus.Keyword)
                            {
                                // If keyword input
                                if (promptResult.Status == PromptStatus.Keyword)
                                {
                                    // "L" switches arc drawing off only when it is on, and "A"
                                    // switches it on only when it is off. A repeated keyword just
                                    // prompts again.
                                    if (boundingFormJig.IsArc && promptResult.StringResult.StartsWith("L"))
                                    {
                                        boundingFormJig.IsArc = false;
                                    }
                                    else if (!boundingFormJig.IsArc && promptResult.StringResult.StartsWith("A"))
                                    {
                                        boundingFormJig.IsArc = true;
                                    }
                                    else if (promptResult.StringResult.StartsWith("C"))
                                    {
                                        // Close drops the last vertex, closes the polyline and
                                        // leaves the loop with status Keyword, which counts as a
                                        // finished form below.
                                        boundingFormJig.RemoveLastVertex();
                                        boundingFormJig.ClosePolyline();
                                        break;
                                    }
                                }
                                
                                // if mouse input
                                else if (promptResult.Status == PromptStatus.OK)
                                {
                                    // Each click fixes a vertex. From the second vertex on, a copy
                                    // of the current shape is shown in the inverted colour so the
                                    // fixed part stays visible while the jig keeps dragging.
                                    boundingFormJig.AddLastVertex();
                                    if (lBoundingForm.BaseEntity.NumberOfVertices > 1)
                                    {
                                        Polyline lastJigPolyline =
                                            lBoundingForm.BaseEntity.ConstructPolylineFromBasePolyline();
                                        // #FF0067 -> #0098FF
                                        lastJigPolyline.Color = Color.FromRgb(
                                            (byte) (byte.MaxValue ^ lBoundingForm.BaseEntity.Color.Red),
                                            (byte) (byte.MaxValue ^ lBoundingForm.BaseEntity.Color.Green),
                                            (byte) (byte.MaxValue ^ lBoundingForm.BaseEntity.Color.Blue));
                                        // Append last visible jig polyline
                                        var acBlkTblRec = (BlockTableRecord) polyAddTrans.GetObject(
                                            db.CurrentSpaceId,
                                            OpenMode.ForWrite, false);

                                        acBlkTblRec.AppendEntity(lastJigPolyline);
                                        polyAddTrans.AddNewlyCreatedDBObject(lastJigPolyline, true);
                                        // Queued flush makes the preview copy appear at once
                                        // instead of after the transaction ends.
                                        tm.QueueForGraphicsFlush();
                                    }
                                }

                                promptResult = editor.Drag(boundingFormJig);
                            }
                            
                            // Discards every preview copy appended during input. The bounding form
                            // itself is added later in its own transaction.
                            polyAddTrans.Abort();
                        }
                        finally
                        {
                            if (polyAddTrans != null)
                            {
                                polyAddTrans.Dispose();
                            }
                        }

                        // Enter leaves a trailing vertex that followed the cursor, so it is
                        // removed before the vertex count is checked.
                        if (promptResult.Status == PromptStatus.None)
                        {
                            // Remove temporary point
                            boundingFormJig.RemoveLastVertex();
                        }

                        // A form is saved only when input ended by Enter or Close with at least
                        // two vertices. Otherwise, for example a cancel or Enter right after the
                        // first pick, the base polyline is disposed and the whole command ends.
                        if ((promptResult.Status == PromptStatus.None || promptResult.Status == PromptStatus.Keyword) &&
                            lBoundingForm.BaseEntity.NumberOfVertices > 1)
                        {
                            // Properties are written to the polyline before it is appended, so
                            // they are committed with it.
                            lBoundingForm.SaveXProp();

                            // Save then continue the loop
                            Transaction trans = tm.StartTransaction();
                            try
                            {
                                // tm.GetObject uses the top transaction, which is trans here.
                                var btr = (BlockTableRecord) tm.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false);
                                btr.AppendEntity(lBoundingForm.BaseEntity);
                                tm.AddNewlyCreatedDBObject(lBoundingForm.BaseEntity, true);

                                trans.Commit();
                                // After the commit the outer loop continues, and in point mode it
                                // asks for the first point of the next form.
                                db.TransactionManager.QueueForGraphicsFlush();
                            }
                            finally
                            {
                                if (trans != null)
                                {
                                    trans.Dispose();
                                }
                            }
                        }
                        else
                        {
                            // Just finish
                            lBaseLine.Dispose();
                            return;
                        }
                    }
                    // If result is an EntityResult of polyline or bounding form   
                    else if (promptResult is PromptEntityResult)
                    {
                        // ObjectId.GetObject below opens the picked polyline through the top
                        // transaction started here.
                        var pEntRes = promptResult as PromptEntityResult;
                        Transaction trans = tm.StartTransaction();
                        try
                        {
                            var polyline = pEntRes.ObjectId.GetObject(OpenMode.ForWrite) as Polyline;
                            if (polyline != null)
                            {
                                // Try get bounding form data
                                ResultBuffer resbuf = polyline.GetXDataForApplication(TelrarexApp.AppName);
                                // No XData for the application means the polyline is plain, so it
                                // becomes a bounding form of the current type with the current
                                // scale.
                                if (resbuf == null)
                                {
                                    // If bounding form data not found, create bounding form with values from prompt
                                    var lBoundingForm = new BoundingForm(polyline)
                                    {
                                        BoundaryType = BoundingForm.BoundingFormType,
                                        OverallScale = overallScale
                                    };
                                    lBoundingForm.LoadDefaultsFromStyle();

                                    lBoundingForm.SaveXProp();
                                }
                                else
                                {
                                    // If bounding form data found, create new resbuf
                                    ResultBuffer buffer = new ResultBuffer();
                                    // An XData entry holding only the registered application name
                                    // makes AutoCAD remove that application's data from the
                                    // object, so the picked form loses its stored data.
                                    buffer.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TelrarexApp.RegAppName(db)));
                                    resbuf = buffer;
                                    polyline.XData = resbuf;
                                }
                            }
                            trans.Commit();
                            db.TransactionManager.QueueForGraphicsFlush();
                        }
                        finally
                        {
                            if (trans != null)
                            {
                                trans.Dispose();
                            }
                        }
                    }
                }
                // if keyword input
                else if (promptResult.Status == PromptStatus.Keyword)
                {
                    switch (promptResult.StringResult)
                    {
                        case "Polyline":
                            // Switches the next prompt to entity selection.
                            inputMode = false;
                            break;
                        case "Points":
                            inputMode = true;
                            break;
                        case "Type":
                            // Asks for the form type. Anything but OK, including a cancel, ends
                            // the whole command.
                            var typeKeywordOpts =
                                new PromptKeywordOptions(
                                    Properties.Resources.SpecifyBoundingFormTypeWaterproofingGroundBoundaryBoundingFormingThermoInsulationHatchStrip,
                                    "Waterproofing Groundboundary Boundaryhatching Thermoinsulation Hatchstrip");
                            PromptResult typeResult = editor.GetKeywords(typeKeywordOpts);
                            if (typeResult.Status != PromptStatus.OK)
                                return;
                            // Stored in a static field, so the type applies to every bounding form
                            // created after this point.
                            BoundingForm.BoundingFormType =
                                BoundingForm.GetBoundingFormTypeFromInput(typeResult.StringResult);
                            break;
                    }
                }

                // Get next prompt result
                if (inputMode)
                {
                    // The loop ends on any status other than OK or Keyword. In point mode that
                    // includes Enter, because AllowNone is true.
                    promptResult = editor.GetPoint(inputPointPromptOpts);
                }
                else
                {
                    promptResult = editor.GetEntity(inputEntityPromptOpts);
                }
            }
        }

        /// <summary>
        /// Reuses one cached OptionsForm. A form closed after ShowDialog is not disposed, so the
        /// same instance can be shown again; a new one is created only when none exists or the old
        /// one was disposed.
        /// </summary>
        [CommandMethod("TELRAREX", "sibOptions", "sibOptions_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Options System")]        
        public static void OptionsForm()
        {
            try
            {
                if ((_optionsForm == null) || (_optionsForm.IsDisposed))
                    _optionsForm = new OptionsForm();
                _optionsForm.ShowDialog();
            }
            catch (System.Exception)
            { }
        }

        /// <summary>
        /// Takes a start point, drags a SeparateAxis jig from it in the UCS plane, and then adds
        /// the jig's entity to the current space. Styles and the layer are prepared only after a
        /// valid first point, so Enter or a cancel at that prompt changes nothing.
        /// </summary>
        [CommandMethod("TELRAREX", "sibSeparateAxis", "sibSeparateAxis_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Separate Axis")]        
        public static void CreateSeparateAxis()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            Editor editor = doc.Editor;
            Database db = doc.Database;

            double overallScale = GetOverallScale(db);
            Plane plane = new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir);

            // Получаем первую точку
            PromptPointOptions startPointOptions =
                new PromptPointOptions(Properties.Resources.EnterStartPoint)
                {
                    AllowNone = true
                };
            // AllowNone lets Enter end the command here without a point.
            PromptPointResult startPointResult = editor.GetPoint(startPointOptions);
            if (startPointResult.Status != PromptStatus.OK)
                return;

            DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(SeparateAxis)));

            // Начинаем обработку DrageMode
            SeparateAxisJig jig = new SeparateAxisJig(new Point3d(plane, new Point2d(startPointResult.Value.X,
                                                                                     startPointResult.Value.Y)),
                                                      StyleManager.SeparateAxis, overallScale, plane);

            // Drag jig
            PromptResult dragResult = editor.Drag(jig);
            if (dragResult.Status != PromptStatus.OK)
                return;

            Entity jigEntity = jig.BaseEntity;
            // The wrapper is built from the jig's final entity, so it reflects the dragged
            // geometry before defaults and properties are written.
            SeparateAxis separateAxis = jig.GetSeparateAxis(jigEntity);
            separateAxis.LoadDefaultsFromStyle();
            separateAxis.SaveXProp();

            // Начинаем замыкающую транзакцию
            using (Transaction trans = doc.TransactionManager.StartTransaction())
            {
                // Открываем текущее пространство на запись
                var curSpace = (BlockTableRecord) trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // Добавляем объект в BlockTableRecord
                curSpace.AppendEntity(jigEntity);
                // The entity joins the database first. MarkerPoint is then set on the wrapper
                // inside the same transaction, before the commit.
                trans.AddNewlyCreatedDBObject(jigEntity, true);

                // Задаём точку маркера
                separateAxis.MarkerPoint = jig.GetMarkerPoint();

                // Подтверждаем транзакцию
                trans.Commit();
                // Queued flush shows the new axis right away.
                doc.TransactionManager.QueueForGraphicsFlush();
            }
        }

        /// <summary>
        /// Opens a transaction before input so that everything DeadJointJig.Construct does runs
        /// inside it. A result that is not OK aborts the transaction, and OK saves the properties
        /// and commits.
        /// </summary>
        [CommandMethod("TELRAREX", "sibDeadJoint", "sibDeadJoint_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Fixed Assembly")]        
        public static void CreateDeadJoint()
        {
            Document acDoc = AcAp.DocumentManager.MdiActiveDocument;
            Editor editor = acDoc.Editor;
            Database db = acDoc.Database;

            DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(acDoc.Database, StyleManager.GetDefaultStyle(typeof(DeadJoint)));

            // Начинаем основную транзакцию
            TransactionManager trMng = db.TransactionManager;
            using (Transaction trans = trMng.StartTransaction())
            {
                #region Создание стрелки
                MLeader mLeader = new MLeader();

                //заполняем свойства MLeader'а значениями по умолчанию
                mLeader.SetDatabaseDefaults();
                mLeader.Annotative = AnnotativeStates.True;
                DeadJoint DeadJointEntity = new DeadJoint(mLeader);

                // Annotative leaders take the drawing's overall scale.
                if (mLeader.Annotative != AnnotativeStates.False)
                    DeadJointEntity.OverallScale = GetOverallScale(db);
                #endregion

                // Начинаем обработку DrageMode
                DeadJointJig j = new DeadJointJig(DeadJointEntity);
                PromptResult res = j.Construct(editor);

                // Aborting rolls back whatever the jig did inside this transaction.
                if (res.Status != PromptStatus.OK)
                {
                    // Abort the transaction if cancelled!
                    trans.Abort();
                    return;
                }
                else
                    DeadJointEntity.SaveXProp();

                // Подтверждаем транзакцию
                trans.Commit();
            }
        }
    }
}
