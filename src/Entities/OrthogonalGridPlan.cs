/*
 * Models a rectangular grid of building axes as an AutoCAD block reference whose block holds one
 * leader entity per axis followed by rotated dimensions. Axis geometry and labels live in a
 * fixed-size byte buffer: a 4-byte count header, then one 87-byte record per axis. The buffer is
 * persisted as binary chunks in the entity's extended data. Grip drags, transforms, scale changes
 * and style changes first update that buffer; MapToBlock then rewrites the leaders and dimensions
 * from it, and SaveXProp stores it. MapToBlock depends on the entity order InitBlock creates:
 * vertical axes, then horizontal axes, then dimensions.
 */
using System;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Telrarex.GripPoints;
using Telrarex.Styles;
using Telrarex.Commands;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Internal;

namespace Telrarex.Entities
{
    /// <summary>
    /// Wraps a BlockReference reached through BaseEntity and _acadEnt, with Data as the decoded
    /// view of the axis buffer. Buffer coordinates are local: Offset and elevations are measured
    /// from BaseEntity.Position along the plane's X and Y axes, rotated by the reference's
    /// Rotation, as WorldDraw, InsertionPoint and the grips all compute them.
    /// </summary>
    public class OrthogonalGridPlan : ExactWrapper<BlockReference>, IOrthogonalGridPlan, IMoniker
    {
        /// <summary>
        /// Selects which axis set a call works on. Vertical axes are placed by an X offset and run
        /// along Y; horizontal ones the other way round.
        /// </summary>
        public enum AxisOrientation
        {
            Horizontal,
            Vertical
        }

        /// <summary>
        /// Св-ва ортогональной сетки
        /// </summary>
        public class OrthogonalGridPlanData
        {
            /// <summary>
            /// Underlying array
            /// </summary>
            private byte[] _buff;

            #region properties
            /// <summary>
            /// Vertical axis count, a 16-bit integer in bytes 0-1 of the buffer in platform byte
            /// order; the horizontal count follows in bytes 2-3. After this 4-byte header come all
            /// vertical axis records, then all horizontal ones, each AxisProps.GetSize() bytes
            /// long.
            /// </summary>
            private Int16 _verticalAxisCount
            {
                get
                {
                    return BitConverter.ToInt16(_buff, 0);
                }
                set
                {
                    byte[] bytes = BitConverter.GetBytes(value);
                    Array.Copy(bytes, 0, _buff, 0, 2);
                }
            }

            /// <summary>
            /// Кол-во горизонтальных осей
            /// </summary>
            private Int16 _horizontalAxisCount
            {
                get
                {
                    return BitConverter.ToInt16(_buff, sizeof(Int16));
                }
                set
                {
                    byte[] bytes = BitConverter.GetBytes(value);
                    Array.Copy(bytes, 0, _buff, sizeof(Int16), 2);
                }
            }

            /// <summary>
            /// Смещение массива вертикальных осей в буфере
            /// </summary>
            private int _verticalAxesOffset
            {
                get
                {
                    // Vertical records start right after the two counts, at byte 4.
                    return sizeof(Int16) + sizeof(Int16);
                }
            }

            private int _horizontalAxesOffset
            {
                get
                {
                    // Horizontal records start where the vertical block ends, so this offset moves
                    // whenever the vertical count changes; with 3 vertical axes it is 4 + 3 * 87 =
                    // 265. A change to _verticalAxisCount must go together with moving the
                    // horizontal records, as AddVAxis does.
                    return _verticalAxesOffset + AxisProps.GetSize() * _verticalAxisCount;
                }
            }
            #endregion

            /// <summary>
            /// Keeps a reference to the given array without copying it, so writes made through this
            /// object land directly in the owner's buffer, which SaveXProp later splits into
            /// extended data chunks.
            /// </summary>
            public OrthogonalGridPlanData(byte[] buffer)
            {
                _buff = buffer;
            }

            /// <summary>
            /// Returns the count of the requested set; any value other than Horizontal selects the
            /// vertical count.
            /// </summary>
            public short GetAxisCount(AxisOrientation orientation)
            {
                return orientation == AxisOrientation.Horizontal ? _horizontalAxisCount : _verticalAxisCount;
            }

            public short VerticalAxisCount
            {
                get
                {
                    return _verticalAxisCount;
                }
            }


            public short HorizontalAxisCount
            {
                get
                {
                    return _horizontalAxisCount;
                }
            }

            /// <summary>
            /// Dispatches to the orientation-specific reader; like GetVAxis and GetHAxis, it
            /// returns null for an index outside 0..count-1.
            /// </summary>
            public AxisProps GetAxis(AxisOrientation orient, int index)
            {
                if (orient == AxisOrientation.Horizontal)
                    return GetHAxis(index);
                else
                    return GetVAxis(index);
            }

            /// <summary>
            /// Writes a record back into its existing slot; SetVAxis and SetHAxis ignore an
            /// out-of-range index, so this never grows a set.
            /// </summary>
            public void SetAxis(AxisOrientation orient, AxisProps p, int index)
            {
                if (orient == AxisOrientation.Horizontal)
                    SetHAxis(p, index);
                else
                    SetVAxis(p, index);
            }

            /// <summary>
            /// Adds a record at the end of the chosen set and raises that set's count.
            /// </summary>
            public void AppendAxis(AxisOrientation orient, AxisProps p)
            {
                if (orient == AxisOrientation.Horizontal)
                    AddHAxis(p);
                else
                    AddVAxis(p);
            }

            #region Low-level operations
            /// <summary>
            /// Get a vertical axis's props
            /// </summary>
            /// <param name="index"></param>
            /// <returns></returns>
            public AxisProps GetVAxis(int index)
            {
                // Negative indices and indices at or past the count return null, so callers that
                // dereference the result must stay within range.
                if (index >= _verticalAxisCount || index < 0)
                    return null;

                // A fresh object is filled from the record, so the returned props are a detached
                // copy: changes reach the buffer only through SetVAxis.
                AxisProps p = new AxisProps();
                // Vertical record i starts at 4 + 87 * i; for i = 2 that is byte 178.
                p.LoadFromByteArray(_buff, _verticalAxesOffset + AxisProps.GetSize() * index);
                return p;
            }

            /// <summary>
            /// Get horizontal axis's props
            /// </summary>
            /// <param name="index"></param>
            /// <returns></returns>
            public AxisProps GetHAxis(int index)
            {
                // Same bounds rule as GetVAxis, checked against the horizontal count.
                if (index >= _horizontalAxisCount || index < 0)
                    return null;

                AxisProps p = new AxisProps();
                // Horizontal record i sits after all vertical records: with 3 vertical axes,
                // record 1 starts at 265 + 87 = 352.
                p.LoadFromByteArray(_buff, _horizontalAxesOffset + AxisProps.GetSize() * index);
                return p;
            }

            /// <summary>
            /// Set a vertical axis's props
            /// </summary>
            /// <param name="index"></param>
            public void SetVAxis(AxisProps p, int index)
            {
                // Indices outside the existing records are dropped without writing, so adding axes
                // must go through AddVAxis.
                if (index >= _verticalAxisCount || index < 0)
                    return;

                // Same slot formula GetVAxis reads from, so a get, modify, set round trip lands on
                // the same 87 bytes.
                int axisOffset = _verticalAxesOffset + index * AxisProps.GetSize();
                p.SaveToByteArray(_buff, axisOffset);
            }

            /// <summary>
            /// Set a horizontal axis's props
            /// </summary>
            /// <param name="p"></param>
            /// <param name="index"></param>
            public void SetHAxis(AxisProps p, int index)
            {
                // Only existing horizontal slots can be overwritten; AddHAxis is the way to grow
                // the set.
                if (index >= _horizontalAxisCount || index < 0)
                    return;

                // The slot position depends on the current vertical count through
                // _horizontalAxesOffset.
                int axisOffset = _horizontalAxesOffset + index * AxisProps.GetSize();
                p.SaveToByteArray(_buff, axisOffset);
            }

            /// <summary>
            /// Add a single vertical axis's props
            /// </summary>
            public void AddVAxis(AxisProps p)
            {
                // Inserting a vertical record opens an 87-byte gap in front of the horizontal
                // block, so the buffer is rebuilt in a scratch array of full buffer length instead
                // of being shifted in place.
                byte[] tbuf = new byte[BUF_LEN];
                // The header with both counts is copied unchanged; the vertical count is raised
                // only at the end, after every offset computed from the old count has been used.
                Array.Copy(_buff, 0, tbuf, 0, sizeof(Int16) + sizeof(Int16));
                Array.Copy(_buff, sizeof(Int16) + sizeof(Int16), tbuf, sizeof(Int16) + sizeof(Int16), _verticalAxisCount * AxisProps.GetSize());
                // The new record goes at the old start of the horizontal block, which is one slot
                // past the last vertical record.
                p.SaveToByteArray(tbuf, _horizontalAxesOffset);
                // Existing horizontal records move up by one record length. Example with 2
                // vertical axes and 1 horizontal axis: the horizontal data at 178..264 moves to
                // 265..351, and the new vertical record fills 178..264.
                Array.Copy(_buff, _horizontalAxesOffset, tbuf, _horizontalAxesOffset + AxisProps.GetSize(), _horizontalAxisCount * AxisProps.GetSize());
                // The whole scratch array is copied back into the same array object, so the
                // owner's reference stays valid; bytes past the last horizontal record end up
                // zero.
                Array.Copy(tbuf, 0, _buff, 0, BUF_LEN);
                // Raising the count last makes _horizontalAxesOffset point at the shifted
                // horizontal block.
                _verticalAxisCount = (Int16)(_verticalAxisCount + 1);
            }

            /// <summary>
            /// Add a single horizontal axis's props
            /// </summary>
            public void AddHAxis(AxisProps p)
            {
                // Horizontal records are last in the buffer, so appending needs no shifting: the
                // record is written just past the final one, then the count is raised. The 255 *
                // 62 = 15810-byte buffer has room for 181 records of 87 bytes after the header,
                // counted across both sets.
                p.SaveToByteArray(_buff, _horizontalAxesOffset + _horizontalAxisCount * AxisProps.GetSize());
                _horizontalAxisCount = (Int16)(_horizontalAxisCount + 1);
            }

            /// <summary>
            /// Fills a block definition with the child entities MapToBlock expects, all at the
            /// origin and positioned later: one leader per axis, then the dimensions. A set with
            /// more than two axes gets one dimension per axis (an overall one plus one per
            /// neighbouring pair), a set of exactly two gets a single dimension, and a smaller set
            /// gets none. Example: 3 vertical and 2 horizontal axes give 5 leaders, 3 dimensions
            /// with rotation 0 and 1 rotated by pi/2.
            /// </summary>
            public static void InitBlock(Transaction tr, BlockTableRecord btr, int vAxesCount, int hAxesCount, Autodesk.AutoCAD.Geometry.Plane plane)
            {
                // The dash-dot line style id shared by every new leader.
                ObjectId dashed = SibCommands.SeparateAxisJig.GetDashDotStyle();
                for (int i = 0; i < vAxesCount + hAxesCount; i++)
                {
                    MLeader ml = SibCommands.SeparateAxisJig.GetBaseMLeader(new Point3d(0, 0, 0),
                        new Point3d(0, 0, 0), new Point3d(0, 0, 0), "", dashed, plane);
                    // Each leader is wrapped and flagged as a grid member before it is added; its
                    // wrapper properties are saved only after the leader has been appended and
                    // registered with the transaction.
                    SeparateAxis sa = new SeparateAxis(ml);
                    sa.IsInGrid = true;
                    btr.AppendEntity(ml);
                    tr.AddNewlyCreatedDBObject(ml, true);
                    sa.SaveXProp();
                }

                // Добавляем размерные линии
                if (vAxesCount > 2)
                {
                    // This count matches MapToBlock's indexing: dimension 0 spans all vertical
                    // axes, and dimension k joins axis k to axis k-1.
                    for (int i = 0; i < vAxesCount; i++)
                    {
                        RotatedDimension dim = new RotatedDimension(0, new Point3d(0, 0, 0), new Point3d(0, 0, 0), new Point3d(0, 0, 0), "", ObjectId.Null);
                        // Takes the database defaults, then the plane normal, so the dimension
                        // lies in the grid plane; its dimension style id is left Null here and is
                        // set through DimensionStyle.
                        dim.SetDatabaseDefaults();
                        dim.Normal = plane.Normal;
                        btr.AppendEntity(dim);
                        tr.AddNewlyCreatedDBObject(dim, true);
                    }
                }
                else if (vAxesCount == 2)
                {
                    // With exactly two vertical axes, only the overall dimension is created, since
                    // it covers the only gap.
                    RotatedDimension dim = new RotatedDimension(0, new Point3d(0, 0, 0), new Point3d(0, 0, 0), new Point3d(0, 0, 0), "", ObjectId.Null);
                    dim.SetDatabaseDefaults();
                    dim.Normal = plane.Normal;
                    btr.AppendEntity(dim);
                    tr.AddNewlyCreatedDBObject(dim, true);
                }

                if (hAxesCount > 2)
                {
                    for (int i = 0; i < hAxesCount; i++)
                    {
                        // Horizontal axes are measured along Y, hence the rotation of a quarter
                        // turn.
                        RotatedDimension dim = new RotatedDimension(Math.PI / 2, new Point3d(0, 0, 0), new Point3d(0, 0, 0), new Point3d(0, 0, 0), "", ObjectId.Null);
                        dim.SetDatabaseDefaults();
                        dim.Normal = plane.Normal;
                        btr.AppendEntity(dim);
                        tr.AddNewlyCreatedDBObject(dim, true);
                    }
                }
                else if (hAxesCount == 2)
                {
                    RotatedDimension dim = new RotatedDimension(Math.PI / 2, new Point3d(0, 0, 0), new Point3d(0, 0, 0), new Point3d(0, 0, 0), "", ObjectId.Null);
                    dim.SetDatabaseDefaults();
                    dim.Normal = plane.Normal;
                    btr.AppendEntity(dim);
                    tr.AddNewlyCreatedDBObject(dim, true);
                }
            }
            #endregion

            /// <summary>
            /// Applies one style to the axis leaders. It relies on the axes being the first
            /// vertical-plus-horizontal-count entities in the block, and stops after that many so
            /// dimensions are never wrapped as axes.
            /// </summary>
            public void SetSeparateAxesStyle(BlockReference br, Style style)
            {
                Database db = br.Database;
                // A block reference not yet in a database falls back to the active drawing's
                // database for the transaction.
                if (db == null)
                    db = Application.DocumentManager.MdiActiveDocument.Database;
                Transaction tr = db.TransactionManager.StartTransaction();
                using (tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    int i = 0;
                    foreach (ObjectId id in btr)
                    {
                        if (i >= _verticalAxisCount + _horizontalAxisCount)
                            break;
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        // Wrapping the entity, setting the style and saving writes the style into
                        // that entity's own extended data.
                        new SeparateAxis(ent) { Style = style }.SaveXProp();
                        i++;
                    }
                    tr.Commit();
                }
            }

            /// <summary>
            /// Puts each dimension's text point where MapToBlock draws that dimension: below the
            /// first horizontal axis for the vertical set, and left of the first vertical axis for
            /// the horizontal set. Axis 0's text sits one DimensionStep further out, on the overall
            /// dimension; other axes' text sits midway between the axis and its predecessor.
            /// Records with DimIsModified set keep their dragged position.
            /// </summary>
            public void RecalculateDimTextPoints(IOrthogonalGridPlanStyle style, double curScale)
            {
                // Для начала нужно узнать координаты первых осей

                AxisProps firstHAxis = GetHAxis(0);
                // With no horizontal axes a new record is used, so its field default Offset of 0
                // is the reference line.
                if (firstHAxis == null)
                    firstHAxis = new AxisProps();
                AxisProps firstVAxis = GetVAxis(0);
                if (firstVAxis == null)
                    firstVAxis = new AxisProps();

                // Смещаем положение текстовых меток размерных линий для каждой вертикальной оси в соответствии со свойствами стиля
                if (_verticalAxisCount > 1)
                {
                    // A single axis has no span to label, so sets of fewer than two are left
                    // alone.
                    for (int i = 0; i < _verticalAxisCount; i++)
                    {
                        AxisProps ap = this.GetVAxis(i);
                        if (!ap.DimIsModified)
                        {
                            AxisProps ap2;
                            // The overall dimension spans axis 0 to the last axis, so its text
                            // goes to their midpoint on the outer row.
                            if (i == 0)
                            {
                                ap2 = this.GetVAxis(_verticalAxisCount - 1);
                                // Example: first horizontal offset 0, DimensionOffset 10,
                                // DimensionStep 8 and scale 100 give Y = -1800; with vertical
                                // offsets 0, 6000 and 12000, the X set below is 6000.
                                ap.DimYTextMarker = firstHAxis.Offset - style.DimensionOffset * curScale - style.DimensionStep * curScale;
                            }
                            else
                            {
                                ap2 = this.GetVAxis(i - 1);
                                // Inner row: with the same numbers Y = -1000, and axis 2 gets X =
                                // (12000 + 6000) / 2 = 9000.
                                ap.DimYTextMarker = firstHAxis.Offset - style.DimensionOffset * curScale;
                            }
                            ap.DimXTextMarker = (ap.Offset + ap2.Offset) / 2;

                            this.SetVAxis(ap, i);
                        }
                    }
                }

                // Аналогично для горизонтальных
                if (_horizontalAxisCount > 1)
                {
                    // Mirrors the vertical pass with X and Y swapped: the row coordinate comes
                    // from the first vertical axis, and the midpoint lies along Y.
                    for (int i = 0; i < _horizontalAxisCount; i++)
                    {
                        AxisProps ap = this.GetHAxis(i);
                        if (!ap.DimIsModified)
                        {
                            AxisProps ap2;
                            if (i == 0)
                            {
                                ap2 = this.GetHAxis(_horizontalAxisCount - 1);
                                ap.DimXTextMarker = firstVAxis.Offset - style.DimensionOffset * curScale - style.DimensionStep * curScale;
                            }
                            else
                            {
                                ap2 = this.GetHAxis(i - 1);
                                ap.DimXTextMarker = firstVAxis.Offset - style.DimensionOffset * curScale;
                            }
                            ap.DimYTextMarker = (ap.Offset + ap2.Offset) / 2;

                            this.SetHAxis(ap, i);
                        }
                    }
                }
            }

            /// <summary>
            /// Multiplies every length in both sets by s; TransformBy calls it after resetting the
            /// block's own scale to 1. Example: s = 2 turns offsets 0 and 6000 into 0 and 12000.
            /// Dimension text points are left alone here, and TransformBy recomputes the unmodified
            /// ones right after.
            /// </summary>
            public void Scale(double s)
            {
                for (int i = 0; i < _verticalAxisCount; i++)
                {
                    AxisProps p = this.GetVAxis(i);
                    p.EndElevation *= s;
                    p.MarkerOffset *= s;
                    p.Offset *= s;
                    p.StartElevation *= s;
                    this.SetVAxis(p, i);
                }

                for (int i = 0; i < _horizontalAxisCount; i++)
                {
                    AxisProps p = this.GetHAxis(i);
                    p.EndElevation *= s;
                    p.MarkerOffset *= s;
                    p.Offset *= s;
                    p.StartElevation *= s;
                    this.SetHAxis(p, i);
                }
            }

            /// <summary>
            /// Maps stored segments data to block and its parts
            /// </summary>
            /// <param name="br"></param>
            public void MapToBlock(BlockReference br, double currentScale)
            {
                // Rebuilds every child entity of the block from the buffer, taking entities in
                // block order: the first vertical-count entities are vertical axes, the next
                // horizontal-count entities are horizontal axes, and all further ones are
                // dimensions, which is the order InitBlock creates them in.
                OrthogonalGridPlan ogp = new OrthogonalGridPlan(br);
                // The grid style supplies the dimension row distances and the continuous segment
                // length of the leaders.
                IOrthogonalGridPlanStyle ogs = ogp.Style as IOrthogonalGridPlanStyle;
                Database db = br.BlockTableRecord.Database;
                // An OpenCloseTransaction is used here; MapToBlock is also reached from the
                // Modified handler and from Explode.
                OpenCloseTransaction tr = new OpenCloseTransaction();
                using (tr)
                {
                    // Открывает проект в полноэкранном просмотре модели, выбирает объект,
                    // вызывает UNDO, нажимает Esc, выбирает объект и переходит в Пространствою
                    // исключение
                    BlockTableRecord btr = null;
                    // Any failure opening the block definition ends the method quietly, leaving
                    // the children as they were.
                    try
                    {
                        btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    }
                    catch
                    {
                        return;
                    }
                    int i = 0;
                    foreach (ObjectId id in btr)
                    {
                        // Once past the axis entities, the counter selects a dimension.
                        if (i >= _verticalAxisCount + _horizontalAxisCount)
                        {
                            // Попадаем сюда, когда у нас закончились оси. Дальнейшие объекты описывают
                            // линии размеров

                            AxisProps firstHAxis = GetHAxis(0);
                            // A missing first axis is replaced by a new record whose Offset is 0.
                            if (firstHAxis == null)
                                firstHAxis = new AxisProps();
                            AxisProps firstVAxis = GetVAxis(0);
                            if (firstVAxis == null)
                                firstVAxis = new AxisProps();

                            // dimIndex numbers the dimensions so vertical ones are 0..V-1 and
                            // horizontal ones start at V. With 1 or 2 vertical axes InitBlock made
                            // no dimension 0, so the index is shifted by one. Example: V = 2, H =
                            // 3 gives dimIndex 1 for the single vertical dimension and 2, 3, 4 for
                            // the horizontal ones.
                            int dimIndex = i - (_verticalAxisCount + _horizontalAxisCount);
                            if (_verticalAxisCount == 1 || _verticalAxisCount == 2)
                                dimIndex++;

                            RotatedDimension dim = (RotatedDimension)tr.GetObject(id, OpenMode.ForWrite);
                            // The dimension scale follows the grid's overall scale, so dimension
                            // sizes grow with it.
                            dim.Dimscale = currentScale;

                            // Vertical-axis dimensions measure along X and hang below the first
                            // horizontal axis.
                            if (dimIndex < _verticalAxisCount)
                            {
                                dim.Rotation = 0;

                                AxisProps firstAxis;
                                AxisProps lastAxis;
                                // Нарисуем таким образом первую размерную линию, она должна охватывать сразу все столбцы. 
                                if (dimIndex == 0 || _verticalAxisCount == 2)
                                {
                                    // The overall dimension, also used when exactly two axes
                                    // exist, runs from axis 0 to the last axis on the outer row,
                                    // (DimensionOffset + DimensionStep) * scale below the first
                                    // horizontal axis.
                                    firstAxis = this.GetVAxis(0);
                                    lastAxis = this.GetVAxis(_verticalAxisCount - 1);
                                    dim.XLine1Point = new Point3d(firstAxis.Offset, firstHAxis.Offset - ogs.DimensionOffset * currentScale - ogs.DimensionStep * currentScale, 0);
                                    dim.XLine2Point = new Point3d(lastAxis.Offset, firstHAxis.Offset - ogs.DimensionOffset * currentScale - ogs.DimensionStep * currentScale, 0);
                                    dim.DimLinePoint = new Point3d(firstAxis.Offset, firstHAxis.Offset - ogs.DimensionOffset * currentScale - ogs.DimensionStep * currentScale, 0);
                                }
                                // Остальные размерные линии соединяют текущую ось с соседней
                                else
                                {
                                    // Chain dimension k joins axis k to axis k-1 on the inner row,
                                    // DimensionOffset * scale below the first horizontal axis.
                                    firstAxis = this.GetVAxis(dimIndex);
                                    lastAxis = this.GetVAxis(dimIndex - 1);

                                    dim.XLine1Point = new Point3d(firstAxis.Offset, firstHAxis.Offset - ogs.DimensionOffset * currentScale, 0);
                                    dim.XLine2Point = new Point3d(lastAxis.Offset, firstHAxis.Offset - ogs.DimensionOffset * currentScale, 0);
                                    dim.DimLinePoint = new Point3d(firstAxis.Offset, firstHAxis.Offset - ogs.DimensionOffset * currentScale, 0);
                                }
                                // Text goes to the point stored in the axis record, either
                                // computed by RecalculateDimTextPoints or dragged by the user; the
                                // dimension block is then regenerated so the change shows.
                                dim.TextPosition = new Point3d(firstAxis.DimXTextMarker, firstAxis.DimYTextMarker, 0);
                                dim.RecomputeDimensionBlock(true);
                            }

                            // Теперь размерные линии горизонтальных осей
                            else
                            {
                                // Horizontal-axis dimensions are rotated a quarter turn and hang
                                // left of the first vertical axis.
                                dim.Rotation = Math.PI / 2;
                                // Index inside the horizontal set; at dimIndex == V this is axis
                                // 0, the start of the overall dimension.
                                AxisProps firstAxis = this.GetHAxis(dimIndex - _verticalAxisCount);
                                if (dimIndex == _verticalAxisCount)
                                {
                                    AxisProps lastAxis = this.GetHAxis(_horizontalAxisCount - 1);
                                    // Example: first vertical offset 0, DimensionOffset 10,
                                    // DimensionStep 8 and scale 100 put the overall line at X =
                                    // -1800 and chain lines at X = -1000.
                                    dim.XLine1Point = new Point3d(firstVAxis.Offset - ogs.DimensionOffset * currentScale - ogs.DimensionStep * currentScale, firstAxis.Offset, 0);
                                    dim.XLine2Point = new Point3d(firstVAxis.Offset - ogs.DimensionOffset * currentScale - ogs.DimensionStep * currentScale, lastAxis.Offset, 0);
                                    dim.DimLinePoint = new Point3d(firstVAxis.Offset - ogs.DimensionOffset * currentScale - ogs.DimensionStep * currentScale, firstAxis.Offset, 0);
                                }
                                else
                                {
                                    // The chain dimension joins horizontal axis j to axis j-1,
                                    // where j = dimIndex - V.
                                    AxisProps lastAxis = this.GetHAxis(dimIndex - 1 - _verticalAxisCount);
                                    dim.XLine1Point = new Point3d(firstVAxis.Offset - ogs.DimensionOffset * currentScale, firstAxis.Offset, 0);
                                    dim.XLine2Point = new Point3d(firstVAxis.Offset - ogs.DimensionOffset * currentScale, lastAxis.Offset, 0);
                                    dim.DimLinePoint = new Point3d(firstVAxis.Offset - ogs.DimensionOffset * currentScale, firstAxis.Offset, 0);
                                }
                                dim.TextPosition = new Point3d(firstAxis.DimXTextMarker, firstAxis.DimYTextMarker, 0);
                                dim.RecomputeDimensionBlock(true);
                            }
                            // Layer, colour and the other common properties are copied from the
                            // block reference.
                            dim.SetPropertiesFrom(br);
                        }
                        else
                        {
                            // Если перед нами подчиненный выносной столбец и элемент ортогональной сетки, то нужно их перестроить в соответствии с последними
                            // значениями их свойств
                            Entity e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                            SeparateAxis p = new SeparateAxis(e);
                            p.OverallScale = currentScale;
                            e.SetPropertiesFrom(br);
                            // Falls back to the default separate axis style when the leader
                            // carries none, since the marker offset and radius are needed below.
                            ISeparateAxisStyle s = p.Style as ISeparateAxisStyle;
                            if (s == null)
                                s = StyleManager.GetDefaultStyle(typeof(SeparateAxis)) as ISeparateAxisStyle;

                            // Indices below the vertical count are vertical axes: they sit at X =
                            // Offset and run from StartElevation to EndElevation along Y.
                            if (i < _verticalAxisCount)
                            {
                                AxisProps ap = GetVAxis(i);
                                p.FirstPoint = new Point3d(ap.Offset, ap.StartElevation, 0);
                                p.SecondPoint = new Point3d(ap.Offset, ap.EndElevation, 0);
                                // The marker point is shifted sideways by MarkerOffset and pulled
                                // back along the axis by (style MarkerOffset - MarkerRadius) *
                                // scale. Example: EndElevation -2300, style values 12 and 4, scale
                                // 100 give Y = -2300 - 800 = -3100.
                                p.MarkerPoint = new Point3d(ap.Offset + ap.MarkerOffset, ap.EndElevation - (s.MarkerOffset - s.MarkerRadius) * currentScale, 0);
                                // Continuous part of the axis line: style FractureOffset plus
                                // DimensionStep, scaled.
                                p.ContinuousSegment = (ogs.FractureOffset + ogs.DimensionStep) * currentScale;
                                p.NumberOfMarkers = ap.NumOfMarkers;
                                p.AxisPrefix1 = ap.Prefix1;
                                // Each name setter is wrapped, so an exception from one name
                                // leaves only that name unchanged and the rest of the axis is
                                // still written.
                                try
                                {
                                    p.AxisName1 = ap.Name1;
                                }
                                catch { }
                                p.AxisSuffix1 = ap.Suffix1;

                                p.AxisPrefix2 = ap.Prefix2;
                                try
                                {
                                    p.AxisName2 = ap.Name2;
                                }
                                catch { }
                                p.AxisSuffix2 = ap.Suffix2;

                                p.AxisPrefix3 = ap.Prefix3;
                                try
                                {
                                    p.AxisName3 = ap.Name3;
                                }
                                catch { }
                                p.AxisSuffix3 = ap.Suffix3;
                            }
                            else
                            {
                                // Перед нами горизонтальный столбец
                                AxisProps ap = GetHAxis(i - _verticalAxisCount);
                                // Horizontal axes swap roles: elevations run along X and Offset is
                                // the Y position; the record index is i minus the vertical count.
                                p.FirstPoint = new Point3d(ap.StartElevation, ap.Offset, 0);
                                p.SecondPoint = new Point3d(ap.EndElevation, ap.Offset, 0);
                                // Same marker rule as for vertical axes, applied along X.
                                p.MarkerPoint = new Point3d(ap.EndElevation - (s.MarkerOffset - s.MarkerRadius) * currentScale, ap.Offset + ap.MarkerOffset, 0);
                                p.ContinuousSegment = (ogs.FractureOffset + ogs.DimensionStep) * currentScale;
                                p.NumberOfMarkers = ap.NumOfMarkers;
                                p.AxisPrefix1 = ap.Prefix1;
                                try
                                {
                                    p.AxisName1 = ap.Name1;
                                }
                                catch { }
                                p.AxisSuffix1 = ap.Suffix1;

                                p.AxisPrefix2 = ap.Prefix2;
                                try
                                {
                                    p.AxisName2 = ap.Name2;
                                }
                                catch { }
                                p.AxisSuffix2 = ap.Suffix2;

                                p.AxisPrefix3 = ap.Prefix3;
                                try
                                {
                                    p.AxisName3 = ap.Name3;
                                }
                                catch { }
                                p.AxisSuffix3 = ap.Suffix3;
                            }
                            // The flag and the saved extended data keep each leader marked as a
                            // member of this grid.
                            p.IsInGrid = true;
                            p.SaveXProp();
                        }
                        // The counter advances for every child, so block order alone decides which
                        // record or dimension each entity gets.
                        i++;
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Plain record for one axis, serialized to a fixed 87-byte layout: four doubles at 0, 8,
        /// 16 and 24; the marker count at 32; nine 4-byte name fields from 34 to 69; the modified
        /// flag at 70; and two text-point doubles at 71 and 79.
        /// </summary>
        public class AxisProps
        {
            /// <summary>
            /// Position across the axis: X for a vertical axis, Y for a horizontal one, local to
            /// the block reference.
            /// </summary>
            public double Offset;
            /// <summary>
            /// Start of the axis line, measured along the axis's own direction.
            /// </summary>
            public double StartElevation;
            /// <summary>
            /// End of the axis line at the marker side; SetSAStyle sets it to -(DimensionOffset +
            /// DimensionStep + FractureOffset) * scale.
            /// </summary>
            public double EndElevation;
            /// <summary>
            /// Sideways shift of the marker from the axis line.
            /// </summary>
            public double MarkerOffset;
            /// <summary>
            /// Number of stacked marker circles; WorldDraw adds a second circle for 2 or more and a
            /// third only for exactly 3.
            /// </summary>
            public ushort NumOfMarkers;
            /// <summary>
            /// Byte width of every name field; longer text is cut to this many encoded bytes.
            /// </summary>
            private const int MAXNAMECHARS = 4;

            // Параметры приставки
            public string Prefix1;
            public string Name1;
            public string Suffix1;

            // Параметры префикса
            public string Prefix2;
            public string Name2;
            public string Suffix2;

            // Параметры псевдонима
            public string Prefix3;
            public string Name3;
            public string Suffix3;

            /// <summary>
            /// Set once the user drags the dimension text; RecalculateDimTextPoints then keeps
            /// DimXTextMarker and DimYTextMarker as they are.
            /// </summary>
            public bool DimIsModified;
            /// <summary>
            /// Dimension text point in block-local coordinates.
            /// </summary>
            public double DimXTextMarker;
            public double DimYTextMarker;

            /// <summary>
            /// Defaults: one marker and empty strings, so a fresh record can be saved without null
            /// names reaching the encoder.
            /// </summary>
            public AxisProps()
            {
                NumOfMarkers = 1;
                Name1 = Name2 = Name3 = string.Empty;

                Prefix1 = Prefix2 = Prefix3 = string.Empty;

                Suffix1 = Suffix2 = Suffix3 = string.Empty;
            }

            /// <summary>
            /// Sum of the serialized fields: 4 * 8 + 2 + 3 * 4 + 6 * 4 + 1 + 2 * 8 = 87 bytes. It
            /// must match the offsets in SaveToByteArray and LoadFromByteArray, and changing it
            /// shifts every record in already stored buffers.
            /// </summary>
            public static int GetSize()
            {
                return sizeof(double) + sizeof(double) + sizeof(double) + sizeof(double) + sizeof(ushort) +
                    MAXNAMECHARS + MAXNAMECHARS + MAXNAMECHARS +
                    MAXNAMECHARS * 6 + 1 + sizeof(double) + sizeof(double);
            }

            /// <summary>
            /// Encodes with code page 1251 and fits the bytes into a zero-filled 4-byte field:
            /// shorter text is padded with zero bytes and longer text is cut. Example: a
            /// 6-character name keeps only its first 4 bytes.
            /// </summary>
            byte[] CodeString(string s)
            {
                byte[] bytes = Encoding.GetEncoding(1251).GetBytes(s);
                byte[] retn = new byte[MAXNAMECHARS];

                if (bytes.Length >= MAXNAMECHARS)
                    Array.Copy(bytes, 0, retn, 0, MAXNAMECHARS);
                else
                    Array.Copy(bytes, 0, retn, 0, bytes.Length);
                return retn;
            }

            /// <summary>
            /// Rebuilds the text by dropping every zero character, which removes the padding
            /// CodeString added.
            /// </summary>
            string DecodeString(char[] s)
            {
                string r = string.Empty;
                foreach (char c in s)
                    if (c != '\0')
                        r += c;

                return r;
            }

            public void SaveToByteArray(byte[] arr, int startIndex)
            {
                // Each double is written in platform byte order at its fixed offset from
                // startIndex; the array must have room for startIndex + 87 bytes.
                Array.Copy(BitConverter.GetBytes(Offset), 0, arr, startIndex, sizeof(double));
                Array.Copy(BitConverter.GetBytes(StartElevation), 0, arr, startIndex + sizeof(double), sizeof(double));
                Array.Copy(BitConverter.GetBytes(EndElevation), 0, arr, startIndex + sizeof(double) * 2, sizeof(double));
                Array.Copy(BitConverter.GetBytes(MarkerOffset), 0, arr, startIndex + sizeof(double) * 3, sizeof(double));
                // The marker count takes 2 bytes at offset 32, and the name fields start right
                // after it, at 34.
                Array.Copy(BitConverter.GetBytes(NumOfMarkers), 0, arr, startIndex + sizeof(double) * 4, sizeof(ushort));

                // The nine name fields follow in a fixed order (prefix, name and suffix for the
                // first, second and third label sets), field k at offset 34 + 4 * k.
                byte[] encName = CodeString(Prefix1);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4, MAXNAMECHARS);

                encName = CodeString(Name1);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4 + MAXNAMECHARS, MAXNAMECHARS);

                encName = CodeString(Suffix1);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4 + MAXNAMECHARS * 2, MAXNAMECHARS);

                encName = CodeString(Prefix2);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4 + MAXNAMECHARS * 3, MAXNAMECHARS);

                encName = CodeString(Name2);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4 + MAXNAMECHARS * 4, MAXNAMECHARS);

                encName = CodeString(Suffix2);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4 + MAXNAMECHARS * 5, MAXNAMECHARS);

                encName = CodeString(Prefix3);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4 + MAXNAMECHARS * 6, MAXNAMECHARS);

                encName = CodeString(Name3);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4 + MAXNAMECHARS * 7, MAXNAMECHARS);

                encName = CodeString(Suffix3);
                Array.Copy(encName, 0, arr, startIndex + sizeof(ushort) + sizeof(double) * 4 + MAXNAMECHARS * 8, MAXNAMECHARS);

                // Offset 70 holds one byte for the modified flag, written as 1 or 0.
                int curbuf = startIndex + sizeof(double) * 4 + sizeof(ushort) + MAXNAMECHARS * 9;
                if (DimIsModified)
                    arr[curbuf] = 1;
                else
                    arr[curbuf] = 0;

                // The text-point doubles occupy offsets 71 and 79, the last bytes of the 87-byte
                // record.
                Array.Copy(BitConverter.GetBytes(DimXTextMarker), 0, arr, curbuf + 1, sizeof(double));
                Array.Copy(BitConverter.GetBytes(DimYTextMarker), 0, arr, curbuf + 1 + sizeof(double), sizeof(double));
            }

            /// <summary>
            /// Inverse of SaveToByteArray, reading the same offsets; any non-zero flag byte reads
            /// as modified.
            /// </summary>
            public void LoadFromByteArray(byte[] arr, int startIndex)
            {
                Offset = BitConverter.ToDouble(arr, startIndex);
                StartElevation = BitConverter.ToDouble(arr, startIndex + sizeof(double));
                EndElevation = BitConverter.ToDouble(arr, startIndex + sizeof(double) * 2);
                MarkerOffset = BitConverter.ToDouble(arr, startIndex + sizeof(double) * 3);
                NumOfMarkers = BitConverter.ToUInt16(arr, startIndex + sizeof(double) * 4);

                char[] chrs;
                // Name fields begin at offset 34, and curbuf advances 4 bytes per field.
                int curbuf = startIndex + sizeof(double) * 4 + sizeof(ushort);

                // Параметры приставки
                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Prefix1 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Name1 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Suffix1 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                // Параметры префикса
                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Prefix2 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Name2 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Suffix2 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                // Параметры псевдонима
                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Prefix3 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Name3 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                chrs = Encoding.GetEncoding(1251).GetChars(arr, curbuf, MAXNAMECHARS);
                Suffix3 = DecodeString(chrs);
                curbuf += MAXNAMECHARS;

                // After the nine fields, curbuf is at offset 70, the flag byte.
                if (arr[curbuf] == 0)
                    DimIsModified = false;
                else
                    DimIsModified = true;
                DimXTextMarker = BitConverter.ToDouble(arr, curbuf + 1);
                DimYTextMarker = BitConverter.ToDouble(arr, curbuf + 1 + sizeof(double));
            }
        }

        /// <summary>
        /// Описывает ручку ортогональной сетки
        /// </summary>
        private class OrthogonalGridPlanGripData : TelrarexGripData
        {
            /// <summary>
            /// Тип ручки
            /// </summary>
            public enum GripType
            {
                /// <summary>
                /// Ручка оси: влияет на расстояние между осями, удлиняет или укорачивает оси, влияет на точку привязки текста размерной линии
                /// </summary>
                Axis,

                /// <summary>
                /// Ручка размерной линии: просто двигает текст размерной линии, устанавливая флаг DimIsModified, чтобы позиция размерной линии
                /// перестала пересчитываться из положения верхней оси
                /// </summary>
                Dimension,

                /// <summary>
                /// Ручка редактирования: вызывает команду редактирования осей
                /// </summary>
                Edit
            }

            /// <summary>
            /// Which axis set an Edit grip belongs to; it is passed to the edit command as _H or
            /// _V.
            /// </summary>
            public OrthogonalGridPlan.AxisOrientation Orientation;
            /// <summary>
            /// Role of the grip. Its default value is Axis, so GetGripPoints sets it only for Edit
            /// and Dimension grips.
            /// </summary>
            public GripType gripType;

            #region AutoCAD's callbacks

            /// <summary>
            /// Edit grips get their own icon; other grip types fall through to the base drawing.
            /// </summary>
            public override bool ViewportDraw(ViewportDraw worldDraw, ObjectId entityId, GripData.DrawType type, Point3d? imageGripPoint, int gripSizeInPixels)
            {
                if (gripType == GripType.Edit)
                {
                    CoordinateSystem3d ecs = GetECS(entityId);
                    // Converts the grip size from pixels to drawing units at the grip location, so
                    // the icon keeps a constant screen size. Example: a 5-pixel grip at 2 pixels
                    // per unit gives u = 2.5.
                    Point2d pixelsPerUnit = worldDraw.Viewport.GetNumPixelsInUnitSquare(GripPoint);
                    double uiPixelConversionX = (double)gripSizeInPixels / pixelsPerUnit.X;

                    // A rectangle spanning -u..u across and 1.5u..2u upward from the grip point,
                    // in the entity's ECS.
                    Point3dCollection pts = new Point3dCollection();
                    pts.Add(GripPoint - uiPixelConversionX * ecs.Xaxis + (uiPixelConversionX + uiPixelConversionX / 2) * ecs.Yaxis);
                    pts.Add(GripPoint - uiPixelConversionX * ecs.Xaxis + (uiPixelConversionX + uiPixelConversionX) * ecs.Yaxis);
                    pts.Add(GripPoint + uiPixelConversionX * ecs.Xaxis + (uiPixelConversionX + uiPixelConversionX) * ecs.Yaxis);
                    pts.Add(GripPoint + uiPixelConversionX * ecs.Xaxis + (uiPixelConversionX + uiPixelConversionX / 2) * ecs.Yaxis);

                    // A triangle with its base at height u and its tip at -u, pointing down toward
                    // the grip point.
                    Point3dCollection arrow = new Point3dCollection();
                    arrow.Add(GripPoint - uiPixelConversionX * ecs.Xaxis + uiPixelConversionX * ecs.Yaxis);
                    arrow.Add(GripPoint + uiPixelConversionX * ecs.Xaxis + uiPixelConversionX * ecs.Yaxis);
                    arrow.Add(GripPoint - uiPixelConversionX * ecs.Yaxis);

                    // Both shapes are drawn filled first, then drawn again unfilled in black to
                    // outline them.
                    worldDraw.SubEntityTraits.FillType = FillType.FillAlways;
                    worldDraw.Geometry.Polygon(arrow);
                    worldDraw.Geometry.Polygon(pts);
                    worldDraw.SubEntityTraits.FillType = FillType.FillNever;
                    worldDraw.SubEntityTraits.TrueColor = new EntityColor(0, 0, 0);
                    worldDraw.Geometry.Polygon(arrow);
                    worldDraw.Geometry.Polygon(pts);
                    return true;
                }
                return base.ViewportDraw(worldDraw, entityId, type, imageGripPoint, gripSizeInPixels);
            }

            /// <summary>
            /// A hot Edit grip launches the axis edit command instead of starting a drag; other
            /// grips use the base behaviour.
            /// </summary>
            public override GripData.ReturnValue OnHotGrip(ObjectId entityId, GripData.Context contextFlags)
            {
                if (gripType == GripType.Edit)
                {
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    string orient;
                    if (Orientation == OrthogonalGridPlan.AxisOrientation.Horizontal)
                    {
                        orient = "_H";
                    }
                    else
                    {
                        orient = "_V";
                    }

                    // The command text carries the orientation flag and this grip's Id, which
                    // GetGripPoints set to the axis index; the trailing space ends the input.
                    // Returning GripHotToWarm takes the grip out of the hot state.
                    doc.SendStringToExecute("_.SIBOGPEDIT " + orient + " " + this.Id + " ", true, false, false);
                    return GripData.ReturnValue.GripHotToWarm;
                }
                return base.OnHotGrip(entityId, contextFlags);
            }

            #endregion
        }

        /// <summary>
        /// Extended data stores the buffer as binary chunks of 255 bytes.
        /// </summary>
        private const int BINARYBUFFERCHUNKSIZE = 255;
        /// <summary>
        /// Number of chunks SaveXProp writes and the most LoadXProp can take.
        /// </summary>
        private const int BINARYBUFFERCHUNKCOUNT = 62;
        /// <summary>
        /// Total buffer size, 255 * 62 = 15810 bytes: the length of BinaryBuffer and of the scratch
        /// array in AddVAxis.
        /// </summary>
        private const int BUF_LEN = BINARYBUFFERCHUNKSIZE * BINARYBUFFERCHUNKCOUNT;

        /// <summary>
        /// Raw axis data, created on first use by BinaryBuffer and filled by LoadXProp.
        /// </summary>
        byte[] _binaryBuffer;
        /// <summary>
        /// Cached view over _binaryBuffer, built by Data.
        /// </summary>
        OrthogonalGridPlanData _dt;

        public OrthogonalGridPlan(Entity acadEnt): base (acadEnt)
        {
        }

        public OrthogonalGridPlan(Entity acadEnt, Overrule overrule) : base(acadEnt, overrule)
        {
        }

        #region IEntity Members

        /// <summary>
        /// The display name comes from the resources.
        /// </summary>
        public override string EntityName
        {
            get
            {
                return Properties.Resources.OrthogonalGridPlan;
            }
        }

        /// <summary>
        /// Проводит трансформации осей и значений отметок, а так же перестраивает выносные столбцы
        /// </summary>
        /// <param name="transform">Трансформация</param>
        public override void TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d transform)
        {
            // The block reference is transformed first; its scale is then forced back to 1, and
            // the transform's scale is applied to the axis data instead.
            base.TransformBy(transform);

            // Всегда 1. Остальное компенсируется внутренней логикой
            BaseEntity.ScaleFactors = new Scale3d(1, 1, 1);
            // Only the magnitude of the transform's scale is used.
            double factor = Math.Abs(transform.GetScale());

            IOrthogonalGridPlanStyle ogpStyle = Style as IOrthogonalGridPlanStyle;

            // Order matters: lengths are scaled, text points are recomputed from the new offsets,
            // then the children are rebuilt and everything is saved.
            Data.Scale(factor);

            Data.RecalculateDimTextPoints(ogpStyle, OverallScale);

            Data.MapToBlock(BaseEntity, OverallScale);

            SaveXProp();
        }

        #endregion

        #region IScalableEntity Members

        [XProperty(1040, 1.0)]
        public override double OverallScale
        {
            get
            {
                return base.OverallScale;
            }
            set
            {
                // Setting the scale recomputes dimension text points at once, since their rows lie
                // DimensionOffset and DimensionStep times the scale from the first axes; the
                // children are not rebuilt here.
                base.OverallScale = value;
                Data.RecalculateDimTextPoints(Style as IOrthogonalGridPlanStyle, value);
            }
        }

        /// <summary>
        /// Scale as exposed as a property; unlike OverallScale, setting it also moves axis ends and
        /// rebuilds the block.
        /// </summary>
        public double PropertyScale
        {
            get
            {
                return OverallScale;
            }
            set
            {
                IOrthogonalGridPlanStyle ogpStyle = Style as IOrthogonalGridPlanStyle;


                // Both distances must be read before OverallScale changes, because cur uses the
                // old scale. Example: DimensionOffset 10, DimensionStep 8, scale 100 changed to 50
                // gives cur 1800 and newV 900, so every EndElevation rises by 900 to stay just
                // past the smaller dimension rows.
                double cur = (ogpStyle.DimensionOffset + ogpStyle.DimensionStep) * OverallScale;
                double newV = (ogpStyle.DimensionOffset + ogpStyle.DimensionStep) * value;
                OverallScale = value;

                AxisOrientation ao = AxisOrientation.Horizontal;
                // Two passes over every axis record, first horizontal, then vertical.
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < Data.GetAxisCount(ao); j++)
                    {
                        AxisProps p = Data.GetAxis(ao, j);
                        p.EndElevation -= (newV - cur);
                        Data.SetAxis(ao, p, j);
                    }
                    ao = AxisOrientation.Vertical;
                }

                // Children are rebuilt and the buffer stored only after all records are updated.
                Data.MapToBlock(BaseEntity, OverallScale);
                SaveXProp();

            }
        }

        #endregion 
        /// <summary>
        /// After the base loads the style defaults, the separate axis style's text style and height
        /// are copied onto every leader in the block.
        /// </summary>
        public override void LoadDefaultsFromStyle()
        {
            base.LoadDefaultsFromStyle();
            // Подбираем стиль для подчиненных столбцов
            ISeparateAxisStyle sas = null;
            IOrthogonalGridPlanStyle ogpStyle = Style as IOrthogonalGridPlanStyle;
            Guid sasG = Guid.Empty;
            if (ogpStyle != null)
                sasG = ogpStyle.SeparateAxisStyleId;

            // The style id is resolved only for a reference that is already in a database; when
            // the id is empty, unresolved or cannot be looked up, the default separate axis style
            // is used.
            if (sasG != Guid.Empty && BaseEntity.Database != null)
                sas = StyleDBManager.Instance.UseStyle(BaseEntity.Database, sasG) as ISeparateAxisStyle;
            if (sas == null)
                sas = StyleManager.GetDefaultStyle(typeof(SeparateAxis)) as ISeparateAxisStyle;

            // Теперь собственно меняем их
            if (sas != null)
            {
                // This transaction runs on the active document's transaction manager rather than
                // the entity's own database.
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Transaction tr = doc.TransactionManager.StartTransaction();
                using (tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                    foreach (ObjectId id in btr)
                    {
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        // Only leaders are axis entities; dimensions are skipped.
                        if (ent is MLeader)
                            new SeparateAxis(ent) { TextStyleName = sas.TextStyleName, TextHeight = sas.TextHeight }.SaveXProp();
                    }
                    tr.Commit();
                }
            }
        }

        #region other methods

        /// <summary>
        /// The getter reports the first leader's text style, or ObjectId.Null if the block has no
        /// leader; the setter writes the id to every leader.
        /// </summary>
        public ObjectId TextStyle
        {
            get
            {
                OnProperty();
                ObjectId ret = ObjectId.Null;
                OpenCloseTransaction tr = new OpenCloseTransaction();
                using (tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                    foreach (ObjectId id in btr)
                    {
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        if (ent is MLeader)
                        {
                            MLeader ml = (MLeader)ent;
                            ret = ml.TextStyleId;
                            break;
                        }
                    }
                    tr.Commit();
                }
                return ret;
            }
            set
            {
                OnProperty();
                Database db = BaseEntity.Database;
                if (db == null)
                    db = Application.DocumentManager.MdiActiveDocument.Database;
                Transaction tr = db.TransactionManager.StartTransaction();
                using (tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                    foreach (ObjectId id in btr)
                    {
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        if (ent is MLeader)
                        {
                            MLeader ml = (MLeader)ent;
                            ml.TextStyleId = value;
                        }
                    }

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Name-based access: the setter starts from the current id, lets MLeaderWrapper turn the
        /// name into an id, and writes it to all leaders through TextStyle.
        /// </summary>
        public string TextStyleName
        {
            get
            {
                return MLeaderWrapper.GetTextStyleName(this.TextStyle);
            }
            set
            {
                ObjectId id = TextStyle;
                MLeaderWrapper.SetTextStyleName(value, ref id, _acadEnt);
                TextStyle = id;
            }
        }

        /// <summary>
        /// The getter returns the first leader's axis text height, or 3.5 when the block has no
        /// leader; the setter updates every leader.
        /// </summary>
        public double TextHeight
        {
            get
            {
                OnProperty();
                double ret = 3.5;
                OpenCloseTransaction tr = new OpenCloseTransaction();
                using (tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                    foreach (ObjectId id in btr)
                    {
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        if (ent is MLeader)
                        {
                            SeparateAxis axis = new SeparateAxis(ent);
                            if (axis != null)
                            {
                                ret = axis.TextHeight;
                                break;
                            }
                        }
                    }
                    tr.Commit();
                }

                return ret;
            }
            set
            {
                OnProperty();
                // Zero, negative and vanishingly small heights are refused with an AutoCAD
                // exception before anything is opened.
                if (value <= double.Epsilon)
                    throw new Autodesk.AutoCAD.Runtime.Exception((ErrorStatus)151);

                Database db = BaseEntity.Database;
                if (db == null)
                    db = Application.DocumentManager.MdiActiveDocument.Database;

                Transaction tr = db.TransactionManager.StartTransaction();
                using (tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                    foreach (ObjectId id in btr)
                    {
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        if (ent is MLeader)
                        {
                            // Each leader's height is set through its axis wrapper and saved to
                            // that leader's extended data.
                            SeparateAxis axis = new SeparateAxis(ent);
                            if (axis != null)
                            {
                                axis.TextHeight = value;
                                axis.SaveXProp();
                            }
                        }
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// The getter reports the dimension style of the first rotated dimension in the block, or
        /// ObjectId.Null; the setter applies the id to every rotated dimension.
        /// </summary>
        public ObjectId DimensionStyle
        {
            get
            {
                OnProperty();
                ObjectId ret = ObjectId.Null;
                OpenCloseTransaction tr = new OpenCloseTransaction();
                using (tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                    foreach (ObjectId id in btr)
                    {
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        if (ent is RotatedDimension)
                        {
                            RotatedDimension dim = (RotatedDimension)ent;
                            ret = dim.DimensionStyle;
                            break;
                        }
                    }
                    tr.Commit();
                }
                return ret;
            }
            set
            {
                OnProperty();
                Database db = BaseEntity.Database;
                if (db == null)
                    db = Application.DocumentManager.MdiActiveDocument.Database;

                Transaction tr = db.TransactionManager.StartTransaction();
                using (tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                    foreach (ObjectId id in btr)
                    {
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        if (ent is RotatedDimension)
                        {
                            RotatedDimension dim = (RotatedDimension)ent;
                            dim.DimensionStyle = value;
                        }
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Returns an empty string when there is no dimension or the id does not open as a
        /// dimension style record.
        /// </summary>
        public string DimensionsStyleName
        {
            get
            {
                string ret = "";
                ObjectId id = DimensionStyle;
                if (!id.IsNull)
                {
                    OpenCloseTransaction tr = new OpenCloseTransaction();
                    using (tr)
                    {
                        DimStyleTableRecord dr = tr.GetObject(id, OpenMode.ForRead) as DimStyleTableRecord;
                        if (dr != null)
                            ret = dr.Name;
                        tr.Commit();
                    }
                }

                return ret;
            }
            set
            {
                // An unknown name leaves the id Null, so the dimension style stays unchanged.
                ObjectId id = ObjectId.Null;
                Database db = BaseEntity.Database;
                if (db == null)
                    db = Application.DocumentManager.MdiActiveDocument.Database;
                Transaction tr = db.TransactionManager.StartTransaction();
                using (tr)
                {
                    DimStyleTable dimst = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    if (dimst.Has(value))
                        id = dimst[value];
                    tr.Commit();
                }
                if (!id.IsNull)
                    DimensionStyle = id;
            }
        }

        /// <summary>
        /// Точка привязки (рассчитывается как точка привязки начала вертикального и горизонтального столбца)
        /// </summary>
        public Point3d InsertionPoint
        {
            // The insertion point is where the first vertical and first horizontal axes cross,
            // converted to world coordinates using the reference's rotation. Example: Position
            // (100, 100), rotation 0 and first offsets 5 and 3 give (105, 103); a set with no axes
            // counts as offset 0.
            get
            {
                AxisProps v = Data.GetAxis(AxisOrientation.Vertical, 0);
                AxisProps h = Data.GetAxis(AxisOrientation.Horizontal, 0);

                double insP = 0;
                double insP2 = 0;
                if (v != null)
                    insP = v.Offset;
                if (h != null)
                    insP2 = h.Offset;
                Vector3d normal = BaseEntity.GetPlane().Normal;
                CoordinateSystem3d ecs = BaseEntity.GetPlane().GetCoordinateSystem();
                return BaseEntity.Position + ecs.Xaxis.RotateBy(BaseEntity.Rotation, normal) * insP +
                    ecs.Yaxis.RotateBy(BaseEntity.Rotation, normal) * insP2;
            }
            set
            {
                // Moves the reference so the insertion point lands on value while the axis data
                // stays as it is; continuing the example, setting (0, 0) moves Position to (-5,
                // -3).
                Point3d curinsP = InsertionPoint;
                Vector3d v = curinsP.GetVectorTo(BaseEntity.Position);
                BaseEntity.Position = value + v;
            }
        }
        #endregion

        #region Data helpers
        /// <summary>
        /// Lazily created full-length buffer; it starts all zero, which reads as zero axes in both
        /// sets.
        /// </summary>
        private byte[] BinaryBuffer
        {
            get
            {
                if (_binaryBuffer == null)
                    _binaryBuffer = new byte[BUF_LEN];

                return _binaryBuffer;
            }
        }

        /// <summary>
        /// Для манипулячия данными ортогональной сетки
        /// </summary>
        public OrthogonalGridPlanData Data
        {
            // Built once over BinaryBuffer; since both hold the same array, buffer contents loaded
            // later by LoadXProp are seen through Data.
            get
            {
                if (_dt == null)
                {
                    _dt = new OrthogonalGridPlanData(BinaryBuffer);
                }
                OnProperty();
                return _dt;
            }
        }

        /// <summary>
        /// Сохраняет свойства в расширенные данные объекта AutoCAD-а
        /// </summary>
        public override void SaveXProp()
        {


            // The block definition is first made private to this reference: GetBlockReferenceIds
            // lists every reference to it, and more than one means another reference shares it.
            Database db = BaseEntity.BlockTableRecord.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                ObjectIdCollection ids = btr.GetBlockReferenceIds(true, true);

                if (ids.Count > 1)
                {
                    //При копировании объекта его вхождения используют общий блок и изменяют значения друг друга
                    //Поэтому создаем для этого вхождения отдельную копию блока
                    BlockTableRecord newBtr = new BlockTableRecord();
                    // The *U name makes the new definition an anonymous block, so each copy gets
                    // its own unique definition.
                    newBtr.Name = "*U";
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                    bt.Add(newBtr);
                    tr.AddNewlyCreatedDBObject(newBtr, true);
                    // Each child is cloned in block order, which MapToBlock relies on, and
                    // appended to the new definition.
                    foreach (ObjectId id in btr)
                    {
                        Entity ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        Entity ent2 = ent.Clone() as Entity;
                        newBtr.AppendEntity(ent2);
                        tr.AddNewlyCreatedDBObject(ent2, true);
                    }

                    // This reference is repointed at the copy; the other references keep the
                    // original definition.
                    BaseEntity.BlockTableRecord = newBtr.ObjectId;
                }
                tr.Commit();
            }
          
            // Base properties are written first, then the chunks are appended to the same
            // application's extended data, in the order LoadXProp reads them back after
            // LoadXPropBase.
            base.SaveXProp();


            ResultBuffer rb = _acadEnt.GetXDataForApplication(TelrarexApp.AppName);
            int i;
            // All 62 chunks are written every time, however many axes are used, so the stored size
            // is constant.
            for (i = 0; i < BINARYBUFFERCHUNKCOUNT; i++)
            {
                byte[] temp = new byte[BINARYBUFFERCHUNKSIZE];
                Array.Copy(BinaryBuffer, i * BINARYBUFFERCHUNKSIZE, temp, 0, BINARYBUFFERCHUNKSIZE);
                rb.Add(new TypedValue((int)DxfCode.ExtendedBinaryChunk, temp));
            }

            _acadEnt.XData = rb;
            // Removing the handler before adding it keeps the static handler attached only once to
            // this entity, however often SaveXProp runs.
            try { _acadEnt.Modified -= _acadEnt_Modified; }
            catch (System.Exception) { }
            _acadEnt.Modified += _acadEnt_Modified; 
        }

        /// <summary>
        /// Keeps the children in step with the buffer when the entity changes, by finding the
        /// entity's wrapper and rebuilding the block from its data.
        /// </summary>
        static void _acadEnt_Modified(object sender, EventArgs e)
        {
            OrthogonalGridPlan grid = EntityWrapper.GetWrapper(sender as Entity) as OrthogonalGridPlan;
            if (grid != null)
                grid.Data.MapToBlock(grid.BaseEntity, grid.OverallScale);
        }

        /// <summary>
        /// While dragging, a lightweight preview of axis lines and markers is drawn straight from
        /// the buffer; otherwise the base drawing is used.
        /// </summary>
        public override bool WorldDraw(WorldDraw wd)
        {
            if (!wd.IsDragging)
                return base.WorldDraw(wd);

            IOrthogonalGridPlanStyle ogps = Style as IOrthogonalGridPlanStyle;
            // Marker sizes come from the first leader's style, or else from the predefined
            // separate axis style.
            ISeparateAxisStyle _style = GetSAStyle();
            if (_style == null)
                _style = StyleManager.GetPredefinedStyle(typeof(SeparateAxis)) as ISeparateAxisStyle;

            Vector3d normal = BaseEntity.GetPlane().Normal;
            // Local X and Y axes are rotated by the reference's rotation, matching InsertionPoint
            // and the grips.
            Vector3d xAxis = (BaseEntity.GetPlane().GetCoordinateSystem().Xaxis).RotateBy(BaseEntity.Rotation, normal);
            Vector3d yAxis = (BaseEntity.GetPlane().GetCoordinateSystem().Yaxis).RotateBy(BaseEntity.Rotation, normal);
            for (int i = 0; i < Data.VerticalAxisCount; i++)
            {
                AxisProps p = Data.GetVAxis(i);
                Point3d p1 = BaseEntity.Position + xAxis * p.Offset + yAxis * p.StartElevation;
                Point3d p2 = BaseEntity.Position + xAxis * p.Offset + yAxis * p.EndElevation;
                // The marker centre lies (style MarkerOffset + MarkerRadius) * scale past the axis
                // end and MarkerOffset to the side. Example: MarkerOffset 12, MarkerRadius 4 and
                // scale 100 put it 1600 beyond the end.
                Point3d p3 = p2 - yAxis * (_style .MarkerOffset + _style.MarkerRadius) * OverallScale + xAxis * p.MarkerOffset;

                using (Line ln = new Line(p1, p2))
                    ln.WorldDraw(wd);
                // The connector runs from the axis end to the circle's edge, stopping one scaled
                // radius short of the centre.
                using (Line ln = new Line(p2, p3 - p2.GetVectorTo(p3).GetNormal() * _style.MarkerRadius * OverallScale))
                    ln.WorldDraw(wd);

                using (Circle c = new Circle(p3, normal, _style.MarkerRadius * OverallScale))
                    c.WorldDraw(wd);
                // Extra markers are stacked one diameter apart, further out along the axis: with a
                // scaled radius of 400, their centres are 800 and 1600 beyond the first.
                if (p.NumOfMarkers >= 2)
                    using (Circle c = new Circle(p3 - yAxis * _style.MarkerRadius * OverallScale * 2, normal, _style.MarkerRadius * OverallScale))
                        c.WorldDraw(wd);
                if (p.NumOfMarkers == 3)
                    using (Circle c = new Circle(p3 - yAxis * _style.MarkerRadius * OverallScale * 4, normal, _style.MarkerRadius * OverallScale))
                        c.WorldDraw(wd);
            }
            for (int i = 0; i < Data.HorizontalAxisCount; i++)
            {
                AxisProps p = Data.GetHAxis(i);
                // Horizontal axes use the same construction with Offset along Y and elevations
                // along X.
                Point3d p1 = BaseEntity.Position + yAxis * p.Offset + xAxis * p.StartElevation;
                Point3d p2 = BaseEntity.Position + yAxis * p.Offset + xAxis * p.EndElevation;
                Point3d p3 = p2 - xAxis * (_style.MarkerOffset + _style.MarkerRadius) * OverallScale + yAxis * p.MarkerOffset;

                using (Line ln = new Line(p1, p2))
                    ln.WorldDraw(wd);
                using (Line ln = new Line(p2, p3 - p2.GetVectorTo(p3).GetNormal() * _style.MarkerRadius * OverallScale))
                    ln.WorldDraw(wd);

                using (Circle c = new Circle(p3, normal, _style.MarkerRadius * OverallScale))
                    c.WorldDraw(wd);
                if (p.NumOfMarkers >= 2)
                    using (Circle c = new Circle(p3 - xAxis * _style.MarkerRadius * OverallScale * 2, normal, _style.MarkerRadius * OverallScale))
                        c.WorldDraw(wd);
                if (p.NumOfMarkers == 3)
                    using (Circle c = new Circle(p3 - xAxis * _style.MarkerRadius * OverallScale * 4, normal, _style.MarkerRadius * OverallScale))
                        c.WorldDraw(wd);
            }
            return true;
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            // Перед разложением удаляем расширенные данные объекта,
            // чтобы внутренний код AutoCAD всё это не перестраивал

            bool isExec = Autodesk.AutoCAD.Internal.Utils.IsCommandActive("EXPLODE");
            // Runs only during the EXPLODE command: the block is rebuilt once more so the exploded
            // pieces show the current data, then the extended data is stripped.
            if (isExec)
            {
                Data.MapToBlock(BaseEntity, OverallScale);
                // Write access is taken only for the strip and returned to the previous open state
                // afterwards.
                bool isWriteEnabled = BaseEntity.IsWriteEnabled;
                if (!isWriteEnabled)
                    BaseEntity.UpgradeOpen();
                // Assigning a buffer that holds only an application name removes that
                // application's extended data; this first clears this program's data.
                BaseEntity.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TelrarexApp.AppName));
                // Each remaining application's data is then removed the same way, using the first
                // name left in the entity's extended data, until none is left.
                while (BaseEntity.XData != null)
                {
                    ResultBufferEnumerator rbe = BaseEntity.XData.GetEnumerator();
                    if (!rbe.MoveNext()) break;
                    string s = rbe.Current.Value.ToString();
                    BaseEntity.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, s));
                }
                if (!isWriteEnabled)
                    BaseEntity.DowngradeOpen();
            }
            base.Explode(entitySet);
        }
        #endregion

        /// <summary>
        /// Restores the buffer from extended data. With no data for this application, the wrapper
        /// is reset to defaults and the buffer's first byte, the low byte of the vertical count, is
        /// cleared.
        /// </summary>
        public override void LoadXProp()
        {
            base.LoadXProp();
            ResultBuffer rb = _acadEnt.GetXDataForApplication(TelrarexApp.AppName);
            if (rb == null)
            {
                SetToDefault();
                BinaryBuffer[0] = 0;
                return;
            }
            try
            {
                // LoadXPropBase reads the base properties and returns the enumerator positioned
                // after them, so only the remaining binary chunks are copied here.
                ResultBufferEnumerator rbe = LoadXPropBase(rb);
                int i = 0;
                while (rbe.MoveNext())
                {
                    byte[] buf;
                    TypedValue val = rbe.Current;
                    // Chunks are copied one after another into consecutive 255-byte slots, and
                    // other value types are skipped. A chunk shorter than 255 bytes or a 63rd
                    // chunk makes Array.Copy throw, which resets to defaults.
                    if (val.TypeCode == (int)DxfCode.ExtendedBinaryChunk)
                    {
                        buf = (byte[])rbe.Current.Value;
                        Array.Copy(buf, 0, BinaryBuffer, i * BINARYBUFFERCHUNKSIZE, BINARYBUFFERCHUNKSIZE);
                        i++;
                    }
                }
            }
            catch
            {
                SetToDefault();
            }
        }

        /// <summary>
        /// Fixed class identifier for this entity type.
        /// </summary>
        public override Guid GetClassID()
        {
            return new Guid("ABA8A692-C472-45aa-B581-936FB4973E4F");
        }

        /// <summary>
        /// Returns the style of the first leader in the block, or null when the block holds none.
        /// </summary>
        public ISeparateAxisStyle GetSAStyle()
        {
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForRead);
                foreach (ObjectId containingID in btr)
                {
                    Entity containingEntity = (Entity)tr.GetObject(containingID, OpenMode.ForRead);
                    if (containingEntity is MLeader)
                    {
                        SeparateAxis sa = new SeparateAxis(containingEntity);
                        return sa.Style as ISeparateAxisStyle;
                    }
                }
                tr.Commit();
            }
            return null;
        }

        /// <summary>
        /// Установить стиль подчиненных осей
        /// </summary>
        /// <param name="ogpStyle"></param>
        public void SetSAStyle(IOrthogonalGridPlanStyle ogpStyle)
        {
            // When the grid style names a separate axis style, it is resolved in the drawing and
            // applied to all axis leaders, with the default style as fallback; an empty id leaves
            // leader styles alone.
            Style styleSA = null;
            Guid SAStyleId = ogpStyle.SeparateAxisStyleId;
            if (SAStyleId != Guid.Empty)
            {
                if (BaseEntity.Database != null)
                    styleSA = StyleDBManager.Instance.UseStyle(BaseEntity.Database, SAStyleId);
                if (styleSA != null)
                {
                    Data.SetSeparateAxesStyle(BaseEntity, styleSA);
                }
                else
                {
                    // Устанавливаем стиль по умолчанию
                    Data.SetSeparateAxesStyle(BaseEntity, StyleManager.GetDefaultStyle(typeof(SeparateAxis)));
                }
            }

            // Every axis end is then reset to the marker position the style gives. Example:
            // DimensionOffset 10, DimensionStep 8, FractureOffset 5 and scale 100 give
            // EndElevation -2300, beyond both dimension rows at -1000 and -1800.
            for (int i = 0; i < Data.VerticalAxisCount; i++)
            {
                AxisProps p = Data.GetVAxis(i);
                p.EndElevation = -ogpStyle.DimensionOffset - ogpStyle.DimensionStep - ogpStyle.FractureOffset;
                p.EndElevation *= OverallScale;
                Data.SetVAxis(p, i);
            }
            for (int i = 0; i < Data.HorizontalAxisCount; i++)
            {
                AxisProps p = Data.GetHAxis(i);
                p.EndElevation = -ogpStyle.DimensionOffset - ogpStyle.DimensionStep - ogpStyle.FractureOffset;
                p.EndElevation *= OverallScale;
                Data.SetHAxis(p, i);
            }
            // Children are rebuilt from the updated data; nothing is saved here.
            Data.MapToBlock(BaseEntity, OverallScale);
        }

        public override Style Style
        {
            set
            {
                // After the style is stored, dimension text points are recomputed from its
                // offsets, and SetSAStyle resets axis ends and rebuilds the block.
                base.Style = value;
                IOrthogonalGridPlanStyle ogpStyle = value as IOrthogonalGridPlanStyle;
                Data.RecalculateDimTextPoints(ogpStyle, OverallScale);
                
                SetSAStyle (ogpStyle);
            }
            get
            {
                return base.Style;
            }
        }

        /// <summary>
        /// Создает ручки редактирования объекта
        /// </summary>
        /// <param name="grips">Коллекция, в которую нужно добавлять ручки</param>
        /// <param name="curViewUnitSize">Размер единицы текущего вида</param>
        /// <param name="gripSize">Размер ручки в пикселях</param>
        /// <param name="curViewDir">Текущее напрвление просмотра</param>
        /// <param name="bitFlags">Флаги, определяющие поведение ручек см. AcDbGripFlags</param>
        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            // The grip with Id 0 and the base grip type is the insertion point; MoveGripPointsAt
            // recognises it by its type, not its Id.
            TelrarexGripData ins = new TelrarexGripData();
            ins.GripPoint = InsertionPoint;
            ins.Id = 0;
            grips.Add(ins);

            IOrthogonalGridPlanStyle ogps = Style as IOrthogonalGridPlanStyle;
            OrthogonalGridPlanGripData ogp;
            ISeparateAxisStyle saStyle = GetSAStyle();
            if (saStyle == null)
                saStyle = StyleManager.GetDefaultStyle(typeof(SeparateAxis)) as ISeparateAxisStyle;

            // Midpoints of the first two axes of each set place the axis position grips between
            // them; they stay 0 when a set has fewer than two axes.
            double averX = 0, averY = 0;

            AxisProps ap, ap2;

            ap = Data.GetVAxis(0);
            ap2 = Data.GetVAxis(1);
            if (ap2 != null)
                averX = (ap.Offset + ap2.Offset) / 2;

            ap = Data.GetHAxis(0);
            ap2 = Data.GetHAxis(1);
            if (ap2 != null)
                averY = (ap.Offset + ap2.Offset) / 2;

            Vector3d normal = BaseEntity.GetPlane().Normal;
            Vector3d xAxis = (BaseEntity.GetPlane().GetCoordinateSystem().Xaxis).RotateBy(BaseEntity.Rotation, normal);
            Vector3d yAxis = (BaseEntity.GetPlane().GetCoordinateSystem().Yaxis).RotateBy(BaseEntity.Rotation, normal);
            // counter numbers the four axis grips of every axis in one sequence, vertical axes
            // first, so MoveGripPointsAt recovers the axis as Id / 4 and the grip as Id % 4.
            int counter = 0;
            for (int i = 0; i < Data.VerticalAxisCount; i++)
            {
                AxisProps p = Data.GetVAxis(i);
                ogp = new OrthogonalGridPlanGripData();
                // Grip 0: axis start.
                ogp.GripPoint = BaseEntity.Position + xAxis * p.Offset + yAxis * p.StartElevation;
                ogp.Id = counter; counter++;
                grips.Add(ogp);

                ogp = new OrthogonalGridPlanGripData();
                // Grip 1: axis end.
                ogp.GripPoint = BaseEntity.Position + xAxis * p.Offset + yAxis * p.EndElevation;
                ogp.Id = counter; counter++;
                grips.Add(ogp);

                ogp = new OrthogonalGridPlanGripData();
                // Grip 2: marker centre, the same point WorldDraw uses.
                ogp.GripPoint = BaseEntity.Position + xAxis * (p.Offset + p.MarkerOffset) + yAxis * (p.EndElevation - 
                    saStyle.MarkerOffset * OverallScale - saStyle.MarkerRadius * OverallScale);
                ogp.Id = counter; counter++;
                grips.Add(ogp);
                
                ogp = new OrthogonalGridPlanGripData();
                // Grip 3, the axis position: midway between the first two horizontal axes, or at
                // the middle of the axis itself when there is at most one.
                if (Data.HorizontalAxisCount > 1)
                    ogp.GripPoint = BaseEntity.Position + xAxis * p.Offset + yAxis * averY;
                else
                    ogp.GripPoint = BaseEntity.Position + xAxis * p.Offset + yAxis * (p.StartElevation + p.EndElevation) / 2;
                ogp.Id = counter; counter++;
                grips.Add(ogp);

                ogp = new OrthogonalGridPlanGripData();
                ogp.gripType = OrthogonalGridPlanGripData.GripType.Edit;
                // The Edit grip sits at the upper right of the marker: the marker centre plus one
                // scaled radius in X and in Y. Its Id is the axis index, not the counter, and
                // MoveGripPointsAt tells it apart by gripType.
                Vector3d v = -yAxis * (saStyle.MarkerOffset + saStyle.MarkerRadius) * OverallScale + xAxis * p.MarkerOffset;
                    ogp.GripPoint = BaseEntity.Position + xAxis * p.Offset + yAxis * p.EndElevation + v +
                                    xAxis * saStyle.MarkerRadius * OverallScale + yAxis * saStyle.MarkerRadius * OverallScale;
                ogp.Orientation = AxisOrientation.Vertical;
                ogp.Id = i; 
                grips.Add(ogp);

                // Dimension text grips exist only where MapToBlock draws dimensions: with two axes
                // only axis 0, which owns the single overall dimension, and with more axes one
                // grip per axis.
                if (Data.VerticalAxisCount > 1)
                {
                    if (Data.VerticalAxisCount > 2 || i == 0)
                    {
                        ogp = new OrthogonalGridPlanGripData();
                        ogp.gripType = OrthogonalGridPlanGripData.GripType.Dimension;
                        // Placed at the stored text point.
                        ogp.GripPoint = BaseEntity.Position + xAxis * p.DimXTextMarker + yAxis * p.DimYTextMarker;
                        ogp.Id = i;
                        grips.Add(ogp);
                    }
                }
            }

            //  Далее аналогично для горизонтальных осей
            for (int i = 0; i < Data.HorizontalAxisCount; i++)
            {
                AxisProps p = Data.GetHAxis(i);
                ogp = new OrthogonalGridPlanGripData();
                // The same four axis grips for horizontal axes, with X and Y swapped; counter
                // continues, so with 3 vertical axes, horizontal axis 0 gets Ids 12 to 15.
                ogp.GripPoint = BaseEntity.Position + xAxis * p.StartElevation + yAxis * p.Offset;
                ogp.Id = counter; counter++;
                grips.Add(ogp);

                ogp = new OrthogonalGridPlanGripData();
                ogp.GripPoint = BaseEntity.Position + xAxis * p.EndElevation + yAxis * p.Offset;
                ogp.Id = counter; counter++;
                grips.Add(ogp);

                ogp = new OrthogonalGridPlanGripData();
                ogp.GripPoint = BaseEntity.Position + xAxis * (p.EndElevation - saStyle.MarkerOffset * OverallScale - saStyle.MarkerRadius * OverallScale) + 
                    yAxis * (p.Offset + p.MarkerOffset);
                ogp.Id = counter; counter++;
                grips.Add(ogp);

                ogp = new OrthogonalGridPlanGripData();
                if (Data.VerticalAxisCount > 1)
                    ogp.GripPoint = BaseEntity.Position + xAxis * averX + yAxis * p.Offset;
                else
                    ogp.GripPoint = BaseEntity.Position + xAxis * (p.StartElevation + p.EndElevation) / 2 + yAxis * p.Offset;
                ogp.Id = counter; counter++;
                grips.Add(ogp);

                ogp = new OrthogonalGridPlanGripData();
                ogp.gripType = OrthogonalGridPlanGripData.GripType.Edit;
                Vector3d v = -xAxis * (saStyle.MarkerOffset + saStyle.MarkerRadius) * OverallScale + yAxis*p.MarkerOffset;
                    ogp.GripPoint = BaseEntity.Position + yAxis * p.Offset + xAxis * p.EndElevation + v +
                                xAxis * saStyle.MarkerRadius * OverallScale + yAxis * saStyle.MarkerRadius * OverallScale;
                ogp.Orientation = AxisOrientation.Horizontal;
                ogp.Id = i; grips.Add(ogp);

                if (Data.HorizontalAxisCount > 1)
                {
                    if (Data.HorizontalAxisCount > 2 || i == 0)
                    {
                        ogp = new OrthogonalGridPlanGripData();
                        ogp.gripType = OrthogonalGridPlanGripData.GripType.Dimension;
                        ogp.GripPoint = BaseEntity.Position + xAxis * p.DimXTextMarker + yAxis * p.DimYTextMarker;
                        // Horizontal dimension grips are numbered after the vertical count, so
                        // MoveGripPointsAt can tell the two sets apart.
                        ogp.Id = i + Data.VerticalAxisCount;
                        grips.Add(ogp);
                    }
                }
            }
        }

        /// <summary>
        /// Обрабатывает перетаскивание ручки
        /// </summary>
        /// <param name="grips">Перемещаемые ручки</param>
        /// <param name="offset">Смещение</param>
        /// <param name="bitFlags">Флаги перемещения (выровнять только горизонтально, только вертикально и т.д.)</param>
        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {

            // The world offset is kept for the insertion grip; for all other grips it is projected
            // onto the rotated local axes, so offset.X and offset.Y are local components.
            Vector3d offs = offset;
            Vector3d normal = BaseEntity.GetPlane().Normal;
            Vector3d xAxis = (BaseEntity.GetPlane().GetCoordinateSystem().Xaxis).RotateBy(BaseEntity.Rotation, normal);
            Vector3d yAxis = (BaseEntity.GetPlane().GetCoordinateSystem().Yaxis).RotateBy(BaseEntity.Rotation, normal);
            double x = xAxis.DotProduct(offset);
            double y = yAxis.DotProduct(offset);
            double z = normal.DotProduct(offset);
            offset = new Vector3d(x, y, z);

            IOrthogonalGridPlanStyle ogps = Style as IOrthogonalGridPlanStyle;

            foreach (TelrarexGripData gd in grips)
            {
                // A base-type grip is the insertion point: the whole grid moves by the world
                // offset.
                if (!(gd is OrthogonalGridPlanGripData))
                {
                    // правка узла вставки
                    InsertionPoint = InsertionPoint + offs;
                }
                else
                {
                    OrthogonalGridPlanGripData ogpGripData = (OrthogonalGridPlanGripData)gd;

                    if (ogpGripData.gripType == OrthogonalGridPlanGripData.GripType.Axis)
                    {
                        // номер оси (сначала вертикальные, затем горизонтальные)
                        int axisIndex = ogpGripData.Id / 4;
                        // номер ручки оси
                        int gripIndex = ogpGripData.Id % 4;
                        // Example: with 3 vertical axes, Id 13 gives axis 3, which is horizontal
                        // axis 0, and grip 1, its end.
                        bool isVertical = true;
                        if (axisIndex >= Data.VerticalAxisCount)
                        {
                            isVertical = false;
                            axisIndex = axisIndex - Data.VerticalAxisCount;
                        }
                        AxisProps p = null;
                        if (isVertical)
                            p = Data.GetVAxis(axisIndex);
                        else
                            p = Data.GetHAxis(axisIndex);
                        switch (gripIndex)
                        {
                            // Start and end grips move only along the axis's own direction;
                            // sideways motion is discarded.
                            case 0:
                                // начало оси
                                if (isVertical)
                                    p.StartElevation += offset.Y;
                                else
                                    p.StartElevation += offset.X;
                                break;
                            case 1:
                                // конец оси
                                if (isVertical)
                                    p.EndElevation += offset.Y;
                                else
                                    p.EndElevation += offset.X;
                                break;
                            // The marker grip moves only across the axis.
                            case 2:
                                // маркер оси
                                if (isVertical)
                                    p.MarkerOffset += offset.X;
                                else
                                    p.MarkerOffset += offset.Y;
                                break;
                            // The position grip moves the axis across its direction. A move that
                            // would bring it within MinAxesStep of a neighbour is abandoned by
                            // break, leaving the offset unchanged. Example: axes at 0 and 6000
                            // with MinAxesStep 1000; dragging axis 0 by 5500 would reach 5500 >
                            // 5000, so the move is refused.
                            case 3:
                                // положение оси
                                if (isVertical)
                                {
                                    if (Data.VerticalAxisCount > 1)
                                    {
                                        if (axisIndex == 0)
                                        {
                                            // Moving the first vertical axis also moves the marker
                                            // ends of all horizontal axes, keeping their distance
                                            // from it.
                                            if (p.Offset + offset.X > Data.GetVAxis(axisIndex + 1).Offset - ogps.MinAxesStep)
                                                break;
                                            else
                                                for (int i = 0; i < Data.HorizontalAxisCount; i++)
                                                {
                                                    AxisProps p2 = Data.GetHAxis(i);
                                                    p2.EndElevation += offset.X;
                                                    Data.SetHAxis(p2, i);
                                                }
                                        }
                                            
                                        else
                                            if (axisIndex == Data.VerticalAxisCount - 1)
                                            {
                                                // Moving the last vertical axis shifts the start of
                                                // every horizontal axis by the same amount.
                                                if (p.Offset + offset.X < Data.GetVAxis(axisIndex - 1).Offset + ogps.MinAxesStep)
                                                    break;
                                                else
                                                    for (int i = 0; i < Data.HorizontalAxisCount; i++)
                                                    {
                                                        AxisProps p2 = Data.GetHAxis(i);
                                                        p2.StartElevation += offset.X;
                                                        Data.SetHAxis(p2, i);
                                                    }
                                            }
                                        else
                                        {
                                            // An inner axis only needs room on both sides.
                                            if (p.Offset + offset.X > Data.GetVAxis(axisIndex + 1).Offset - ogps.MinAxesStep)
                                                break;
                                            if (p.Offset + offset.X < Data.GetVAxis(axisIndex - 1).Offset + ogps.MinAxesStep)
                                                break;
                                        }
                                    }
                                    else
                                        for (int i = 0; i < Data.HorizontalAxisCount; i++)
                                        {
                                            // With a single vertical axis, both ends of every
                                            // horizontal axis follow it.
                                            AxisProps p2 = Data.GetHAxis(i);
                                            p2.StartElevation += offset.X;
                                            p2.EndElevation += offset.X;
                                            Data.SetHAxis(p2, i);
                                        }
                                    // Reached only when no limit stopped the move.
                                    p.Offset += offset.X;
                                }
                                else
                                {
                                    // Horizontal axes follow the same rules along Y, adjusting the
                                    // vertical axes' ends instead.
                                    if (Data.HorizontalAxisCount > 1)
                                    {
                                        if (axisIndex == 0)
                                        {
                                            if (p.Offset + offset.Y > Data.GetHAxis(axisIndex + 1).Offset - ogps.MinAxesStep)
                                                break;
                                            else
                                                for (int i = 0; i < Data.VerticalAxisCount; i++)
                                                {
                                                    AxisProps p2 = Data.GetVAxis(i);
                                                    p2.EndElevation += offset.Y;
                                                    Data.SetVAxis(p2, i);
                                                }
                                        }
                                        else
                                            if (axisIndex == Data.HorizontalAxisCount - 1)
                                            {
                                                if (p.Offset + offset.Y < Data.GetHAxis(axisIndex - 1).Offset + ogps.MinAxesStep)
                                                    break;
                                                else
                                                    for (int i = 0; i < Data.VerticalAxisCount; i++)
                                                    {
                                                        AxisProps p2 = Data.GetVAxis(i);
                                                        p2.StartElevation += offset.Y;
                                                        Data.SetVAxis(p2, i);
                                                    }
                                            }
                                        else
                                        {
                                            if (p.Offset + offset.Y > Data.GetHAxis(axisIndex + 1).Offset - ogps.MinAxesStep)
                                                break;
                                            if (p.Offset + offset.Y < Data.GetHAxis(axisIndex - 1).Offset + ogps.MinAxesStep)
                                                break;
                                        }
                                    }
                                    else
                                        for (int i = 0; i < Data.VerticalAxisCount; i++)
                                        {
                                            AxisProps p2 = Data.GetVAxis(i);
                                            p2.StartElevation += offset.Y;
                                            p2.EndElevation += offset.Y;
                                            Data.SetVAxis(p2, i);
                                        }
                                    p.Offset += offset.Y;
                                }
                                break;
                        }
                        // The record is written back even when a move was refused; then the
                        // unmodified dimension text points follow the new offsets.
                        if (isVertical)
                            Data.SetVAxis(p, axisIndex);
                        else
                            Data.SetHAxis(p, axisIndex);

                        Data.RecalculateDimTextPoints(ogps, OverallScale);
                    }
                    else if (ogpGripData.gripType == OrthogonalGridPlanGripData.GripType.Dimension)
                    {

                        // Dimension grip Ids below the vertical count are vertical axes; the rest
                        // index the horizontal set after that count is subtracted.
                        int ind = ogpGripData.Id;
                        bool isHorizontal = false;
                        if (ind >= Data.VerticalAxisCount)
                        {
                            isHorizontal = true;
                            ind = ind - Data.VerticalAxisCount;
                        }
                        AxisProps p = null;
                        if (!isHorizontal)
                        {
                            p = Data.GetVAxis(ind);
                            // Marking the text as modified stops RecalculateDimTextPoints from
                            // moving it again.
                            p.DimIsModified = true;
                            p.DimXTextMarker += offset.X;
                            p.DimYTextMarker += offset.Y;
                            Data.SetVAxis(p, ind);
                        }
                        else
                        {
                            p = Data.GetHAxis(ind);
                            p.DimIsModified = true;
                            p.DimXTextMarker += offset.X;
                            p.DimYTextMarker += offset.Y;
                            Data.SetHAxis(p, ind);
                        }

                    }
                }
            }

            // The buffer is stored once, after all dragged grips have been handled.
            SaveXProp();
        }
    }
}
