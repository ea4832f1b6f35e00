/*
 * Builds one arrow head at the head end of a segment from TailPoint to HeadPoint, either from an
 * arrow block definition or from polygons computed in the segment's Plane. Setting ArrowType finds
 * that type's predefined block name in maps built once by reflection over ArrowHeadType
 * attributes, then resolves it to a block id through AcDmUtils; setting ArrowId maps a block back
 * to a type. GenerateGeo yields the shortened shaft end plus a block reference or a filled
 * polygon, which CommonDraw renders and Explode turns into entities.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Telrarex.Entities;
using Telrarex.Helpers;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Adws = Autodesk.AutoCAD.Windows;

namespace Telrarex.Helpers
{
    public class ArrowHelper
    {
        private Entity _Owner = null;
        /// <summary>
        /// 这个属性是为了取得绘制样式和图层信息，非必设属性
        /// </summary>
        public Entity Owner
        {
            get { return _Owner; }
            set
            {
                _Owner = value;
                // Owner supplies the Database only when none was set before, so an explicit
                // Database assignment wins.
                if (value != null && _db == null)
                    _db = value.Database;
            }
        }

        private Database _db = null;
        /// <summary>
        /// Arrow所在的数据库，如果指定为null, 则使用当前数据库。
        /// </summary>
        public Database Database
        {
            get { return _db; } set { _db = value; }
        }

        private double _arrowSize = 1.0;
        /// <summary>
        /// 箭头的大小（相当于该箭头的长度，以此进行缩放）
        /// </summary>
        public double ArrowSize
        {
            get { return _arrowSize; } set { _arrowSize = value; }
        }

        private Point3d _headPoint = new Point3d();
        /// <summary>
        /// 箭头（线）的头部应该绘制的实际位置（算法中会有会有偏差）
        /// </summary>
        public Point3d HeadPoint
        {
            get { return _headPoint; } set { _headPoint = value; }
        }

        private Point3d _tailPoint = new Point3d();
        /// <summary>
        /// 箭头（线）的尾部位置
        /// </summary>
        public Point3d TailPoint
        {
            get { return _tailPoint; } set { _tailPoint = value; }
        }

        private ObjectId _arrowId = ObjectId.Null;
        private ArrowHeadType _arrowType = ArrowHeadType.Arrow;

        #region staic methods

        /// <summary>
        /// Per-type data read from ArrowHeadAttribute: the predefined block name, which may be
        /// null, and a scale factor defaulting to 1.0.
        /// </summary>
        private class ArrowData
        {
            public string _blockName;
            public double _scale = 1.0;
        }

        private static Dictionary<ArrowHeadType, ArrowData> _arrowDataByType = null;
        private static Dictionary<string, ArrowHeadType> _arrowTypeByName = null;

        static ArrowHelper()
        {

        }
        /// <summary>
        /// Fills both maps once: each ArrowHeadType member carrying ArrowHeadAttribute gets an
        /// ArrowData entry, and members with a block name are also indexed by that name for the
        /// reverse lookup in ArrowId. Dictionary.Add throws if two members share a block name.
        /// </summary>
        private static void initArrowMaps()
        {
            // create the two mappings
            if (_arrowDataByType != null && _arrowTypeByName != null)
                return;

            _arrowDataByType = new Dictionary<ArrowHeadType, ArrowData>();
            _arrowTypeByName = new Dictionary<string, ArrowHeadType>();
            foreach (var f in typeof(ArrowHeadType).GetFields())
            {
				var attrs = f.GetCustomAttributes(typeof(ArrowHeadAttribute), false);
                if (attrs.Length > 0)
                {
					var at = (ArrowHeadType)f.GetRawConstantValue();
					var headAttr = (ArrowHeadAttribute)attrs[0];

                    _arrowDataByType.Add(at, new ArrowData() { _blockName = headAttr.PredefinedBlockName, _scale = headAttr.ScaleFactor });
                    if (headAttr.PredefinedBlockName != null)
                        _arrowTypeByName.Add(headAttr.PredefinedBlockName, at);
                }
            }
        }

        internal static double GetScaleFactor(ArrowHeadType AT)
        {
            initArrowMaps();
            ArrowData ad;
            if (_arrowDataByType.TryGetValue(AT, out ad))
                return ad._scale;
            return 1.0;
        }

        #endregion

        #region ToDelete

        public ObjectId ArrowId
        {
            get { return _arrowId; }
            set
            {
                if (value == _arrowId)
                    return;
                // Clearing the id resets the type to plain Arrow, which then draws as a computed
                // triangle.
                if (value == ObjectId.Null)
                {
                    _arrowType = ArrowHeadType.Arrow;
                    _arrowId = ObjectId.Null;
                    return;
                }

                // 判断是否是预定义的箭头类型
                string name = AcDmUtils.globalArrowName(value);
                _arrowId = value;

                initArrowMaps();
                ArrowHeadType at;
                // A block whose global name matches a predefined name maps back to that type; any
                // other block becomes Custom while its id is kept.
                if (_arrowTypeByName.TryGetValue(name, out at))
                    _arrowType = at;
                else
                    _arrowType = ArrowHeadType.Custom;
            }
        }

        #endregion

        public ArrowHeadType ArrowType
        {
            get { return _arrowType; }
            set
            {
                if (value == _arrowType)
                    return;
                // The old block id is dropped first, so if the type has no block name or
                // getArrowId fails, ArrowId stays Null and GenerateGeo falls back to computed
                // polygons. The lookup uses _db; a null _db reaches the native call as
                // IntPtr.Zero.
                _arrowType = value;
                _arrowId = ObjectId.Null;

                initArrowMaps();
                ArrowData ad;
                ObjectId arrowId;
                if (_arrowDataByType.TryGetValue(value, out ad)
                    && ad._blockName != null
                    && AcDmUtils.getArrowId(ad._blockName, out arrowId, _db))
                    _arrowId = arrowId;
            }
        }

        /// <summary>
        /// A temporary helper owned by the leader resolves the block id in the leader's database;
        /// ArrowSymbolId is written only when it differs and the leader is open for write, but the
        /// caller's stored type is updated in every case.
        /// </summary>
        internal static void SetArrowHeadTypeImpl(MLeader BaseEntity, ref ArrowHeadType _arrowType, ArrowHeadType value)
        {
            if (_arrowType != value)
            {
                ArrowHelper Helper = new ArrowHelper();
                Helper.Owner = BaseEntity;
                Helper.ArrowType = value;
                if (BaseEntity.ArrowSymbolId != Helper.ArrowId)
                {
                    if (BaseEntity.IsWriteEnabled)
                    {
                        BaseEntity.ArrowSymbolId = Helper.ArrowId;
                    }
                }
            }
            _arrowType = value;
        }

        private bool _hideWhenClipped = true;
        /// <summary>
        /// 当箭头（线）达不到一个箭头的长度时隐藏
        /// </summary>
        public bool HideWhenClipped
        {
            get { return _hideWhenClipped; } set { _hideWhenClipped = value; }
        }

        private Plane _plane = new Plane();
        /// <summary>
        /// 箭头（线）所在的平面
        /// </summary>
        public Plane Plane
        {
            get { return _plane; } set { _plane = value; }
        }


        public virtual void CommonDraw(CommonDraw cd)
        {
            Point3d ptLineHead;
            BlockReference br;
            Point3d[] aPolygon;

            GenerateGeo(out ptLineHead, out br, out aPolygon);

            // The shaft is drawn only when it has length; in the early-out cases ptLineHead equals
            // HeadPoint, so the whole segment is drawn without a head.
            if (!ptLineHead.IsEqualTo(TailPoint))
                cd.RawGeometry.Polyline(new Point3dCollection(new[]{ptLineHead, TailPoint}),
                    Plane.Normal, (IntPtr)(-1));

            if (br != null)
            {
                DrawHelper.DrawDisposeAction(cd)(br);
                br = null;
            }
            if (aPolygon != null)
            {
                // Fill type is saved and restored so only the arrow polygon is forced solid and
                // later geometry keeps the caller's fill setting.
                FillType ft = cd.SubEntityTraits.FillType;
                cd.SubEntityTraits.FillType = FillType.FillAlways;
                cd.RawGeometry.Polygon(new Point3dCollection(aPolygon));
                cd.SubEntityTraits.FillType = ft;
            }
        }

        /// <summary>
        /// Produces the same pieces as CommonDraw as entities added to entitySet, with the Line and
        /// Solid taking their properties from Owner when one is set.
        /// </summary>
        public virtual void Explode(DBObjectCollection entitySet)
        {
            Point3d ptLineHead;
            BlockReference br;
            Point3d[] aPolygon;

            GenerateGeo(out ptLineHead, out br, out aPolygon);

            if (!ptLineHead.IsEqualTo(TailPoint))
            {
                Line line = new Line(ptLineHead, TailPoint);
                if (Owner != null)
                    line.SetPropertiesFrom(Owner);
                entitySet.Add(line);
            }

            if (br != null)
            {
                entitySet.Add(br);
                br = null;
            }
            if (aPolygon != null)
            {
                Solid solid = DrawHelper.CreateSolid(aPolygon);

                if (Owner != null)
                    solid.SetPropertiesFrom(Owner);
                entitySet.Add(solid);
            }
        }

        /// <summary>
        /// Yields the shaft end plus either a block reference or a polygon, never both. Only the
        /// plain segment results when it is shorter than ArrowSize with HideWhenClipped on, has
        /// zero length, size is not positive or the type is None; false comes back only for a type
        /// with no block and no computed shape.
        /// </summary>
        private bool GenerateGeo(out Point3d ptLineHead, out BlockReference br, out Point3d[] aPolygon)
        {
            ptLineHead = HeadPoint;
            br = null;
            aPolygon = null;

            // 检查各类特殊情况
            ArrowHeadType at = ArrowType;
            double size = ArrowSize;

            Vector3d dir = HeadPoint - TailPoint;
            if ((HideWhenClipped && dir.Length < size) || dir.IsZeroLength()
                || size <= 0.0 || at == ArrowHeadType.None)
                return true;
            dir = dir.GetNormal();

            // 开始生成各类箭头
            if (!ArrowId.IsNull) // 使用OPM中的箭头定义块
            {
                if (at != ArrowHeadType.None)
                {
                    br = new BlockReference(Point3d.Origin, ArrowId);

                    CoordinateSystem3d ocs = Plane.GetCoordinateSystem();
                    // The block is rotated about Z by the direction's angle in Plane, scaled by
                    // size, then carried from the plane's coordinate system into WCS; setting
                    // Position afterwards moves it onto the head point. Except for Cut, the shaft
                    // is shortened by size so it ends at the block's base.
                    Matrix3d matOcs2Wcs = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
                        ocs.Origin, ocs.Xaxis, ocs.Yaxis, Plane.Normal);
                    Matrix3d matScale = Matrix3d.Scaling(size, Point3d.Origin);
                    Matrix3d matRotate = Matrix3d.Rotation(dir.AngleOnPlane(Plane), Vector3d.ZAxis, Point3d.Origin);
                    br.BlockTransform =
                        matOcs2Wcs.PostMultiplyBy(matScale).PostMultiplyBy(matRotate);
                    br.Position = ptLineHead;
                    if (Owner != null)
                        br.SetPropertiesFrom(Owner);
                    if (at != ArrowHeadType.Cut)
                        ptLineHead = ptLineHead - dir * size;
                }
            }
            else
            {
                // dif is the in-plane perpendicular of dir. Example: head (10,0,0), tail (0,0,0),
                // size 2 and normal Z give dir (1,0,0), dif (0,1,0), shaft end (8,0,0) and an
                // Arrow triangle (10,0,0), (8,0.333,0), (8,-0.333,0); HalfArrow keeps only the
                // lower half.
                Vector3d dif = dir.RotateBy(Math.PI / 2, Plane.Normal);
                switch (ArrowType)
                {
                    case ArrowHeadType.Arrow:
                        ptLineHead = ptLineHead - dir * size;
                        aPolygon = new[]
                        {
                            HeadPoint,
                            ptLineHead + dif * (size / 6),
                            ptLineHead - dif * (size / 6)
                        };
                        break;
                    case ArrowHeadType.HalfArrow:
                        ptLineHead = ptLineHead - dir * size;
                        aPolygon = new[]
                        {
                            HeadPoint,
                            ptLineHead,
                            ptLineHead - dif * (size / 6)
                        };
                        break;
                    case ArrowHeadType.Cut:
                        // Cut makes a thin quadrilateral centred on the head point, tilted 135
                        // degrees from dir, 0.1 times size thick and size long, and leaves the
                        // shaft unshortened; with size 2 its half-extents are 0.1 along dir1 and
                        // 1.0 along diff1.
                        Vector3d dir1 = dir.RotateBy(3 * Math.PI / 4, Plane.Normal);
                        Vector3d diff1 = dir1.RotateBy(Math.PI / 2, Plane.Normal);
                        dir1 = dir1 * 0.05 * size;
                        diff1 = diff1 * 0.5 * size;
                        aPolygon = new[]
                        {
                            ptLineHead - dir1 - diff1,
                            ptLineHead + dir1 - diff1,
                            ptLineHead + dir1 + diff1,
                            ptLineHead - dir1 + diff1,
                        };
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }
    }
}
