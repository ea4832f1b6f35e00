/*
 * Wraps an MLeader as a construction mark: a straight leader from the first vertex to the second,
 * an optional extension line, and up to two text lines centred above and below it. Geometry lives
 * in the MLeader's first two vertices plus the EndOffset and FromEnd fields, which say how far the
 * leader runs past the end or back past the start. Drawing goes WorldDraw → Explode →
 * GenerateTextEntities, and the text box saved there is then read by DrawMask. Grip editing
 * reverses the same maths: SetTextOffset turns a dragged middle grip back into EndOffset and
 * FromEnd. Text placement works in the leader's plane frame built by GetTransform and
 * GetTextTransformContext, so both directions must use the same transform.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

using Telrarex.GripPoints;
using Telrarex.Helpers;
using Telrarex.Styles;

using Exception = System.Exception;

namespace Telrarex.Entities
{
    /// <summary>
    /// Специальный прокси-объект линейной выноски-отметки.
    /// </summary>
    public class LineConstructionMark : TextualLeader, ILineConstructionMark
    {
        /// <summary>
        /// Extra length of the leader beyond its base segment, in the unscaled plane units of the
        /// text frame. NaN means no offset has been set: Explode then draws only the base line, and
        /// no extension, because NaN &gt; 0 is false.
        /// </summary>
        private double m_endOffset = double.NaN;
        /// <summary>
        /// Gap between the text block and the leader's far end. It starts at 1.5, the same default
        /// the XProperty attribute on HorizontalTextOffset gives.
        /// </summary>
        private double m_horizOffset = 1.5;
        /// <summary>
        /// True when EndOffset is measured forward from the end vertex, false when it is measured
        /// backward from the start vertex.
        /// </summary>
        private bool m_fromEnd = true;
        /// <summary>
        /// Overall scale divided by the current annotation scale, recomputed by UpdateCurrentScale
        /// on each Explode.
        /// </summary>
        private double _currentScale = 1.0;

        /// <summary>
        /// Bounding box of the generated text in the text frame before rotation. It is written by
        /// GenerateTextEntities and read by DrawMask.
        /// </summary>
        private Extents3d m_BB;
        /// <summary>
        /// Matrix that carries m_BB into world coordinates. It is the text transform of the same
        /// GenerateTextEntities run that set m_BB.
        /// </summary>
        private Matrix3d m_tr;
        /// <summary>
        /// The integer values of these members become the grip Ids, so their order fixes the Id
        /// each grip gets.
        /// </summary>
        private enum GripPoint { Start, Middle, End }

        /// <summary>
        /// Создание экземпляра.
        /// </summary>
        public LineConstructionMark(Entity acadEnt)
            : base(acadEnt)
        {
            // The constructors that take an entity all call OnProperty before anything else.
            OnProperty();
        }

        /// <summary>
        /// Создание экземпляра с регистрацией овэррула.
        /// </summary>
        /// <param name="acadEnt">Обертываемый объект.</param>
        /// <param name="overrule">Оверрул.</param>
        public LineConstructionMark(Entity acadEnt, Overrule overrule)
            : base(acadEnt, overrule)
        {
            OnProperty();
        }

        /// <summary>
        /// Создание экземпляра с инициализацией
        /// параметров стиля.
        /// </summary>
        /// <param name="acadEnt">Обертываемый объект.</param>
        /// <param name="initFromStyle">Признак инициализации параметров 
        /// соответствующего стиля.</param>
        public LineConstructionMark(Entity acadEnt, bool initFromStyle)
            : base(acadEnt)
        {
            OnProperty();
            // Any exception while the style is applied is caught and discarded, so construction
            // always completes.
            try
            {
                if (initFromStyle)
                {
                    InitDefaultStyle();
                    LoadDefaultsFromStyle();
                    // The MText gets the style's text style and height, plus contents holding the
                    // MText paragraph code \P, so the two text parts start as separate paragraphs.
                    using (MText m_text = BaseEntity.MText)
                    {
                        m_text.TextStyleId = TextStyle;
                        m_text.Height = TextHeight;
                        m_text.Contents = @"1\P2";
                        // The edited MText is written back through the BaseEntity.MText setter
                        // before it is disposed at the end of the using block.
                        BaseEntity.MText = m_text;
                    }
                    // Persists the values just loaded from the style.
                    SaveXProp();
                }
            }
            catch (Exception)
            {
            }
        }

        #region ILineConstructionMark Members

        /// <summary>
        /// Имя объекта.
        /// </summary>
        public override string EntityName
        {
            get
            {
                return Properties.Resources.LineConstructionMark;
            }
        }

        /// <summary>
        /// Основной текст выноски.
        /// </summary>
        public string MainText
        {
            // Both text properties read through Get2TextParts. Index 0 is the main part and index
            // 1 the secondary part.
            get
            {
                return (Get2TextParts())[0];
            }
            set
            {
                // Setting one part reads the other one first and then writes both together, so the
                // part that was not assigned is kept.
                Set2TextParts(value, SecondaryText);
            }
        }

        /// <summary>
        /// Вторичный текст выноски.
        /// </summary>
        public string SecondaryText
        {
            get
            {
                return (Get2TextParts())[1];
            }
            set
            {
                Set2TextParts(MainText, value);
            }
        }

        /// <summary>
        /// Сдвиг текста по горизонтали относительно
        /// вертикальной выносной линии.
        /// </summary>
        [XProperty(1040, 1.5)]
        public double HorizontalTextOffset
        {
            get
            {
                return m_horizOffset;
            }
            set
            {
                // Negative values are ignored silently and the old offset is kept.
                if (value >= 0)
                {
                    m_horizOffset = value;
                }
            }
        }

        /// <summary>
        /// Unlike HorizontalTextOffset, the setter takes any value, including negative values and
        /// NaN.
        /// </summary>
        [XProperty(1040, double.NaN)]
        internal double EndOffset
        {
            get
            {
                return m_endOffset;
            }
            set
            {
                m_endOffset = value;
            }
        }

        /// <summary>
        /// Whether EndOffset is measured from the end or from the start is stored next to the
        /// offset itself.
        /// </summary>
        [XProperty(1071, true)]
        internal bool FromEnd
        {
            get
            {
                return m_fromEnd;
            }
            set
            {
                m_fromEnd = value;
            }
        }
        #endregion

        /// <summary>
        /// Distance along the leader from the start to the text block, which is EndOffset minus the
        /// horizontal gap.
        /// </summary>
        private double TextBlockOffset
        {
            get
            {
                return EndOffset - HorizontalTextOffset;
            }
        }

        /// <summary>
        /// Unit vector from the second vertex back to the first. When the two coincide it falls
        /// back to -X, so callers always get a usable direction.
        /// </summary>
        private Vector3d LeaderDir
        {
            get
            {
                MLeader mLeader = BaseEntity;
                Point3d start = mLeader.GetFirstVertex(0);
                Point3d end = mLeader.GetVertex(0, 1);
                Vector3d inverse = start - end;
                if (inverse.IsZeroLength())
                {
                    return new Vector3d(-1, 0, 0);
                }
                double length = inverse.Length;
                return new Vector3d(inverse.X / length, inverse.Y / length, inverse.Z / length);
            }
        }

        /// <summary>
        /// World length of the base segment. With a single vertex, EndPoint returns that same
        /// vertex, so the length is 0.
        /// </summary>
        private double BaseLength
        {
            get
            {
                Point3d start = StartPoint;
                Point3d end = EndPoint;
                return (end - start).Length;
            }
        }

        /// <summary>
        /// LeaderDir points from the end toward the start, so subtracting it moves forward along
        /// the leader. Example: a start at (0,0), an end at (10,0), EndOffset 5 and a gap 1.5 give
        /// (3.5,0).
        /// </summary>
        private Point3d TextBlockPosition
        {
            get
            {
                Point3d start = StartPoint;
                return start - LeaderDir * TextBlockOffset;
            }
        }

        /// <summary>
        /// World position of the middle grip: the point on the leader line under the centre of the
        /// text block. It matches textBlockMidOffset in GenerateTextEntities because both subtract
        /// the same half width plus gap from EndOffset.
        /// </summary>
        private Point3d MiddlePoint
        {
            get
            {
                TrContext context = GetTextTransformContext();

                double textMidOffset = GetTextMidOffset(context);
                // Example: EndOffset 3 with a measured offset of 3.5 gives -0.5, so the grip sits
                // half a unit before the end vertex when FromEnd is true.
                double num = m_endOffset - textMidOffset;
                Point3d end = m_fromEnd
                                  ? context.end + context.vDir * num
                                  : context.start - context.vDir * num;
                Point3d point3d = end.TransformBy(context.transform.Direct);
                return point3d;
            }
        }

        /// <summary>
        /// The first vertex of leader 0. With no vertices it reads as the origin, and writes are
        /// ignored.
        /// </summary>
        internal Point3d StartPoint
        {
            get
            {
                MLeader mLeader = BaseEntity;
                int num = mLeader.VerticesCount(0);
                if (num == 0)
                {
                    return new Point3d();
                }
                Point3d vertex = mLeader.GetVertex(0, 0);
                return vertex;
            }
            set
            {
                MLeader mLeader = BaseEntity;
                int num = mLeader.VerticesCount(0);
                if (num < 1)
                {
                    return;
                }
                mLeader.SetVertex(0, 0, value);
            }
        }

        /// <summary>
        /// The second vertex of leader 0. With only one vertex the getter returns the first vertex,
        /// and the setter does nothing unless there are at least two.
        /// </summary>
        private Point3d EndPoint
        {
            get
            {
                MLeader mLeader = BaseEntity;
                int num = mLeader.VerticesCount(0);
                if (num < 2)
                {
                    if (num == 0)
                    {
                        return new Point3d();
                    }
                    return mLeader.GetVertex(0, 0);
                }
                Point3d vertex = mLeader.GetVertex(0, 1);
                return vertex;
            }
            set
            {
                MLeader mLeader = BaseEntity;
                int num = mLeader.VerticesCount(0);
                if (num < 2)
                {
                    return;
                }
                mLeader.SetVertex(0, 1, value);
            }
        }

        /// <summary>
        /// World position where the leader ends, including the extension. The offset is applied in
        /// the unscaled text frame and then mapped by the direct transform, so its world length is
        /// EndOffset times OverallScale.
        /// </summary>
        private Point3d LeaderEndPoint
        {
            get
            {
                TrContext context = GetTextTransformContext();

                double mEndOffset = m_endOffset;
                Point3d end = m_fromEnd
                                  ? context.end + context.vDir * mEndOffset
                                  : context.start - context.vDir * mEndOffset;
                Point3d point3d = end.TransformBy(context.transform.Direct);
                return point3d;
            }
        }

        /// <summary>
        /// Angle in the XY plane of the segment from the first vertex to the second, from Atan2, so
        /// it lies in (-π, π].
        /// </summary>
        private double LeaderRotation
        {
            get
            {
                MLeader mLeader = BaseEntity;
                Point3d point3d = mLeader.GetFirstVertex(0);
                Point3d vertex = mLeader.GetVertex(0, 1);
                Vector3d dir = vertex - point3d;
                double num = Math.Atan2(dir.Y, dir.X);
                return num;
            }
            set
            {
                MLeader mLeader = BaseEntity;
                Point3d firstVertex = mLeader.GetFirstVertex(0);
                Point3d vertex = mLeader.GetVertex(0, 1);
                // The setter keeps the segment length and the first vertex and rotates the second
                // vertex in the XY plane around the first. The new direction has Z = 0, so any Z
                // difference is dropped.
                double length = (vertex - firstVertex).Length;
                Vector3d vector3d = new Vector3d(Math.Cos(value), Math.Sin(value), 0);
                vertex = firstVertex + (vector3d * length);
                mLeader.SetVertex(0, 1, vertex);
            }
        }

        /// <summary>
        /// Leader length past the start: -EndOffset when FromEnd is true, otherwise EndOffset plus
        /// the base length. GetMidOffset uses it.
        /// </summary>
        private double TextOffset
        {
            get
            {
                if (m_fromEnd)
                {
                    return -m_endOffset;
                }
                return m_endOffset + BaseLength;
            }
        }

        /// <summary>
        /// Получает уникальный идентификатор конечного
        /// класса объекта. 
        /// </summary>
        public override Guid GetClassID()
        {
            // A constant GUID, so every instance reports the same class identifier.
            return new Guid("{2064F2D5-984D-4360-9E94-2AE53B40A7C5}");
        }

        #region Overrides of ProxyEntity

        /// <summary>
        /// Отрисовка объекта.
        /// </summary>
        /// <param name="wd">Объект трёхмерной примитивной графики  AutoCAD</param>
        /// <returns>Всегда True.</returns>
        public override bool WorldDraw(WorldDraw wd)
        {
            //explode this object into temporary entities for drawing,
            //they are disposed of afterwards
            bool maskBackground = MaskBackground;
            // Explode must run before DrawMask, because Explode is what refreshes m_BB and m_tr
            // for the current geometry.
            using (DBObjectCollection entitySet = new DBObjectCollection())
            {
                Explode(entitySet);
                //draw the background mask (if needed)
                if (maskBackground && !wd.IsDragging)
                    DrawMask(wd);
                // The mask is drawn before the exploded entities so the text and lines paint over
                // it.
                foreach (Drawable ent in entitySet)
                {
                    ent.WorldDraw(wd);
                    ent.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Fills the text bounding box with the background colour so that geometry behind the text
        /// is hidden.
        /// </summary>
        private void DrawMask(WorldDraw cd)
        {
            //no mask when saving graphics for proxy
            if (cd.RegenType == RegenType.SaveWorldDrawForProxy)
                return;

            // The four corners go in perimeter order (min, +X, max, +Y) so the polygon is a
            // rectangle and not a crossed shape. They are built in the text frame and then
            // transformed by m_tr.
            Point3d minPoint = m_BB.MinPoint;
            Point3d maxPoint = m_BB.MaxPoint;
            Point3d p2 = minPoint.Add(new Vector3d(maxPoint.X-minPoint.X, 0, 0));
            Point3d p3 = minPoint.Add(new Vector3d(0, maxPoint.Y - minPoint.Y, 0));
            
            //transform the corners of the text box
            var points = new Point3dCollection();
            points.Add(minPoint.TransformBy(m_tr));
            points.Add(p2.TransformBy(m_tr));
            points.Add(maxPoint.TransformBy(m_tr));
            points.Add(p3.TransformBy(m_tr));

            //set some graphics traits for the mask polygon
            FillType tmpFill = cd.SubEntityTraits.FillType;
            EntityColor tmpColor = cd.SubEntityTraits.TrueColor;
            // The previous fill type and colour were saved above, because these traits are shared
            // with the drawing of other entities.
            cd.SubEntityTraits.FillType = FillType.FillAlways;
            cd.SubEntityTraits.TrueColor = BackgroundHelper.GetBgColor(cd);
            cd.RawGeometry.Polygon(points);

            //restore the settings (otherwise it will affect AutoCAD native objects)
            cd.SubEntityTraits.FillType = tmpFill;
            cd.SubEntityTraits.TrueColor = tmpColor;
        }

        #endregion

        /// <summary>
        /// Разбирает составной объект на массив примитивных
        /// объектов и помещает их в набор сущностей.
        /// </summary>
        /// <param name="entitySet"></param>
        public override void Explode(DBObjectCollection entitySet)
        {
            //retrieve the current annotation scale
            double dAnnoScale = GetActiveAnnoScale(null);
            // GetActiveAnnoScale returns 0 when the object has no matching annotation scale and
            // ANNOALLVISIBLE is off, so nothing is drawn.
            if (dAnnoScale <= 0.0) //ex. in layout when view not activated
            {
                return;
            }

            //we need to update the current scale for this object
            UpdateCurrentScale(dAnnoScale);

            // The base line is added only when no offset has been set or the leader has no
            // database. SetDatabaseDefaults is called before colour, layer and linetype are
            // copied, so those defaults do not override the copied values.
            MLeader mLeader = BaseEntity;

            //add a line for the leader
            if ((double.IsNaN(m_endOffset)) || (mLeader.Database == null))
            {
                Line leaderLine = new Line(StartPoint, EndPoint);
                //setup properties as this object is not from a database
                leaderLine.SetDatabaseDefaults();
                leaderLine.Color = mLeader.Color;
                leaderLine.LayerId = mLeader.LayerId;
                leaderLine.Linetype = mLeader.Linetype;
                entitySet.Add(leaderLine);
            }
            //do we want to draw the additional leader line?
            if (m_endOffset > 0)
            {
                // An extension line is added only for a positive offset, from whichever vertex
                // EndOffset is measured from to LeaderEndPoint. Zero, negative and NaN offsets add
                // none.
                Line leaderLine;
                if (m_fromEnd)
                {
                    leaderLine = new Line(EndPoint, LeaderEndPoint);
                }
                else
                {
                    leaderLine = new Line(StartPoint, LeaderEndPoint);
                }
                //setup properties as this object is not from a database
                leaderLine.SetDatabaseDefaults();
                leaderLine.Color = mLeader.Color;
                leaderLine.LayerId = mLeader.LayerId;
                leaderLine.Linetype = mLeader.Linetype;
                entitySet.Add(leaderLine);
            }

            // One transform is built here and passed on, so the text uses the same matrix and
            // inverse throughout.
            Transform tran = GetTransform();

            ExplodeText(entitySet, tran);
        }

        /// <summary>
        /// Формирование списка грип-точек выноски.
        /// </summary>
        /// <param name="grips">Набор грипов.</param>
        /// <param name="curViewUnitSize">Размер области просмотра, 
        /// расчитанный в единицах чертежа.</param>
        /// <param name="gripSize">Размер отображения.</param>
        /// <param name="curViewDir">Вектор направления вида.</param>
        /// <param name="bitFlags">Флаги получения грипов.</param>
        /// <remarks>
        /// Создаются грипы: начальная точка, средняя точка, конечная точка.
        /// </remarks>
        public override void GetGripPoints(GripDataCollection grips,            
            double curViewUnitSize, int gripSize, Vector3d curViewDir,
            GetGripPointsFlags bitFlags)
        {
            //add the grips for this object
            try
            {
                // Each grip stores its own position, and MoveGripPointsAt later matches that
                // position against the live points. If computing MiddlePoint throws, the grips
                // already added stay and the rest are skipped.
                TelrarexGripData grip = new TelrarexGripData
                                               {
                                                   GripPoint = StartPoint,
                                                   Id = (int)GripPoint.Start
                                               };
                grips.Add(grip);

                grip = new TelrarexGripData
                           {
                               GripPoint = MiddlePoint,
                               Id = (int)GripPoint.Middle
                           };
                grips.Add(grip);

                grip = new TelrarexGripData
                           {
                               GripPoint = EndPoint,
                               Id = (int)GripPoint.End
                           };
                grips.Add(grip);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Изменение грипов.
        /// </summary>
        /// <param name="grips">Набор грипов.</param>
        /// <param name="offset">Смещение.</param>
        /// <param name="bitFlags">Флаги перемещения.</param>
        public override void MoveGripPointsAt(GripDataCollection grips, 
            Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            try
            {
                // A leader that is not open for write, or a zero move, leaves everything
                // unchanged.
                if (!BaseEntity.IsWriteEnabled || offset.IsZeroLength())
                {
                    return;
                }
                // All three points are captured before the loop, so a move made for one grip does
                // not change how later grips are matched.
                Point3d start = StartPoint;
                Point3d end = EndPoint;
                Point3d mid = MiddlePoint;
                foreach (GripData grip in grips)
                {
                    if (!(grip is TelrarexGripData))
                    {
                        continue;
                    }
                    var telrarexGrip = grip as TelrarexGripData;
                    Point3d gripPoint = telrarexGrip.GripPoint;
                    // The end is tested first, so when the start and end coincide a grip there
                    // moves the end.
                    if (gripPoint == end)
                    {
                        EndPoint = end + offset;
                    }
                    else if (gripPoint == start)
                    {
                        StartPoint = start + offset;
                    }
                    else if (gripPoint == mid)
                    {
                        // A middle-grip drag becomes a new EndOffset and FromEnd. SaveXProp is
                        // then called because these values live in this wrapper's fields, while
                        // the start and end moves write straight to the MLeader vertices.
                        Point3d pt = gripPoint + offset;
                        SetTextOffset(pt);
                        SaveXProp();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the leader end from a world point projected onto the base line. Points at or beyond
        /// the base midpoint measure forward from the end; points before it measure backward from
        /// the start.
        /// </summary>
        internal void SetLeaderEndOffset(Point3d pt)
        {
            Point3d end = EndPoint;
            Point3d start = StartPoint;
            Vector3d ax = end - start;

            double baseLength = ax.Length;
            if (ax.IsZeroLength(Tolerance.Global))
            {
                ax = Vector3d.XAxis;
            }
            // A zero-length base falls back to the X axis, so the projection never divides by
            // zero.
            double num2 = 1.0 / ax.Length;
            Vector3d unitAxis = ax.MultiplyBy(num2);
            Vector3d d = pt - end;
            // The signed world distance past the end vertex, divided by OverallScale. With
            // OverallScale 1, a point 2 units past the end gives 2.
            double offset = unitAxis.DotProduct(d) / OverallScale;
            // The threshold is half the base length behind the end vertex, so the choice flips at
            // the midpoint of the base segment.
            if (offset >= (-baseLength / 2))
            {
                m_endOffset = offset;
                m_fromEnd = true;
            }
            else
            {
                m_endOffset = -offset - baseLength;
                m_fromEnd = false;
            }
        }

        /// <summary>
        /// The inverse of MiddlePoint: it finds the EndOffset and FromEnd that put the text centre
        /// above the projection of pt.
        /// </summary>
        internal void SetTextOffset(Point3d pt)
        {
            TrContext context = GetTextTransformContext();

            double textMidOffset = GetTextMidOffset(context);
            Point3d end = context.end;
            Point3d start = context.start;
            Vector3d ax = end - start;
            double baseLength = ax.Length;
            if (ax.IsZeroLength(Tolerance.Global))
            {
                ax = Vector3d.XAxis;
            }
            double num2 = 1.0 / ax.Length;
            Vector3d unitAxis = ax.MultiplyBy(num2);

            // pt is mapped into the unscaled text frame, so num4 is its signed distance past the
            // end vertex along the leader.
            Vector3d d = pt.TransformBy(context.transform.Inverse) - end;
            double num4 = unitAxis.DotProduct(d);
            double offset = num4 + textMidOffset;
            // Example with a base of 10 and a mid offset of 3.5: a point 2 past the end gives
            // EndOffset 5.5 from the end. A point 15 before the end gives -11.5, which is below
            // -5, so the next branch runs.
            if (offset >= (-baseLength / 2))
            {
                m_endOffset = offset;
                m_fromEnd = true;
            }
            else
            {
                // Continuing the example, EndOffset = 15 - 10 + 3.5 = 8.5 from the start.
                // MiddlePoint then gives start - 5, which is end - 15, the point that was dragged.
                m_endOffset = -num4 - baseLength + textMidOffset;
                m_fromEnd = false;
            }
        }

        /// <summary>
        /// Writes the current end point back into the second vertex. Failures are swallowed.
        /// </summary>
        internal void UpdateBaseEntity()
        {
            try
            {
                SetLeaderEnd(EndPoint);
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Writes directly to vertex 1 of leader 0 without checking the vertex count, so callers
        /// rely on there being two vertices.
        /// </summary>
        private void SetLeaderEnd(Point3d pt)
        {
            MLeader mLeader = BaseEntity;
            mLeader.SetVertex(0, 1, pt);
        }

        /// <summary>
        /// Aligns the world axes with the MLeader plane's coordinate system, and in the same matrix
        /// scales uniformly by OverallScale about the origin.
        /// </summary>
        protected Matrix3d GetTransformMatrix()
        {
            MLeader mLeader = BaseEntity;
            Plane plane = mLeader.GetPlane();
            CoordinateSystem3d cs = plane.GetCoordinateSystem();
            Matrix3d matrix3d =
                Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis,
                                               Vector3d.YAxis, Vector3d.ZAxis,
                                               plane.PointOnPlane, cs.Xaxis, cs.Yaxis,
                                               plane.Normal);
            Matrix3d matrix3d2 =
                Matrix3d.Scaling(OverallScale, Point3d.Origin);
            // The alignment matrix is on the right, so AutoCAD applies it to a point first and the
            // scaling second.
            matrix3d = matrix3d2*matrix3d;
            return matrix3d;
        }

        /// <summary>
        /// Bundles the direct matrix with its inverse, computed once here so every point conversion
        /// in one operation reuses it.
        /// </summary>
        private Transform GetTransform()
        {
            var tran = new Transform
                           {
                               Direct = GetTransformMatrix()
                           };
            tran.Inverse = tran.Direct.Inverse();
            return tran;
        }

        private class Transform {
            public Matrix3d Direct;
            public Matrix3d Inverse;
        }

        /// <summary>
        /// Builds the text frame: the start and end mapped to plane coordinates, the base vector
        /// between them, and a transform that turns horizontal text to follow the leader.
        /// </summary>
        private TrContext GetTextTransformContext(Transform tran)
        {
            TrContext ctx = new TrContext();
            ctx.transform = tran;

            ctx.start = StartPoint.TransformBy(tran.Inverse);
            ctx.end = EndPoint.TransformBy(tran.Inverse);
            ctx.vLine = ctx.end - ctx.start;

            // For a zero-length base the text is not rotated and isRight stays true.
            if (ctx.vLine.IsZeroLength())
            {
                ctx.textTransform = tran.Direct;
                return ctx;
            }

            double rotation = Math.Atan2(ctx.vLine.Y, ctx.vLine.X);

            // isRight is true when the base points into the right half-plane, that is, |angle| ≤
            // 90°.
            ctx.isRight = (Math.Abs(rotation) <= Math.PI / 2);

            // For leftward bases the angle is turned by π so the text reads left to right.
            // Example: 135° becomes -45°.
            double rr = ctx.isRight ? rotation : (rotation - Math.PI);
            Matrix3d m = Matrix3d.Rotation(rr, Vector3d.ZAxis, ctx.start);
            // The rotation is about the local start and is applied before Direct, so text laid out
            // along +X from the start follows the leader.
            ctx.textTransform = m.PreMultiplyBy(tran.Direct);
            
            return ctx;
        }

        private TrContext GetTextTransformContext()
        {
            return GetTextTransformContext(GetTransform());
        }

        /// <summary>
        /// Per-operation geometry in the unscaled text frame. It is built only by
        /// GetTextTransformContext.
        /// </summary>
        private class TrContext
        {
            public Transform transform;
            public Point3d start;
            public Point3d end;
            public Vector3d vLine;
            public Vector3d vDir
            {
                get
                {
                    // The unit vector is computed on the first read and cached, so vLine must be
                    // set before vDir is first read. A zero vector falls back to the X axis.
                    if (!m_vDir.HasValue)
                    {
                        if (vLine.IsZeroLength(Tolerance.Global))
                        {
                            m_vDir = Vector3d.XAxis;
                        }
                        else
                        {
                            double num = 1.0 / vLine.Length;
                            m_vDir = vLine.MultiplyBy(num);
                        }
                    }
                    return m_vDir.Value;
                }
            }
            public bool isRight = true;
            public Matrix3d textTransform;

            Vector3d? m_vDir = null;
        }

        /// <summary>
        /// Returns the annotation scale to draw at: 1 for non-annotative objects or those without a
        /// database, 0 when the current scale is not one of the object's scales.
        /// </summary>
        private double GetActiveAnnoScale(Database dbOverride)
        {
            double dAnnoScale = 1.0;

            if (BaseEntity.Annotative != AnnotativeStates.True)
            {
                return dAnnoScale;
            }

            try
            {
                // dbOverride is consulted only when the leader itself has no database.
                Database acadDB = BaseEntity.Database ?? dbOverride;

                // Database could be NULL because of SetDatabaseDefaults is called
                if (acadDB == null)
                {
                    return dAnnoScale;
                }

                // Get the context collection for Annotation Scales
                ObjectContextCollection occ = acadDB.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");

                // Cast the current context as an annotation scale
                AnnotationScale annoScale = occ.CurrentContext as AnnotationScale;

                // We found a scale
                if (annoScale != null)
                {
                    dAnnoScale = annoScale.Scale;

                    // When the object does not carry the current scale it stays hidden (0) unless
                    // ANNOALLVISIBLE is non-zero.
                    if (!BaseEntity.HasContext(annoScale))
                    {
                        dAnnoScale = 0.0;
                        if (Convert.ToBoolean(Application.GetSystemVariable("ANNOALLVISIBLE")))
                        {
                            List<ObjectContext> contexts = ObjectContexts.GetContexts(BaseEntity, "ACDB_ANNOTATIONSCALES");

                            // With ANNOALLVISIBLE set, the object's first scale is used, or 1 when
                            // it has no scale contexts.
                            if (contexts.Count > 0)
                            {
                                // Get the first scales object context
                                var scale = contexts[0] as AnnotationScale;

                                if (scale != null)
                                {
                                    dAnnoScale = scale.Scale;
                                }
                            }
                            else
                            {
                                dAnnoScale = 1.0;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is only traced, and the value reached so far is returned.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
            return dAnnoScale;
        }

        /// <summary>
        /// Example: OverallScale 2 with an annotation scale of 0.5 gives 4. Scales at or below
        /// Double.Epsilon leave plain OverallScale.
        /// </summary>
        private double UpdateCurrentScale(double dAnnoScale)
        {
            _currentScale = OverallScale;
            if (dAnnoScale > Double.Epsilon)
            {
                _currentScale /= dAnnoScale;
            }

            return _currentScale;
        }

        private void ExplodeText(DBObjectCollection entitySet, Transform tran)
        {
            MLeader mLeader = BaseEntity;

            int vertCount = mLeader.VerticesCount(0);
            // Text needs the second vertex to define the leader direction, so with fewer than two
            // vertices no text is produced.
            if (vertCount < 2)
            {
                return;
            }

            GenerateTextEntities(entitySet, tran);
        }

        /// <summary>
        /// Distance from the text centre back to the leader end: half the wider text plus the
        /// style's horizontal gap. Example: widths 4 and 6 with a gap of 1.5 give 4.5. Empty text
        /// gives the gap alone.
        /// </summary>
        private double GetTextMidOffset(TrContext context)
        {
            var bcStyle = (LineConstructionMarkStyle) Style;
            string t1 = MainText;
            string t2 = SecondaryText;

            // Если текст выноски пуст, то отступ центра блока текста от 
            // начала горизонтальной выносной линии равен отступу блока текста
            if (string.IsNullOrEmpty(t1) && string.IsNullOrEmpty(t2))
            {
                // This uses the style's HorizontalTextOffset, not this object's own property, the
                // same value GenerateTextEntities uses for the gap.
                return bcStyle.HorizontalTextOffset;
            }

            double t1Size = 0;
            double t2Size = 0;

            DBText text = null;

            if (!string.IsNullOrEmpty(t1))
            {
                text = new DBText
                           {
                               TextStyleId = TextStyle,
                               Height = TextHeight,
                               TextString = t1
                           };

                using (text)
                {
                    text.SetDatabaseDefaults();
                    t1Size = GetTextLength(text);
                }
            }

            DBText text2 = null;

            if (!string.IsNullOrEmpty(t2))
            {
                text2 = new DBText
                            {
                                TextStyleId = TextStyle,
                                Height = TextHeight,
                                TextString = t2
                            };
                using (text2)
                {
                    text2.SetDatabaseDefaults();
                    t2Size = GetTextLength(text2);
                }
            }

            // The widths come from temporary DBText objects with this object's style and height,
            // each disposed right after it is measured.
            var res = 0.5 * Math.Max(t1Size, t2Size) + bcStyle.HorizontalTextOffset;

            return res;
        }

        /// <summary>
        /// Returns 1 for empty text, otherwise the base length less the style gap, minus the full
        /// text width plus TextOffset, negated for leftward leaders.
        /// </summary>
        private double GetMidOffset(TrContext context)
        {
            string mainText = MainText;
            string bottomText = SecondaryText;

            // Если текст выноски пуст, то отступ центра блока текста от 
            // начала горизонтальной выносной линии равен единице
            if (string.IsNullOrEmpty(mainText) && string.IsNullOrEmpty(bottomText))
            {
                return 1;
            }

            Vector3d leaderDir = context.vLine;
            var bcStyle = (LineConstructionMarkStyle) Style;

            double len = leaderDir.Length;
            // Example: length 10 and gap 1.5 give 8.5. With text width 4 and EndOffset 3 from the
            // end, TextOffset is -3, so catetLen is 1 and a rightward leader gives 7.5.
            double leaderHLen = len - bcStyle.HorizontalTextOffset;

            bool isRight = context.isRight;

            double mainSize = 0;
            double bottomSize = 0;

            DBText text = null;
            if (!string.IsNullOrEmpty(mainText))
            {
                text = new DBText
                           {
                               TextStyleId = TextStyle,
                               Height = TextHeight,
                               TextString = mainText
                           };
                using (text)
                {
                    text.SetDatabaseDefaults();
                    mainSize = GetTextLength(text);
                }
            }

            DBText text2=null;
            if (!string.IsNullOrEmpty(bottomText))
            {
                text2 = new DBText
                            {
                                TextStyleId = TextStyle,
                                Height = TextHeight,
                                TextString = bottomText
                            };
                using (text2)
                {
                    text2.SetDatabaseDefaults();
                    bottomSize = GetTextLength(text2);
                }
            }

            double maxSize = Math.Max(mainSize, bottomSize);

            double catetLen = maxSize + TextOffset;

            double textBlockMidOffset = isRight
                                            ? leaderHLen - catetLen
                                            : -leaderHLen + catetLen;

			return textBlockMidOffset;
        }

        /// <summary>
        /// Creates the main and secondary DBText entities, laid out in the text frame and then
        /// mapped to world, and records their bounding box for the mask.
        /// </summary>
        private void GenerateTextEntities(DBObjectCollection entities, Transform tran)
        {
            string mainText = MainText;
            string bottomText = SecondaryText;

            // With both parts empty, nothing is added and m_BB and m_tr keep their earlier values.
            if (string.IsNullOrEmpty(mainText) && string.IsNullOrEmpty(bottomText))
            {
                return;
            }

            TrContext context = GetTextTransformContext(tran);

            Point3d start = context.start;
            Vector3d leaderDir = context.vLine;
            var bcStyle = (LineConstructionMarkStyle) Style;

            // The gap and the vertical offset come from the style, not from this object's own
            // HorizontalTextOffset.
            double leaderOffset = bcStyle.HorizontalTextOffset;
            double textVOffset = bcStyle.VerticalTextOffset;

            double len = leaderDir.Length;

            bool isRight = context.isRight;

            double sx = start.X;
            double sy = start.Y;
            double sz = start.Z;

            double t1Size = 0;
            DBText text = null;
            if (!string.IsNullOrEmpty(mainText))
            {
                text = new DBText
                           {
                               TextStyleId = TextStyle,
                               Height = TextHeight,
                               TextString = mainText,
                               Color = Color,
                               LayerId = BaseEntity.LayerId
                           };
                text.SetDatabaseDefaults();
                
                entities.Add(text);
                t1Size = GetTextLength(text);
            }

            double t2Size = 0;
            DBText text2 = null;
            if (!string.IsNullOrEmpty(bottomText))
            {
                text2 = new DBText
                            {
                                TextStyleId = TextStyle,
                                Height = TextHeight,
                                TextString = bottomText,
                                Color = Color,
                                LayerId = BaseEntity.LayerId
                            };
                text2.SetDatabaseDefaults();

                entities.Add(text2);
                t2Size = GetTextLength(text2);
            }

            double maxSize = Math.Max(t1Size, t2Size);
            // Distance from the text centre back to the leader end, the same sum that
            // GetTextMidOffset returns.
            double catetLen = maxSize/2 + leaderOffset;

            // Text centre along the leader, measured from the start. Example: length 10, EndOffset
            // 3 from the end, text width 4 and gap 1.5 give 10 + 3 - 3.5 = 9.5, so the text ends
            // at 11.5, 1.5 before the leader end at 13.
            double textBlockMidOffset = m_fromEnd
                                  ?  len + m_endOffset - catetLen
                                  : -m_endOffset + catetLen;
            // For leftward leaders the text rotation was turned by π, so the leader runs along -X
            // in the text frame and the offset is subtracted.
            double tx = isRight ? sx + textBlockMidOffset : sx - textBlockMidOffset;
            // The box is reset and the transform is captured before the texts are placed, so
            // DrawMask always pairs a box with its own transform.
            m_BB = new Extents3d();
            m_tr = context.textTransform;
            if (text != null)
            {
                // Each line is centred on tx on its own by shifting it left by half its width.
                double halfWidthShift = -t1Size/2;
                sx = tx + halfWidthShift;

                // The main text sits above the leader line, raised by the style's vertical offset.
                text.Position = new Point3d(sx, sy + textVOffset, sz);
                
                // The bounds are taken before TransformBy, so m_BB stays in the unrotated text
                // frame that m_tr maps from.
                m_BB = text.Bounds.Value;
                text.TransformBy(context.textTransform);
            }
            if (text2 != null)
            {
                double halfWidthShift = -t2Size/2;
                sx = tx + halfWidthShift;

                // The secondary text's insertion point is one text height plus the offset below
                // the line, so it hangs under the leader.
                text2.Position = new Point3d(sx, sy - TextHeight - textVOffset, sz);

                // When there is no main text, the box starts from the secondary text; otherwise
                // the secondary text extends it.
                if (text == null)
                    m_BB = text2.Bounds.Value;
                else
                    m_BB.AddExtents(text2.Bounds.Value);
                text2.TransformBy(context.textTransform);
            }
        }

        /// <summary>
        /// Text width is the X extent of the entity's bounds, which is only a true width while the
        /// text is still axis-aligned. Text without bounds counts as 0.
        /// </summary>
        private double GetTextLength(DBText text)
        {
            if (text.Bounds != null)
            {
                Extents3d extents = text.Bounds.Value;
                double width = extents.MaxPoint.X - extents.MinPoint.X;
                return width;
            }
            return 0;
        }

    }
}
