/*
 * Interactive AutoCAD drag previews ("jigs") that SibCommands uses to place break lines, dip keys,
 * line construction marks and chain leaders. Editor.Drag drives each jig: Sampler reads the cursor
 * and returns NoChange when the input has not moved, and WorldDraw or Update then rebuilds the
 * preview from the stored points. In the break-line and line-mark jigs, a step field picks which
 * prompt and which geometry apply to the current drag. The entity jigs edit an MLeader held in a
 * wrapper object and write each change back through SaveXProp. The chain-leader jig also tracks
 * one pending leader line, which can be committed, aborted or undone.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Telrarex.Entities;
using Telrarex.Properties;

namespace Telrarex.Commands
{
    /// <summary>
    /// Паттерн проектирования – "Специалист" (Раздел 5.2 "Назначение обязанностей")
    /// Класс является экспертом по созданию объектов-марок.
    /// Ему присвоены ответственности в связи с созданием объектов-марок.
    /// </summary>
    public partial class SibCommands
    {
        #region Класс SibCommands. Отрисовка примыкания
        private partial class BreakingJig : DrawJig
        {
            /// <summary>
            /// Rebuilds the whole preview on every redraw from _insPnt, _secPnt and _skewPnt.
            /// Nothing is kept between calls.
            /// </summary>
            protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
            {
                // Inner masking draws either one break line (first step) or a rectangle whose long
                // sides may carry break lines.
                if (_maskingType == BreakingMaskingType.Inner)
                {
                    if (_step == 0)
                    {
                        // The break runs from the insertion point toward the second point. The
                        // orientation flag is true when the second point lies below the insertion
                        // point in world Y.
                        var l = Breaking.GetBreakLine(_type, _insPnt.Convert2d(_plane), _insPnt.Convert2d(_plane).GetVectorTo(_secPnt.Convert2d(_plane)),
                            GetStyle(), true, _secPnt.Y < _insPnt.Y, _scale);
                        // A temporary polyline in the jig plane. It is only drawn and then
                        // disposed, and is never added to the database.
                        Polyline pl = new Polyline();
                        pl.Normal = _plane.Normal;
                        foreach (var bv in l)
                            pl.AddVertexAt(pl.NumberOfVertices, bv.Vertex, bv.Bulge, 0, 0);
                        pl.WorldDraw(draw);
                        pl.Dispose();
                    }
                    else
                    {
                        // This is the Z of the cross product (sec − ins) × (skew − ins), computed
                        // from world X and Y, so it is true for a counterclockwise turn. Example:
                        // ins (0,0), sec (10,0), skew (10,3) gives 10·3 − 0 = 30 > 0, so true.
                        bool orientation = (_secPnt.X * _skewPnt.Y + _insPnt.X * _secPnt.Y + _insPnt.Y * _skewPnt.X) -
                                           (_insPnt.Y * _secPnt.X + _secPnt.Y * _skewPnt.X + _insPnt.X * _skewPnt.Y) > 0;

                        // The first long side runs from the insertion point to the second point.
                        // It is a break line only when _lines selects it.
                        if (_lines == BreakingLines.Both || _lines == BreakingLines.First)
                        {
                            var l1 = Breaking.GetBreakLine(_type, _insPnt.Convert2d(_plane), _insPnt.Convert2d(_plane).GetVectorTo(_secPnt.Convert2d(_plane)),
                                GetStyle(), true, orientation, _scale);
                            Polyline pl1 = new Polyline();
                            pl1.Normal = _plane.Normal;
                            foreach (var bv in l1)
                                pl1.AddVertexAt(pl1.NumberOfVertices, bv.Vertex, bv.Bulge, 0, 0);
                            pl1.WorldDraw(draw);
                            pl1.Dispose();
                        }
                        else
                        {
                            // When this side has no break, it is drawn as a plain edge.
                            Line line = new Line(_insPnt, _secPnt);
                            line.WorldDraw(draw);
                            line.Dispose();
                        }
                        // The second side starts at the skew point and runs in the direction sec →
                        // ins, opposite to the first side. Both breaks share the same orientation
                        // flag.
                        if (_lines == BreakingLines.Both || _lines == BreakingLines.Second)
                        {
                            var l1 = Breaking.GetBreakLine(_type, _skewPnt.Convert2d(_plane), _secPnt.Convert2d(_plane).GetVectorTo(_insPnt.Convert2d(_plane)),
                                GetStyle(), true, orientation, _scale);
                            Polyline pl1 = new Polyline();
                            pl1.Normal = _plane.Normal;
                            foreach (var bv in l1)
                                pl1.AddVertexAt(pl1.NumberOfVertices, bv.Vertex, bv.Bulge, 0, 0);
                            pl1.WorldDraw(draw);
                            pl1.Dispose();
                        }
                        else
                        {
                            // The plain edge runs from the skew point to the fourth corner, skew +
                            // (ins − sec).
                            Line line = new Line(_skewPnt, _skewPnt + _secPnt.GetVectorTo(_insPnt));
                            line.WorldDraw(draw);
                            line.Dispose();
                        }
                        // Each short side is offset by the sec → skew vector: one from the
                        // insertion point, one from the second point. Together with the long sides
                        // they close the rectangle ins, sec, skew, skew + (ins − sec). Sampler
                        // keeps skew perpendicular to ins → sec, so this figure is a rectangle.
                        Line l = new Line(_insPnt, _insPnt + _secPnt.GetVectorTo(_skewPnt));
                        Line l2 = new Line(_secPnt, _secPnt + _secPnt.GetVectorTo(_skewPnt));
                        l.WorldDraw(draw);
                        l2.WorldDraw(draw);
                        l.Dispose(); l2.Dispose();
                    }
                }
                else
                {
                    // Outer masking uses an axis-aligned rectangle in plane coordinates, with the
                    // two picked points as opposite corners. Example: ins (0,0) and sec (4,2) give
                    // pFourth (0,2) and pFirst (4,0).
                    var pSecond = _insPnt.Convert2d(_plane);
                    var pThird = _secPnt.Convert2d(_plane);
                    var pFourth = new Point2d(pSecond.X, pThird.Y);
                    var pFirst = new Point2d(pThird.X, pSecond.Y);
                    // The four Linear break lines go pSecond → pFourth → pThird → pFirst → back to
                    // pSecond. Each starts at a corner and uses the vector to the next corner,
                    // with both flags fixed to true.
                    var l1 = Breaking.GetBreakLine(BreakingType.Linear, pSecond, pSecond.GetVectorTo(pFourth), GetStyle(), true, true, _scale);
                    Polyline pl1 = new Polyline();
                    pl1.Normal = _plane.Normal;
                    foreach (var bv in l1)
                        pl1.AddVertexAt(pl1.NumberOfVertices, bv.Vertex, bv.Bulge, 0, 0);
                    pl1.WorldDraw(draw);
                    pl1.Dispose();
                    l1 = Breaking.GetBreakLine(BreakingType.Linear, pFourth, pFourth.GetVectorTo(pThird), GetStyle(), true, true, _scale);
                    pl1 = new Polyline();
                    pl1.Normal = _plane.Normal;
                    foreach (var bv in l1)
                        pl1.AddVertexAt(pl1.NumberOfVertices, bv.Vertex, bv.Bulge, 0, 0);
                    pl1.WorldDraw(draw);
                    pl1.Dispose();
                    l1 = Breaking.GetBreakLine(BreakingType.Linear, pThird, pThird.GetVectorTo(pFirst), GetStyle(), true, true, _scale);
                    pl1 = new Polyline();
                    pl1.Normal = _plane.Normal;
                    foreach (var bv in l1)
                        pl1.AddVertexAt(pl1.NumberOfVertices, bv.Vertex, bv.Bulge, 0, 0);
                    pl1.WorldDraw(draw);
                    pl1.Dispose();
                    l1 = Breaking.GetBreakLine(BreakingType.Linear, pFirst, pFirst.GetVectorTo(pSecond), GetStyle(), true, true, _scale);
                    pl1 = new Polyline();
                    pl1.Normal = _plane.Normal;
                    foreach (var bv in l1)
                        pl1.AddVertexAt(pl1.NumberOfVertices, bv.Vertex, bv.Bulge, 0, 0);
                    pl1.WorldDraw(draw);
                    pl1.Dispose();
                }

                // Returning true tells AutoCAD the geometry is fully drawn, so no per-viewport
                // drawing pass is requested.
                return true;
            }
            /// <summary>
            /// Step 0 reads the second point. Any later step reads the skew point, which is
            /// constrained to the perpendicular through the second point.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                PromptPointResult ppr;
                var jpo = new JigPromptPointOptions();
                jpo.UserInputControls = UserInputControls.Accept3dCoordinates;
                if (_step == 0)
                {
                    jpo.Message = Resources.EnterSecondPoint;
                    // A rubber band from the insertion point shows the segment being defined.
                    jpo.BasePoint = _insPnt;
                    jpo.UseBasePoint = true;
                    ppr = prompts.AcquirePoint(jpo);
                    Point3d tempSecondPoint = _secPnt;
                    _secPnt = ppr.Value;
                    // If the point is unchanged, the jig skips a redraw for that cursor sample.
                    if (tempSecondPoint.IsEqualTo(_secPnt))
                        return SamplerStatus.NoChange;
                }
                else
                {
                    jpo.Message = Resources.EnterSkewPoint;
                    ppr = prompts.AcquirePoint(jpo);
                    Vector3d offsetVec = _insPnt.GetVectorTo(_secPnt);
                    // This is the in-plane direction perpendicular to ins → sec, turned 90° about
                    // the plane normal and normalized.
                    var dir = offsetVec.RotateBy(Math.PI / 2, _plane.Normal).GetNormal();
                    // Projects the cursor onto that perpendicular. Example: ins (0,0,0), sec
                    // (10,0,0) and normal Z give dir (0,1,0). A cursor at (7,3,0) gives
                    // (−3,3,0)·dir = 3, so the skew point becomes (10,3,0).
                    var dist = _secPnt.GetVectorTo(ppr.Value).DotProduct(dir);
                    Point3d tempPt = _secPnt + (dir * dist);

                    Point3d tempSkewPoint = _skewPnt;
                    _skewPnt = tempPt;
                    if (tempSkewPoint.IsEqualTo(_skewPnt))
                        return SamplerStatus.NoChange;
                }
                // A cancelled prompt ends the drag with Cancel.
                if (ppr.Status == PromptStatus.Cancel)
                    return SamplerStatus.Cancel;
                return SamplerStatus.OK;
            }
        }
        #endregion

        #region Класс SibCommands. Вычноска выноски
        /// <summary>
        /// Drags the text position of a new annotative MLeader wrapped as a DipKey. The leader's
        /// anchor comes from a point on a curve and a baseline direction.
        /// </summary>
        private class DipKeyJig : EntityJig
        {
            /// <summary>
            /// The text position last taken from the cursor. It starts at the default origin.
            /// </summary>
            private Point3d m_contentPosition;
            private DipKey mark;

            /// <summary>
            /// The leader is configured in plane coordinates, without dogleg or landing and with
            /// top-of-top text on both sides. It is then moved into world space with PlaneToWorld.
            /// </summary>
            public DipKeyJig(Database db, Plane plane, Point3d pointOnCurve, Vector3d direction)
                : base(new MLeader())
            {
                MLeader mLeader = (MLeader)Entity;
                mLeader.SetDatabaseDefaults();
                mLeader.Annotative = AnnotativeStates.True;
                MText mtext = new MText();
                mtext.SetDatabaseDefaults();
                mLeader.MText = mtext;
                mLeader.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
                mLeader.EnableDogleg = false;
                mLeader.EnableLanding = false;
                mLeader.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.LeftLeader);
                mLeader.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.RightLeader);
                mLeader.TransformBy(Matrix3d.PlaneToWorld(plane));

                // The DipKey wrapper reads style defaults first, so the explicit point and
                // direction set afterward override them.
                mark = new DipKey(mLeader);
                mark.LoadDefaultsFromStyle();
                mark.PointOnCurve = pointOnCurve;
                mark.BaselineDirection = direction;
                // The projection point depends on PointOnCurve and BaselineDirection, so it is
                // computed after both are set.
                mark.CalcProjectionPoint();
                if (mLeader.Annotative != AnnotativeStates.False)
                {
                    // For an annotative leader, the scale comes from GetOverallScale for the given
                    // database.
                    mark.OverallScale = GetOverallScale(db);
                }
                
                // Saves the wrapper's properties so the initial state is stored before any drag
                // update.
                mark.SaveXProp();
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions opts;
                PromptPointResult ppr;
                opts = new JigPromptPointOptions();
                opts.UserInputControls = UserInputControls.Accept3dCoordinates;
                opts.Message = Resources.SpecifyTextLocation;
                ppr = prompts.AcquirePoint(opts);
                if (ppr.Status == PromptStatus.Cancel)
                    return SamplerStatus.Cancel;
                // IsEqualTo compares with AutoCAD's default tolerance, so tiny cursor jitter
                // counts as no change.
                if (m_contentPosition.IsEqualTo(ppr.Value))
                    return SamplerStatus.NoChange;
                else
                    m_contentPosition = ppr.Value;
                return SamplerStatus.OK;
            }
            /// <summary>
            /// Moves the contents, recomputes the projection point and saves properties. Any
            /// exception returns false, which tells the drag the entity was not updated.
            /// </summary>
            protected override bool Update()
            {
                try
                {
                    mark.ContentsPosition = m_contentPosition;
                    mark.CalcProjectionPoint();
                    mark.SaveXProp();
                }
                catch (System.Exception)
                {
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Returns the wrapper, not the MLeader. The MLeader is reached through it.
            /// </summary>
            public DipKey GetEntity()
            {
                return mark;
            }
        }
        #endregion
        /// <summary>
        /// Builds a LineConstructionMark in stages: first point, second point, leader end, then two
        /// text strings. The whole sequence runs through Construct.
        /// </summary>
        private class LineConstructionMarkJig : EntityJig
        {
            private LineConstructionMark m_mark;
            private MLeader m_mleader;
            private Point3d m_pt = new Point3d();
            private int m_step;
            /// <summary>
            /// The string read by the step-3 sampler. Construct uses Editor.GetString instead, so
            /// this field is only filled if a drag runs at step 3.
            /// </summary>
            private string m_str;

            /// <summary>
            /// Sets the leader plane from the current UCS X and Y directions through the world
            /// origin, so points are placed in the UCS plane.
            /// </summary>
            public LineConstructionMarkJig(LineConstructionMark mark)
                : base(mark.BaseEntity)
            {
                m_mark = mark;
                m_mleader = mark.BaseEntity;
                var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                var db = doc.Database;
                var plane = new Plane(Point3d.Origin, db.Ucsxdir, db.Ucsydir);
                m_mleader.SetPlane(plane);
            }

            public LineConstructionMark Mark
            {
                get{ return m_mark; }
            }

            /// <summary>
            /// Runs steps 0–2 as separate drags. Any non-OK result is returned at once, and the
            /// leader is not added to the drawing.
            /// </summary>
            public PromptResult Construct(Editor editor)
            {
                m_step = 0;
                var promptResult = editor.Drag(this);
                if (promptResult.Status != PromptStatus.OK)
                    return promptResult;

                double textHeight = m_mark.TextHeight;
                
                m_step = 1;
                promptResult = editor.Drag(this);
                if (promptResult.Status != PromptStatus.OK)
                    return promptResult;

                m_step = 2;
                promptResult = editor.Drag(this);
                if (promptResult.Status != PromptStatus.OK)
                    return promptResult;

                // GetObject goes through the document's transaction manager, so a transaction has
                // to be open when this point is reached.
                var doc = editor.Document;
                var db = doc.Database;
                var tm = doc.TransactionManager;
                
                // The wrapper pushes its state into the MLeader before the MLeader is appended to
                // the current space.
                m_mark.UpdateBaseEntity();
                BlockTableRecord space = (BlockTableRecord)tm.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(m_mleader);
                tm.AddNewlyCreatedDBObject(m_mleader, true);
                // Properties are saved again after the leader becomes a database-resident object.
                m_mark.SaveXProp();
                // Flushes graphics so the new mark is visible while the user types the strings.
                tm.QueueForGraphicsFlush();

                // The text is read with plain GetString prompts, not a drag, so the step-3
                // branches of Update and Sampler are not used here.
                m_step = 3;
                PromptResult stringResult = editor.GetString(Resources.InputFirstString);
                if (stringResult.Status == PromptStatus.OK)
                {
                    m_mark.MainText = stringResult.StringResult;
                    // The second string is asked for only when the first was entered. Cancelling
                    // either one leaves the mark in the drawing.
                    stringResult = editor.GetString(Resources.InputSecondString);
                    if (stringResult.Status == PromptStatus.OK)
                    {
                        m_mark.SecondaryText = stringResult.StringResult;
                    }
                }

                // The result of the last drag is returned, which is OK here whatever happened with
                // the strings.
                return promptResult;
            }
            /// <summary>
            /// Dispatches on m_step to apply the last sampled value. Any unknown step reports no
            /// update.
            /// </summary>
            protected override bool Update()
            {
                switch (m_step)
                {
                    case 0: return SetFirstPoint();
                    case 1: return SetSecondPoint();
                    case 2: return SetLeaderEndPoint();
                    case 3: return SetFirstString();
                    default: return false;
                }
            }
            /// <summary>
            /// Dispatches on m_step to read input. Any unknown step reports OK without prompting.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                switch (m_step)
                {
                    case 0: return GetFirstPoint(prompts);
                    case 1: return GetSecondPoint(prompts);
                    case 2: return GetLeaderEndPoint(prompts);
                    case 3: return GetFirstString(prompts);
                    default: return SamplerStatus.OK;
                }
            }

            /// <summary>
            /// == compares points exactly. m_pt is shared across all steps, so a new step reports
            /// NoChange until the cursor leaves the previous step's point.
            /// </summary>
            private SamplerStatus GetFirstPoint(JigPrompts prompts)
            {
                PromptPointResult result = prompts.AcquirePoint(Resources.SelectFirstPoint);
                if (result.Value == m_pt)
                    return SamplerStatus.NoChange;
                m_pt = result.Value;
                return SamplerStatus.OK;
            }
            private SamplerStatus GetSecondPoint(JigPrompts prompts)
            {
                // The rubber band starts at the mark's StartPoint.
                JigPromptPointOptions options = new JigPromptPointOptions(Resources.SelectSecondPoint);
                options.BasePoint = m_mark.StartPoint;
                options.UseBasePoint = true;
                PromptPointResult result = prompts.AcquirePoint(options);
                
                if (result.Value == m_pt)
                    return SamplerStatus.NoChange;
                m_pt = result.Value;
                return SamplerStatus.OK;
            }
            private SamplerStatus GetLeaderEndPoint(JigPrompts prompts)
            {
                JigPromptPointOptions options = new JigPromptPointOptions(Resources.SelectTextPoint);
                options.BasePoint = m_mark.StartPoint;
                options.UseBasePoint = true;
                PromptPointResult result = prompts.AcquirePoint(options);
                
                if (result.Value == m_pt)
                    return SamplerStatus.NoChange;
                m_pt = result.Value;
                return SamplerStatus.OK;
            }
            /// <summary>
            /// Any status other than OK cancels the drag.
            /// </summary>
            private SamplerStatus GetFirstString(JigPrompts prompts)
            {
                PromptResult result = prompts.AcquireString(Resources.InputFirstString);
                if (result.Status!=PromptStatus.OK)
                    return SamplerStatus.Cancel;
                m_str = result.StringResult;
                return SamplerStatus.OK;
            }
            private bool SetFirstPoint()
            {
                MLeader leader = m_mleader;
                if (leader.LeaderCount == 0)
                {
                    leader.AddLeader();
                }

                if (leader.LeaderLineCount == 0)
                {
                    leader.AddLeaderLine(0);
                    leader.AddFirstVertex(0, m_pt);
                    leader.AddLastVertex(0, m_pt);
                }
                else
                {
                    leader.SetFirstVertex(0, m_pt);
                    leader.SetLastVertex(0, m_pt);
                }
                
                m_mark.SaveXProp();
                return true;
            }
            /// <summary>
            /// Moves only the last vertex. It returns false when no leader line exists yet, because
            /// there is nothing to move.
            /// </summary>
            private bool SetSecondPoint()
            {
                MLeader leader = m_mleader;
                if (leader.LeaderLineCount == 0)
                {
                    return false;
                }
                leader.SetLastVertex(0, m_pt);
                m_mark.SaveXProp();
                return true;
            }
            /// <summary>
            /// The mark converts the picked point into its leader-end offset.
            /// </summary>
            private bool SetLeaderEndPoint()
            {

                MLeader leader = m_mleader;
                if (leader.LeaderLineCount == 0)
                {
                    return false;
                }
                m_mark.SetLeaderEndOffset(m_pt);
                m_mark.SaveXProp();
                return true;
            }
            /// <summary>
            /// Writes the sampled string straight into the leader's MText.
            /// </summary>
            private bool SetFirstString()
            {
                MLeader leader = m_mleader;
                if (leader.LeaderLineCount == 0)
                {
                    return false;
                }
                leader.MText.Contents = m_str;
                m_mark.SaveXProp();
                return true;
            }
        }
        private partial class ChainLeaderJig : EntityJig
        {
            private bool _pointsReady; // показывает, что Leader переведен из состояния ожидания проецируемой точки в состояние задания текста
            private Point3d _lastPoint = Point3d.Origin; // запоминает последнюю введенную проецируемую точку
            private int _lastLLIndex = -1; // если не меньше 0, то добавлен новый невалидный Leader, который поможет проверить проекцию

            /// <summary>
            /// The arrowhead type, starting as a plain arrow. It is exposed through ArrowType.
            /// </summary>
            private ArrowHeadType _arrowType = ArrowHeadType.Arrow;
            /// <summary>
            /// The prompt options, held for callers through PromptOptions. This jig code does not
            /// read them itself.
            /// </summary>
            private JigPromptPointOptions _promptOptions;

            public ChainLeaderJig(MLeader ml) : base(ml){ }
            /// <summary>
            /// Each call builds a new ChainLeader wrapper over the same MLeader.
            /// </summary>
            public ChainLeader GetEntity()
            {
                return new ChainLeader(Entity);
            }
            public Point3d LastPoint
            {
                get { return _lastPoint; }
                set { _lastPoint = value; }
            }

            /// <summary>
            /// Clears the pending leader line and returns its index, or −1 if none was pending.
            /// </summary>
            public int CommitLastLeader()
            {
                int tempLLIndex = _lastLLIndex;
                _lastLLIndex = -1;
                // Only runs when a line was pending and it is the only leader line, meaning the
                // first point.
                if (tempLLIndex >= 0 && GetPointsCount() == 1)
                {
                    var BaseEntity = (MLeader)Entity;
                    var cs = BaseEntity.GetPlane().GetCoordinateSystem();
                    var fp = BaseEntity.GetFirstVertex(tempLLIndex);
                    var tp = BaseEntity.TextLocation;
                    // The MLeader plane is moved to the first vertex, keeping the axes. That
                    // vertex and the text location are read before the change and written back
                    // after it.
                    BaseEntity.SetPlane(new Plane(fp, cs.Xaxis, cs.Yaxis));
                    BaseEntity.SetFirstVertex(tempLLIndex, fp);
                    BaseEntity.TextLocation = tp;
                }
                return tempLLIndex;
            }
            /// <summary>
            /// The pending line is removed only while points are still being entered. The pending
            /// index is cleared in every case.
            /// </summary>
            public void AbortLastLeader()
            {
                if (!PointsReady)
                    if (_lastLLIndex >= 0)
                        ((MLeader)Entity).RemoveLeaderLine(_lastLLIndex);
                _lastLLIndex = -1;
            }

            /// <summary>
            /// Removes the last leader line and updates LastPoint. When text entry has started, it
            /// first returns to point entry and drops the pending index.
            /// </summary>
            public void UndoLeader()
            {
                if (PointsReady)
                {
                    PointsReady = false;
                    _lastLLIndex = -1;
                }
                var entity = GetEntity();
                if (_lastLLIndex >= 0)
                {
                    entity.BaseEntity.RemoveLeaderLine(_lastLLIndex);
                    _lastLLIndex = -1;
                }
                else
                {
                    var indexes = entity.GetLeaderLineIndexes();
                    if (indexes.Count > 0)
                    {
                        indexes.Sort();
                        var lastIndex = indexes[indexes.Count - 1];
                        entity.BaseEntity.RemoveLeaderLine(lastIndex);
                    }
                }
                // LastPoint becomes the first vertex of the highest remaining index. It is left
                // unchanged when no lines remain.
                var res = entity.GetLeaderLineIndexes();
                if (res.Count > 0)
                {
                    res.Sort();
                    var lastIndex = res[res.Count - 1];
                    LastPoint = entity.BaseEntity.GetFirstVertex(lastIndex);
                }
            }

            /// <summary>
            /// The count includes any pending, not yet committed leader line.
            /// </summary>
            public int GetPointsCount()
            {
                return GetEntity().GetLeaderLineIndexes().Count;
            }

            public bool PointsReady
            {
                get { return _pointsReady; }
                set { _pointsReady = value; }
            }

            public ArrowHeadType ArrowType
            {
                get { return _arrowType; }
                set { _arrowType = value; }
            }

            public JigPromptPointOptions PromptOptions
            {
                get { return _promptOptions; }
                set { _promptOptions = value; }
            }
        }
    }
}
