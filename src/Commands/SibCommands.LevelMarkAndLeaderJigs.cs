/*
 * Interactive drag jigs for placing annotation objects in the drawing: a level mark, a joint
 * leader built in three picks, two multileader-based leaders with arrowheads, and a break mask.
 * Each jig keeps the points picked so far in its own fields. Sampler reads the cursor and returns
 * NoChange when the point has not moved; Update or WorldDraw then rebuilds the preview from those
 * fields. The level mark and break jigs draw through helper objects and return a finished object
 * from a Get method, while the EntityJig subclasses edit a multileader in place and call SaveXProp
 * after each change. Multistep jigs switch phase through a step counter or the PointsReady flag,
 * which is set between drags.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Telrarex.Entities;
using Telrarex.Styles;
using Entity= Autodesk.AutoCAD.DatabaseServices.Entity;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Ex = System.Exception;
using ObjectIdCollection = Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using OpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using TransactionManager = Autodesk.AutoCAD.DatabaseServices.TransactionManager;
using AcCoreException = Autodesk.AutoCAD.Runtime.Exception;

namespace Telrarex.Commands
{
    /// <summary>
    /// Команды Sib*
    /// </summary>
    public partial class SibCommands
    {
        #region LevelMark / Отметка уровня

        /// <summary>
        /// Previews a level mark in two phases. With Step 0 the cursor sets the insertion point,
        /// shown as a rubber band from the base point. With any other Step the cursor slides the
        /// marker point along the plane's X axis through that insertion point. The shared LevelMark
        /// in _lm is refreshed and drawn on every WorldDraw, and GetLevelMark builds the final
        /// object from the same fields.
        /// </summary>
        private class LevelMarkJig : DrawJig
        {
            /// <summary>
            /// Minimum leg height in drawing units before scaling; a style MinLegElevation at or
            /// below it is replaced by this value when placing the text.
            /// </summary>
            private const double InitSymbolHeight = 8;

            /// <summary>
            /// Fixed point passed in by the caller; the first prompt draws its rubber band from
            /// here.
            /// </summary>
            private Point3d _basePoint;
            private Point3d _insPoint;
            /// <summary>
            /// Marker point at the end of the horizontal leg; each assignment puts it on the X axis
            /// of _plane through _insPoint.
            /// </summary>
            private Point3d _mPoint;
            private Plane _plane;
            /// <summary>
            /// _scale multiplies the default leg length and the text offsets, while _mS is passed
            /// through as the mark's MeasurementScale.
            /// </summary>
            private double _scale;
            private double _mS;

            /// <summary>
            /// Selects the prompt in Sampler; nothing in this class changes it, so it is advanced
            /// through Step between drags.
            /// </summary>
            private int _step = 0;

            /// <summary>
            /// Шаг
            /// </summary>
            public int Step
            {
                get { return _step; }
                set { _step = value; }
            }

            /// <summary>
            /// Preview object, created once in the constructor and updated in place by WorldDraw;
            /// GetLevelMark creates a new mark rather than returning this one.
            /// </summary>
            private LevelMark _lm;

            /// <summary>
            /// Конструктор
            /// </summary>
            public LevelMarkJig(Plane plane, Point3d basePoint, double measurementScale, double scale)
            {
                _mS = measurementScale;

                _scale = scale;

                _plane = plane;

                _basePoint = basePoint;

                _mPoint = new Point3d(0, 0, 0);

                // BaseEntity is read here while _insPoint is still the default origin and _mPoint
                // has just been set to it, so the wrapped multileader starts with its leader at
                // the origin; WorldDraw supplies the real points.
                _lm = new LevelMark(BaseEntity);
                _lm.LoadDefaultsFromStyle();
            }

            /// <summary>
            /// Переопределение срабатывания JIG на создание
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var cs = _plane.GetCoordinateSystem();

                PromptPointResult ppr;

                var ppo = new JigPromptPointOptions
                {
                    UserInputControls = UserInputControls.Accept3dCoordinates
                };

                // Phase 0: the point is picked relative to _basePoint, and the marker point is
                // reset to a default leg of 10 units times _scale along the plane's X axis. For
                // example, scale 2 puts it 20 units to the right of the insertion point.
                if (_step == 0)
                {
                    ppo.BasePoint = _basePoint;
                    ppo.UseBasePoint = true;

                    ppo.Message = Properties.Resources.EnterInsertionPoint;

                    ppr = prompts.AcquirePoint(ppo);

                    // The previous value is kept so that an unmoved cursor returns NoChange and
                    // skips a redraw.
                    Point3d pnt = _insPoint;
                    _insPoint = ppr.Value;

                    _mPoint = _insPoint + cs.Xaxis * 10 * _scale;

                    if (pnt.IsEqualTo(_insPoint))
                        return SamplerStatus.NoChange;
                }
                else
                {
                    // Phase 1: no base point is used. The cursor is projected onto the X axis
                    // through the insertion point, so only the leg length changes.
                    ppo.Message = Properties.Resources.EnterMarkerPoint;

                    ppr = prompts.AcquirePoint(ppo);

                    Point3d pnt = _mPoint;

                    // Projection by dot product: insertion point (0,0,0), X axis (1,0,0) and
                    // cursor (30,7,0) give a dot product of 30 and a marker point of (30,0,0). A
                    // cursor left of the insertion point gives a negative length, and the leg
                    // points left.
                    _mPoint = _insPoint + cs.Xaxis *
                              (_insPoint.GetVectorTo(ppr.Value).
                              DotProduct(cs.Xaxis));

                    if (pnt.IsEqualTo(_mPoint))
                        return SamplerStatus.NoChange;
                }

                if (ppr.Status == PromptStatus.Cancel)
                    return SamplerStatus.Cancel;

                return SamplerStatus.OK;
            }

            /// <summary>
            /// Отрисовка
            /// </summary>
            protected override bool WorldDraw(WorldDraw draw)
            {
                // Copies the jig's current points and scales into the shared preview mark before
                // drawing it, so each redraw shows the latest sample.
                CoordinateSystem3d cs = _plane.GetCoordinateSystem();

                _lm.BasePoint = _basePoint;
                _lm.OverallScale = _scale;
                _lm.InsertionPoint = _insPoint;
                _lm.MeasurementScale = _mS;

                var levelMarkStyle = StyleManager.GetDefaultStyle(typeof(LevelMark)) as ILevelMarkStyle;

                // Text sits above the marker point by the larger of InitSymbolHeight and the
                // style's MinLegElevation, times _scale. A style value of 5 with scale 2 gives 8×2
                // = 16 units; a value of 12 gives 24.
                if (levelMarkStyle.MinLegElevation <= InitSymbolHeight)
                    _lm.TextPosition = _mPoint + cs.Yaxis * InitSymbolHeight * _scale;
                else
                    _lm.TextPosition = _mPoint + cs.Yaxis * levelMarkStyle.MinLegElevation * _scale;

                // LeaderPoint and TextPosition differ only along the plane's Y axis, so the leg
                // from the marker point to the text is vertical in the plane.
                _lm.LeaderPoint = _mPoint;

                _lm.WorldDraw(draw);

                return true;
            }

            /// <summary>
            /// Получить отметку уровня
            /// </summary>
            public LevelMark GetLevelMark(Entity baseEntity)
            {
                // Builds a fresh mark around the supplied entity instead of returning _lm, using
                // the same point and text-height rules as WorldDraw.
                var m = new LevelMark(baseEntity);
                CoordinateSystem3d cs = _plane.GetCoordinateSystem();

                m.BasePoint = _basePoint;
                m.InsertionPoint = _insPoint;
                m.MeasurementScale = _mS;

                var levelMarkStyle = StyleManager.GetDefaultStyle(typeof(LevelMark)) as ILevelMarkStyle;

                if (levelMarkStyle.MinLegElevation <= InitSymbolHeight)
                    m.TextPosition = _mPoint + cs.Yaxis * InitSymbolHeight * _scale;
                else
                    m.TextPosition = _mPoint + cs.Yaxis * levelMarkStyle.MinLegElevation * _scale;

                m.LeaderPoint = _mPoint;

                // Style defaults are loaded after the points are set and before the scale, so
                // OverallScale ends as _scale whatever the style load assigns.
                m.LoadDefaultsFromStyle();

                // Для того, чтобы получить правильные габариты
                m.OverallScale = _scale;

                return m;
            }

            /// <summary>
            /// Базовый объект
            /// </summary>
            public Entity BaseEntity
            {
                get
                {
                    // Builds the annotative multileader the mark wraps. It has one leader line
                    // from the insertion point to the marker point and up to the text point,
                    // horizontal top-of-top text attachment on both sides, and no dogleg or
                    // landing.
                    CoordinateSystem3d cs = _plane.GetCoordinateSystem();
                    var levelMarkStyle = StyleManager.GetDefaultStyle(typeof(LevelMark)) as ILevelMarkStyle;

                    Point3d lePnt, tPnt;
                    // Same height rule as WorldDraw, but the offset here is not multiplied by
                    // _scale: a style value of 5 gives 8 units above the marker point at any
                    // scale.
                    if (levelMarkStyle.MinLegElevation <= InitSymbolHeight)
                    {
                        lePnt = _mPoint + cs.Yaxis * InitSymbolHeight;

                    }
                    else
                    {
                        lePnt = _mPoint + cs.Yaxis * levelMarkStyle.MinLegElevation;
                    }

                    tPnt = _mPoint;

                    var ml = new MLeader();
                    ml.SetDatabaseDefaults();
                    ml.Annotative = AnnotativeStates.True;
                    ml.ContentType = ContentType.MTextContent;

                    // The MText gets only database defaults and a location at the top of the
                    // vertical leg; the text height is set on the multileader.
                    using (var mt = new MText())
                    {
                        mt.SetDatabaseDefaults();
                        mt.Location = lePnt;

                        ml.MText = mt;
                        ml.TextHeight = 3.5;
                    }
                    ml.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;

                    ml.EnableDogleg = false;

                    ml.EnableLanding = false;

                    ml.SetTextAttachmentType(
                        TextAttachmentType.AttachmentTopOfTop,
                        LeaderDirectionType.LeftLeader);
                    ml.SetTextAttachmentType(
                        TextAttachmentType.AttachmentTopOfTop,
                        LeaderDirectionType.RightLeader);

                    ml.DoglegLength = 0.0;

                    // Vertex order gives an L-shaped leader: the insertion point first, then the
                    // marker point, then the leg top, so the last segment is vertical in the
                    // plane.
                    int li = ml.AddLeader();
                    int lli = ml.AddLeaderLine(li);
                    ml.AddFirstVertex(lli, _insPoint);
                    ml.AddLastVertex(lli, tPnt);
                    ml.AddLastVertex(lli, lePnt);
                    // Puts the leader in the same plane the jig uses for its X and Y axes.
                    ml.SetPlane(_plane);

                    return ml;
                }
            }
        }

        #endregion

        #region Dead Joint / Мертвый узел

        private partial class DeadJointJig : EntityJig
        {
            /// <summary>
            /// Runs three drags on the same jig, setting m_step to 0, 1 and 2 before each one. It
            /// returns the first result that is not OK without adding anything to the drawing; only
            /// after all three picks succeed is the multileader appended to the current space.
            /// </summary>
            public PromptResult Construct(Editor editor)
            {
                m_step = 0;
                PromptResult pr = editor.Drag(this);
                if (pr.Status != PromptStatus.OK)
                    return pr;

                // Between the first and second pick the multileader gets its MText content. Text
                // height and style come from m_joint, and the normal comes from the leader's own
                // plane, so the text lies in that plane.
                using (MText mText = new MText())
                {
                    mText.SetDatabaseDefaults();
                    m_mleader.Annotative = AnnotativeStates.True;
                    mText.TextHeight = m_joint.TextHeight;
                    mText.TextStyleId = m_joint.TextStyle;
                    Plane plane = m_mleader.GetPlane();
                    mText.Normal = plane.Normal;
                    m_mleader.MText = mText;
                    m_mleader.TextAttachmentType = TextAttachmentType.AttachmentMiddle;
                }
                m_joint.TextStyleName = "GOST-2.304_Type-B";
                m_step = 1;
                pr = editor.Drag(this);
                if (pr.Status != PromptStatus.OK)
                    return pr;

                m_step = 2;
                pr = editor.Drag(this);
                if (pr.Status != PromptStatus.OK)
                    return pr;

                Document doc = editor.Document;
                Database db = doc.Database;
                TransactionManager tm = doc.TransactionManager;

                // Current space is opened for write through the document's transaction manager, so
                // this runs inside the caller's top transaction. AddNewlyCreatedDBObject registers
                // the new leader with that transaction, and QueueForGraphicsFlush requests a
                // screen update.
                var btr = (BlockTableRecord)tm.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false);
                btr.AppendEntity(m_mleader);
                tm.AddNewlyCreatedDBObject(m_mleader, true);
                tm.QueueForGraphicsFlush();

                return pr;
            }

            /// <summary>
            /// Routes each sample to the edit for the current pick; a step outside 0 to 2 makes no
            /// change and reports false.
            /// </summary>
            protected override bool Update()
            {
                if (m_step == 0)
                    return SetFirstPoint();

                if (m_step == 1)
                    return SetSecondPoint();

                if (m_step == 2)
                    return SetThirdPoint();

                return false;
            }

            /// <summary>
            /// Each step asks for one point with its own prompt. All three go through GetPoint,
            /// which stores the point in m_pt for Update.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                if (m_step == 0)
                    return GetPoint(prompts, Properties.Resources.SelectFirstPoint);
                if (m_step == 1)
                    return GetPoint(prompts, Properties.Resources.SelectSecondPoint);
                if (m_step == 2)
                    return GetPoint(prompts, Properties.Resources.SelectThirdPoint);

                return SamplerStatus.OK;
            }

            private SamplerStatus GetPoint(JigPrompts prompts, string prompt)
            {
                PromptPointResult pr = prompts.AcquirePoint(prompt);
                // Exact comparison with the last stored point. Because m_pt carries over between
                // steps, the first sample of a new step at the previous pick's position returns
                // NoChange.
                if (pr.Value == m_pt)
                    return SamplerStatus.NoChange;

                m_pt = pr.Value;
                return SamplerStatus.OK;
            }

            private bool SetFirstPoint()
            {
                MLeader ml = m_mleader;
                if (ml.LeaderCount == 0)
                    ml.AddLeader();

                if (ml.LeaderLineCount == 0)
                {
                    ml.AddLeaderLine(0);
                    ml.AddFirstVertex(0, m_pt);
                    ml.AddLastVertex(0, m_pt);
                }
                else
                {
                    ml.SetFirstVertex(0, m_pt);
                    ml.SetLastVertex(0, m_pt);
                }

                m_joint.SaveXProp();
                return true;
            }

            /// <summary>
            /// Stretches the line from the fixed first vertex to the cursor; it returns false
            /// without change if no leader line exists yet.
            /// </summary>
            private bool SetSecondPoint()
            {
                MLeader ml = m_mleader;
                if (ml.LeaderLineCount == 0)
                    return false;

                ml.SetLastVertex(0, m_pt);
                m_joint.SaveXProp();

                return true;
            }

            private bool SetThirdPoint()
            {
                MLeader ml = m_mleader;
                if (ml.LeaderLineCount == 0)
                    return false;

                // The third point is snapped in the joint's local frame. The second vertex and the
                // cursor are mapped through the inverse transform, the new point takes the
                // cursor's local X with the second vertex's local Y and Z, and it is mapped back.
                // A local second vertex of (5,2,0) and a local cursor of (12,9,0) give (12,2,0), a
                // shelf parallel to the local X axis.
                Transform t = m_joint.GetTransform();

                Point3d o = ml.GetVertex(0, 1);
                Point3d oo = o.TransformBy(t.Inverse);

                Point3d p = m_pt.TransformBy(t.Inverse);

                Point3d c = new Point3d(p.X, oo.Y, oo.Z);
                Point3d pp = c.TransformBy(t.Direct);

                // A two-vertex line means this is the first sample of the step, so the third
                // vertex is added once and moved on later samples.
                int leaderVertexCnt = ml.VerticesCount(0);
                if (leaderVertexCnt == 2)
                    ml.AddLastVertex(0, pp);
                else
                    ml.SetLastVertex(0, pp);

                m_joint.SaveXProp();
                return true;
            }
        }

        #endregion

        #region StageLeader / Пиктограмма, указующая предупреждающие на вышерасположенные этажи

        /// <summary>
        /// Edits the supplied multileader in place through a StageLeader wrapper, which GetEntity
        /// creates anew on each call. While PointsReady is false, each sample places a leader
        /// line's start at the cursor and keeps the contents just below it. Once PointsReady is
        /// true, the cursor moves the contents instead.
        /// </summary>
        private class StageLeaderJig : EntityJig
        {
            private bool _pointsReady;
            private Point3d _lastPoint = Point3d.Origin;
            /// <summary>
            /// Index of the leader line being dragged but not yet committed; -1 means none.
            /// </summary>
            private int _lastLLIndex = -1;
            private JigPromptPointOptions _promptOptions;
            private ArrowHeadType _arrowType = ArrowHeadType.Arrow;

            /// <summary>
            /// Конструктор
            /// </summary>
            public StageLeaderJig(MLeader ml) : base(ml)
            {
            }

            /// <summary>
            /// Мультивыноска
            /// </summary>
            public StageLeader GetEntity()
            {
                return new StageLeader(Entity);
            }

            /// <summary>
            /// Последняя точка
            /// </summary>
            public Point3d LastPoint
            {
                get { return _lastPoint; }
                set { _lastPoint = value; }
            }

            /// <summary>
            /// Закрепить последнюю из линий выноски
            /// </summary>
            /// <returns>Индекс закрепленной линии выноски</returns>
            public int CommitLastLeader()
            {
                // Returns the dragged line's index and clears it. When it is the only line, the
                // leader plane is rebased so its origin is at the line's start, keeping the axes.
                // The start vertex and text location are read first and written back after
                // SetPlane, so both end where they were.
                int res = _lastLLIndex;
                _lastLLIndex = -1;

                if (res >= 0 && GetPointsCount() == 1)
                {
                    var myml = Entity as MLeader;
                    var cs = myml.GetPlane().GetCoordinateSystem();
                    Point3d pt = myml.GetFirstVertex(res);
                    Point3d pp = myml.TextLocation;
                    myml.SetPlane(new Plane(pt, cs.Xaxis, cs.Yaxis));
                    myml.SetFirstVertex(res, pt);
                    myml.TextLocation = pp;
                }

                return res;
            }

            /// <summary>
            /// Проверка граничных условий и удаление последней линии выноски при необходимости
            /// </summary>
            public void AbortLastLeader()
            {
                // Only an uncommitted line from the point-placing phase is removed; in the
                // contents phase nothing is deleted.
                if (!PointsReady && _lastLLIndex >= 0)
                    ((MLeader)Entity).RemoveLeaderLine(_lastLLIndex);

                _lastLLIndex = -1;
            }

            /// <summary>
            /// Вернуться на одну точку назад
            /// </summary>
            public void UndoLeader()
            {
                // Undo from the contents phase first returns to point placing and forgets the
                // dragged index, so the removal below takes the highest-index line.
                if (PointsReady)
                {
                    PointsReady = false;
                    _lastLLIndex = -1;
                }

                var sl = GetEntity();

                if (_lastLLIndex >= 0)
                {
                    sl.BaseEntity.RemoveLeaderLine(_lastLLIndex);
                    _lastLLIndex = -1;
                }
                else
                {
                    // With no dragged line, the line with the largest index is removed; a leader
                    // with no lines is left as it is.
                    List<int> indexes = sl.GetLeaderLineIndexes();
                    if (indexes.Count > 0)
                    {
                        indexes.Sort();
                        int index = indexes[indexes.Count - 1];
                        sl.BaseEntity.RemoveLeaderLine(index);
                    }
                }

                // LastPoint moves to the start of the highest-index remaining line so the next
                // drag continues from there; with none left it keeps its value.
                List<int> lastIndexes = sl.GetLeaderLineIndexes();
                if (lastIndexes.Count > 0)
                {
                    lastIndexes.Sort();
                    int index = lastIndexes[lastIndexes.Count - 1];
                    LastPoint = sl.BaseEntity.GetFirstVertex(index);
                }
            }

            /// <summary>
            /// Получить количество точек мультивыноски
            /// </summary>
            public int GetPointsCount()
            {
                // Counts the multileader's leader lines through the wrapper; CommitLastLeader
                // treats a count of 1 as the first line.
                return GetEntity().GetLeaderLineIndexes().Count;
            }

            /// <summary>
            /// Ready?
            /// </summary>
            public bool PointsReady
            {
                get { return _pointsReady; }
                set { _pointsReady = value; }
            }

            /// <summary>
            /// Тип стрелки в начале выноски
            /// </summary>
            public ArrowHeadType ArrowType
            {
                get { return _arrowType; }
                set { _arrowType = value; }
            }

            /// <summary>
            /// Опции запросов точки
            /// </summary>
            public JigPromptPointOptions PromptOptions
            {
                get { return _promptOptions; }
                set { _promptOptions = value; }
            }

            /// <summary>
            /// Обновить объект
            /// </summary>
            protected override bool Update()
            {
                StageLeader sl = GetEntity();

                if (PointsReady)
                {
                    //  Смещаем содержимое только при закреплении, в этом случае дополнительных проверок
                    //  на стадии драга следать не нужно.
                    sl.AdjustContentsAttachment(sl.ConnectionPoint - LastPoint, new Vector3d());
                    sl.ContentsPosition = LastPoint;
                    sl.SaveXProp();
                }
                else
                {
                    // The index is re-read from the first existing leader line on each sample.
                    // When a line exists, its first vertex follows the cursor; a new line is added
                    // only when none exists.
                    _lastLLIndex = sl.GetFirstLeaderLineIndex();
                    if (_lastLLIndex < 0)
                    {
                        _lastLLIndex = sl.BaseEntity.AddLeaderLine(LastPoint);
                    }
                    else
                    {
                        sl.BaseEntity.SetFirstVertex(_lastLLIndex, LastPoint);
                    }

                    // Contents sit 1.5 arrowhead sizes from the cursor along the plane's negative
                    // Y axis: an arrowhead size of 4 puts them 6 units below LastPoint.
                    double offset = sl.ArrowHeadSize * 1.5;
                    Vector3d unitVec =
                        new Vector3d(
                            sl.BaseEntity.GetPlane(), -Vector2d.YAxis).GetNormal();

                    sl.ContentsPosition = LastPoint - unitVec * offset;
                    sl.SaveXProp();
                }

                return true;
            }

            /// <summary>
            /// Семплер. Для захвата точки.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                // A non-OK prompt removes the uncommitted line through AbortLastLeader, and the
                // method still returns OK.
                PromptPointResult ppr = prompts.AcquirePoint(PromptOptions);
                if (ppr.Status == PromptStatus.OK)
                {
                    // An unmoved cursor returns NoChange, so Update is not called.
                    if (LastPoint == ppr.Value)
                        return SamplerStatus.NoChange;

                    LastPoint = ppr.Value;
                }
                else
                {
                    AbortLastLeader();
                }

                return SamplerStatus.OK;
            }
        }

        #endregion

        #region CrestedLeader

        /// <summary>
        /// Uses the same point and contents phases as StageLeaderJig, but the dragged line is
        /// tracked by its stored index. Each committed line therefore stays, and the next sample
        /// adds a new one. Contents are offset along the leader direction, and the crest and leader
        /// angles are written straight to the entity through their properties.
        /// </summary>
        private class CrestedLeaderJig : EntityJig
        {
            private bool _pointsReady;
            private Point3d _lastPoint = Point3d.Origin;
            private int _lastLLIndex = -1;
            private JigPromptPointOptions _promptOptions;
            private ArrowHeadType _arrowType = ArrowHeadType.Arrow;
            /// <summary>
            /// Starting value only; LeadersDirection on the entity changes only when the
            /// LeaderAngle setter runs.
            /// </summary>
            private AngleConstraint _leaderAngle = AngleConstraint.Degrees045;

            /// <summary>
            /// Конструктор
            /// </summary>
            public CrestedLeaderJig(MLeader ml) : base(ml)
            {
            }

            /// <summary>
            /// Мультивыноска
            /// </summary>
            public CrestedLeader GetEntity()
            {
                return new CrestedLeader(Entity);
            }

            /// <summary>
            /// Последняя точка
            /// </summary>
            public Point3d LastPoint
            {
                get { return _lastPoint; }
                set { _lastPoint = value; }
            }

            /// <summary>
            /// Закрепить последнюю из линий выноски
            /// </summary>
            /// <returns>Индекс закрепленной линии выноски</returns>
            public int CommitLastLeader()
            {
                int res = _lastLLIndex;
                _lastLLIndex = -1;

                // As in StageLeaderJig, the first committed line moves the plane origin to its
                // start, and its start vertex and text location are restored after SetPlane.
                if (res >= 0 && GetPointsCount() == 1)
                {
                    var myml = Entity as MLeader;
                    var cs = myml.GetPlane().GetCoordinateSystem();
                    Point3d pt = myml.GetFirstVertex(res);
                    Point3d pp = myml.TextLocation;
                    myml.SetPlane(new Plane(pt, cs.Xaxis, cs.Yaxis));
                    myml.SetFirstVertex(res, pt);
                    myml.TextLocation = pp;
                }

                return res;
            }

            /// <summary>
            /// Проверка граничных условий и удаление последней линии выноски при необходимости
            /// </summary>
            public void AbortLastLeader()
            {
                if (!PointsReady && _lastLLIndex >= 0)
                    ((MLeader)Entity).RemoveLeaderLine(_lastLLIndex);

                _lastLLIndex = -1;
            }

            /// <summary>
            /// Вернуться на одну точку назад
            /// </summary>
            public void UndoLeader()
            {
                // Undo does nothing in the contents phase. Otherwise it drops the dragged line,
                // or, if none is pending, the line with the largest index.
                if (PointsReady)
                    return;

                if (_lastLLIndex >= 0)
                {
                    ((MLeader)Entity).RemoveLeaderLine(_lastLLIndex);
                    _lastLLIndex = -1;
                }
                else
                {
                    CrestedLeader cl = GetEntity();
                    List<int> indexes = cl.GetLeaderLineIndexes();
                    if (indexes.Count > 0)
                    {
                        indexes.Sort();
                        int index = indexes[indexes.Count - 1];
                        cl.BaseEntity.RemoveLeaderLine(index);
                    }
                }
            }

            /// <summary>
            /// Получить количество точек мультивыноски
            /// </summary>
            public int GetPointsCount()
            {
                return GetEntity().GetLeaderLineIndexes().Count;
            }

            /// <summary>
            /// Ready?
            /// </summary>
            public bool PointsReady
            {
                get { return _pointsReady; }
                set { _pointsReady = value; }
            }

            /// <summary>
            /// Угол излома полки в радианах
            /// </summary>
            public double CrestAngle
            {
                // Reads and writes CrestDirection on a fresh wrapper; the setter calls SaveXProp
                // so the value is stored on the multileader.
                get { return GetEntity().CrestDirection; }
                set
                {
                    CrestedLeader cl = GetEntity();
                    cl.CrestDirection = value;
                    cl.SaveXProp();
                }
            }

            /// <summary>
            /// Угол полки выноски в радианах
            /// </summary>
            public AngleConstraint LeaderAngle
            {
                get { return _leaderAngle; }
                set
                {
                    _leaderAngle = value;

                    CrestedLeader cl = GetEntity();
                    double angle = cl.LeadersDirection;
                    // Each named constraint maps to a fixed angle in radians; any other enum value
                    // keeps the entity's current LeadersDirection.
                    switch (_leaderAngle)
                    {
                        case AngleConstraint.Degrees015:
                            angle = 15 * Math.PI / 180; // 0.261799
                            break;
                        case AngleConstraint.Degrees030:
                            angle = 30 * Math.PI / 180; // 0.523599 
                            break;
                        case AngleConstraint.Degrees045:
                            angle = 45 * Math.PI / 180; // 0.785398 
                            break;
                        case AngleConstraint.Degrees060:
                            angle = 60 * Math.PI / 180; // 1.047198 
                            break;
                        case AngleConstraint.Degrees090:
                            angle = 90 * Math.PI / 180; // 1.570796 
                            break;
                        case AngleConstraint.DegreesHorz:
                            angle = 0; // 0
                            break;
                    }
                    cl.LeadersDirection = angle;
                    cl.SaveXProp();
                }
            }

            /// <summary>
            /// Тип стрелки в начале выноски
            /// </summary>
            public ArrowHeadType ArrowType
            {
                get { return _arrowType; }
                set { _arrowType = value; }
            }

            /// <summary>
            /// Опции запросов точки
            /// </summary>
            public JigPromptPointOptions PromptOptions
            {
                get { return _promptOptions; }
                set { _promptOptions = value; }
            }

            /// <summary>
            /// Обновить объект
            /// </summary>
            protected override bool Update()
            {
                CrestedLeader cl = GetEntity();

                if (PointsReady)
                {
                    // In the contents phase the cursor point goes to MoveContentsSmart, and no
                    // leader line is touched.
                    cl.MoveContentsSmart(LastPoint);
                    cl.SaveXProp();
                }
                else
                {
                    // The first sample after a commit or abort adds a line starting at the cursor;
                    // later samples move that line's first vertex.
                    if (_lastLLIndex < 0)
                    {
                        _lastLLIndex = cl.BaseEntity.AddLeaderLine(LastPoint);
                    }
                    else
                    {
                        cl.BaseEntity.SetFirstVertex(_lastLLIndex, LastPoint);
                    }

                    // Contents sit 1.5 arrowhead sizes from the cursor along the leader direction
                    // in the plane. An arrowhead size of 2 at 45 degrees puts them 3 units away,
                    // about 2.12 along X and 2.12 along Y.
                    double offset = cl.ArrowHeadSize * 1.5;
                    Vector3d unitVec = new Vector3d(cl.BaseEntity.GetPlane(), Vector2d.XAxis.RotateBy(cl.LeadersDirection));
                    cl.ContentsPosition = LastPoint + unitVec * offset;
                    cl.SaveXProp();
                }

                return true;
            }

            /// <summary>
            /// Семплер. Для захвата точки.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                // Same sampling rules as StageLeaderJig: an unmoved point returns NoChange, and a
                // non-OK prompt aborts the dragged line but returns OK.
                PromptPointResult ppr = prompts.AcquirePoint(PromptOptions);
                if (ppr.Status == PromptStatus.OK)
                {
                    if (LastPoint == ppr.Value)
                        return SamplerStatus.NoChange;

                    LastPoint = ppr.Value;
                }
                else
                {
                    AbortLastLeader();
                }

                return SamplerStatus.OK;
            }
        }

        #endregion

        #region Breaking / Обрыв

        private partial class BreakingJig : DrawJig
        {
            /// <summary>
            /// _step selects the phase; _insPnt is the fixed first corner, and _secPnt and _skewPnt
            /// are the other corner inputs read by BaseEntity.
            /// </summary>
            private int _step;
            private Point3d _insPnt;
            private Point3d _secPnt;
            private Point3d _skewPnt;

            private BreakingType _type;
            private BreakingLines _lines;
            private BreakingMaskingType _maskingType;
            private double _scale;

            private Plane _plane;

            /// <summary>
            /// Шаг
            /// </summary>
            public int Step
            {
                get { return _step; }
                set { _step = value; }
            }

            /// <summary>
            /// Конструктор
            /// </summary>
            public BreakingJig(Point3d insertionPoint, BreakingType type, BreakingLines lines,
                BreakingMaskingType maskingType, double scale, Plane plane)
            {
                _step = 0;
                _insPnt = insertionPoint;

                _type = type;
                _lines = lines;
                _maskingType = maskingType;
                _scale = scale;

                _plane = plane;
            }

            /// <summary>
            /// Базовый объект
            /// </summary>
            public Entity BaseEntity
            {
                get
                {
                    // Builds the preview mask as a closed four-corner wipeout in plane
                    // coordinates, with the fourth corner completing a parallelogram.
                    Wipeout wo = new Wipeout();

                    Point2dCollection ptcoll = new Point2dCollection(5);

                    // Расчёт на хаотично выбранные точки
                    Point2d p1 = _insPnt.Convert2d(_plane);
                    Point2d p2 = _secPnt.Convert2d(_plane);
                    Point2d p3 = _skewPnt.Convert2d(_plane);

                    // Для центрального обрезания точки необходимо
                    // расположить следующим образом
                    if (_maskingType == BreakingMaskingType.Outer)
                    {
                        // For outer masking the skew point is ignored, and the second point
                        // becomes the opposite corner of a rectangle aligned with the plane axes:
                        // p1 (0,0) and a second point (10,4) give p2 (0,4) and p3 (10,4).
                        p3 = _secPnt.Convert2d(_plane);
                        p2 = new Point2d(p1.X, p3.Y);
                    }

                    // The fourth corner is p3 + (p1 − p2). For the outer example it is (10,0);
                    // with p1 (0,0), p2 (10,0) and p3 (12,3) it is (2,3), a parallelogram.
                    Point2d p4 = p3 + p2.GetVectorTo(p1);

                    ptcoll.Add(p1);
                    ptcoll.Add(p2);
                    ptcoll.Add(p3);
                    ptcoll.Add(p4);
                    // The first point is repeated to close the boundary, giving five entries.
                    ptcoll.Add(p1);

                    // Boundary points are in _plane coordinates, and the plane normal is passed
                    // with them.
                    wo.SetFrom(ptcoll, _plane.Normal);

                    return wo;
                }
            }

            /// <summary>
            /// Получить обрыв
            /// </summary>
            public Breaking GetBreakingEntity(Entity baseEntity)
            {
                // Wraps the given entity and applies the jig's type, line and masking settings
                // before OverallScale is assigned.
                var brk = new Breaking(baseEntity);
                brk.Type = _type;
                brk.Lines = _lines;
                brk.MaskingType = _maskingType;
                // OutPoint lies 20 units times _scale beyond FirstPoint, on the line from Skew
                // through FirstPoint. With scale 1 and Skew 5 units below FirstPoint, it is 20
                // units above FirstPoint.
                brk.OutPoint = brk.FirstPoint +
                               (brk.Skew.GetVectorTo(brk.FirstPoint).GetNormal() * 20 * _scale);
                brk.OverallScale = _scale;
                return brk;
            }

            /// <summary>
            /// Получить стиль
            /// </summary>
            private IBreakingStyle GetStyle()
            {
                return StyleManager.Breaking;
            }
        }

        #endregion
    }
}
