/*
 * Builds a chain leader: a text block at a contents point plus several leader lines whose
 * arrowheads all lie on one straight line running from the contents point to the farthest leader.
 * RegenGeoCache reads the contents position and the first vertex of each leader line, then works
 * out the common arrow direction. It projects stray leaders onto that line and pulls the contents
 * point forward when a leader lies behind it, caching the result until ResetGeoCache or a forced
 * rebuild. Drawing, exploding and grips read the cache, while the move methods edit vertices and
 * the contents position but keep them aligned. SaveXProp and Validate end with FixPoints, which
 * writes corrected positions back to the entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Autodesk.AutoCAD.EditorInput;


namespace Telrarex.Entities
{
        public class ChainLeader : TextualLeader, IChainLeader, IMultiLeader, IArrowLeader, IMoniker, ISimpleTextualLeader, ITextualLeader
        {
                #region constructors

                public ChainLeader(Entity acadEnt) : base(acadEnt) { }

                internal ChainLeader(Entity acadEnt, Autodesk.AutoCAD.Runtime.Overrule overrule) : base(acadEnt, overrule) { }


                #endregion

                #region mandatory x-properties

                private ArrowHeadType _arrowType = ArrowHeadType.Arrow;
                /// <summary>
                /// Stored as extended data with group code 1071 (a 32-bit integer); the setter
                /// passes both the entity and the backing field to
                /// ArrowHelper.SetArrowHeadTypeImpl.
                /// </summary>
                [XPropertyAttribute((short)1071, ArrowHeadType.Arrow)]
                public ArrowHeadType ArrowHeadType
                {
                        get { OnProperty(); return _arrowType; }
                        set { OnProperty(); ArrowHelper.SetArrowHeadTypeImpl(this.BaseEntity, ref _arrowType, value); }
                }

                /// <summary>
                /// The entity keeps a raw arrow size; the public value is that raw size times the
                /// per-type scale factor, and the setter divides by the factor so a set value reads
                /// back unchanged. With factor 2, setting 6 stores 3 and reading returns 6. Zero or
                /// negative sizes are rejected with an exception.
                /// </summary>
                public double ArrowHeadSize
                {
                        get { return BaseEntity.ArrowSize * ArrowHelper.GetScaleFactor(this.ArrowHeadType); }
                        set
                        {
                                if (value <= 0)
                                        throw new Autodesk.AutoCAD.Runtime.Exception((Autodesk.AutoCAD.Runtime.ErrorStatus)151);

                                this.BaseEntity.ArrowSize = value / ArrowHelper.GetScaleFactor(this.ArrowHeadType);
                        }
                }

                #endregion

                /// <summary>
                /// Geometry built by RegenGeoCache; null means it is rebuilt on the next use.
                /// </summary>
                private GeoCache _cache = null;

                /// <summary>
                /// Main and secondary text are the two parts of the entity's text, so setting
                /// either one rewrites both, reusing the other part's current value.
                /// </summary>
                public string MainText
                {
                                get { return this.Get2TextParts()[0]; }
                                set { this.Set2TextParts(value, this.SecondaryText); }
                }

                public string SecondaryText
                {
                        get { return this.Get2TextParts()[1]; }
                        set { this.Set2TextParts(this.MainText, value); }
                }


                /// <summary>
                /// The same helper serves drawing, exploding and the position of the bar-end grip.
                /// </summary>
                private TextBlockHelper GetTextBlockHelper()
                {
                        return implGetTextBlockHelper(false, this.MainText, this.SecondaryText);
                }


                #region overrides

                /// <summary>
                /// The displayed name is the main text itself.
                /// </summary>
                public override string EntityName
                {
                        get { return this.MainText; }
                }

                public override Guid GetClassID()
                {
                        return new Guid("FE616EF7-FF14-48b0-810A-0417A19648F6");
                }

                /// <summary>
                /// Selection markers tag the parts: 15001 for the text, 5001 plus the leader index
                /// for each arrow, and 15002 for the shared leader line. The leader grip Ids in
                /// GetGripPoints use the same 5001 offset.
                /// </summary>
                public override bool WorldDraw(WorldDraw wd)
                {
                        GeoCache cache = RegenGeoCache();
                        wd.SubEntityTraits.SetSelectionMarker(new IntPtr(15001));

                        // Text is drawn only for multiline-text content.
                        if (this.BaseEntity.ContentType == ContentType.MTextContent)
                        {
                                TextBlockHelper tbHelper = this.GetTextBlockHelper();
                                tbHelper.CommonDraw(wd);
                        }

                        // With no leaders iFarIndex is -1, and with a zero direction the arrows
                        // have no orientation, so in both cases only the text is drawn.
                        if (cache.leaders.Count > 0 && !cache.vArrowDir.IsZeroLength())
                        {
                                ArrowHelper arrowHelper = new ArrowHelper()
                                {
                                        Owner = this.BaseEntity,
                                        ArrowType = this.ArrowHeadType,
                                        Plane = cache.P,
                                        ArrowSize = this.ArrowHeadSize * this.OverallScale,
                                        HideWhenClipped = false
                                };

                                foreach (KeyValuePair<int, Point3d> item in cache.leaders)
                                {
                                        wd.SubEntityTraits.SetSelectionMarker(new IntPtr(5001 + item.Key));
                                        arrowHelper.HeadPoint = item.Value;
                                        // vArrowDir points from the contents toward the leaders,
                                        // so stepping back by the arrow size puts each tail on the
                                        // contents side of its arrowhead.
                                        arrowHelper.TailPoint = item.Value - cache.vArrowDir * arrowHelper.ArrowSize;
                                        arrowHelper.CommonDraw(wd);
                                }
                                wd.SubEntityTraits.SetSelectionMarker(new IntPtr(15002));
                                // Every cached leader point lies on the line from the contents to
                                // the far leader, so one segment between those two points covers
                                // all leaders.
                                Point3dCollection pl = new Point3dCollection(new Point3d[]{cache.leaders[cache.iFarIndex], cache.ptContents});
                                wd.Geometry.Polyline(pl, cache.P.Normal, new IntPtr(-1));
                        }
                        return true;
                }

                /// <summary>
                /// Mirrors WorldDraw, emitting the text block, one arrow per leader and a single
                /// Line from the far leader to the contents point.
                /// </summary>
                public override void Explode(DBObjectCollection entitySet)
                {
                        GeoCache cache = RegenGeoCache();

                                TextBlockHelper tbHelper = this.GetTextBlockHelper();
                                tbHelper.Explode(entitySet);

                        if (cache.leaders.Count > 0 && !cache.vArrowDir.IsZeroLength())
                        {
                                ArrowHelper arrowHelper = new ArrowHelper()
                                {
                                        Owner = this.BaseEntity,
                                        ArrowType = this.ArrowHeadType,
                                        Plane = cache.P,
                                        ArrowSize = this.ArrowHeadSize * this.OverallScale,
                                        HideWhenClipped = false
                                };

                                foreach (KeyValuePair<int, Point3d> item in cache.leaders)
                                {
                                        arrowHelper.HeadPoint = item.Value;
                                        arrowHelper.TailPoint = item.Value - cache.vArrowDir * arrowHelper.ArrowSize;
                                        arrowHelper.Explode(entitySet);
                                }
                                Line leader = new Line(cache.leaders[cache.iFarIndex], cache.ptContents);
                                leader.SetPropertiesFrom(this.BaseEntity);
                                entitySet.Add(leader);
                        }
                }

                /// <summary>
                /// Grip Ids map to actions in MoveGripPointsAt. Id 0 moves the contents, 10 at the
                /// text bar end picks the text side, 5001 plus a leader index moves that leader,
                /// and 100 adds a new leader.
                /// </summary>
                public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
                {
                        GeoCache cache = RegenGeoCache();
                        if (cache == null)
                                return;

                                grips.Add(
                                        new TelrarexGripData()
                                        {
                                                Id = 0,
                                                GripPoint = cache.ptContents
                                        });

                                Point3d ptBar = this.GetTextBlockHelper().GetEndPoint();
                                grips.Add(
                                        new TelrarexGripData()
                                        {
                                                Id = 10,
                                                GripPoint = ptBar,
                                                SkipWhenShared = true
                                        });

                        // The add grip hangs off the far leader, or off the contents point when
                        // there is no usable leader.
                        Point3d lastLeader = cache.ptContents;
                        if (cache.leaders.Count > 0 && !cache.vArrowDir.IsZeroLength())
                        {
                                lastLeader = cache.leaders[cache.iFarIndex];

                                foreach (KeyValuePair<int, Point3d> item in cache.leaders)
                                {               // At contents position we normally have any leader
                                        // A leader sitting exactly on the contents point gets no
                                        // grip of its own, leaving grip 0 as the only grip there.
                                        if (!item.Value.IsEqualTo(cache.ptContents))
                                                grips.Add(
                                                        new TelrarexGripData()
                                                        {
                                                                Id = 5001 + item.Key,
                                                                GripPoint = item.Value
                                                        });
                                }
                        }

                        // The add grip is offset from that point by the arrow direction turned a
                        // quarter turn clockwise about the normal. With no direction, a diagonal
                        // in the plane is used, leaning left or right by the sign of
                        // cos(ContentsRotation). Multiplying by 3 * gripSize * curViewUnitSize
                        // keeps a fixed on-screen gap: gripSize 5 at 0.1 units per pixel gives 1.5
                        // drawing units.
                        Vector3d addRemoveOffs = cache.vArrowDir.RotateBy(-Math.PI / 2, cache.P.Normal);
                        if (addRemoveOffs.IsZeroLength())
                                addRemoveOffs = new Vector3d(cache.P, new Vector2d(Math.Cos(this.ContentsRotation) >= 0 ? -1 : 1, 1)).GetNormal();
                        addRemoveOffs *= 3 * gripSize * curViewUnitSize;
                        grips.Add(
                                new TelrarexAddRemoveGripData()
                                {
                                        Id = 100,
                                        GripPoint = lastLeader + addRemoveOffs
                                });
                }

                #endregion

                /// <summary>
                /// Moves the contents to ptNew while keeping every leader on one straight line
                /// through the far leader. With a positive dSnapDist and a known direction, a point
                /// within dSnapDist of the current leader line is projected onto it. Otherwise all
                /// leaders are swung about the far leader onto the new line.
                /// </summary>
                public void MoveContentsSmart(Point3d ptNew, double dSnapDist)
                {
                        GeoCache cache = RegenGeoCache();

                        Point3d newPos = ptNew;
                        if (cache.leaders.Count > 0 && cache.iFarIndex >= 0)
                        {
                                Point3d farLeader = cache.leaders[cache.iFarIndex];
                                Vector3d vTraject = farLeader - newPos;
                                bool bCollinear = false;
                                if (dSnapDist > 0 && !cache.vArrowDir.IsZeroLength())
                                {               // Try to snap contents pos to main leader  
                                        // vArrowDir is a unit vector, so the cross product's
                                        // component along the normal equals the perpendicular
                                        // distance of ptNew from the line through the far leader.
                                        double crossLength = Math.Abs(vTraject.CrossProduct(cache.vArrowDir).DotProduct(cache.P.Normal));
                                        if (crossLength <= dSnapDist)
                                        {
                                                newPos = farLeader + cache.vArrowDir.DotProduct(ptNew - farLeader) * cache.vArrowDir;
                                                vTraject = farLeader - newPos;
                                                // A projected point level with or past the far
                                                // leader, on the leaders' side, counts as collinear.
                                                // The leaders are then left untouched, and
                                                // -vArrowDir becomes the direction for the text-side
                                                // check.
                                                if (vTraject.DotProduct(cache.vArrowDir) <= Tolerance.Global.EqualPoint)
                                                {
                                                        bCollinear = true;
                                                        vTraject = -cache.vArrowDir;
                                                }
                                        }
                                }
                                if (!bCollinear)
                                {
                                        if (vTraject.Length > Tolerance.Global.EqualPoint)
                                        {       // Ensure all leaders will have the same direction
                                                double oldLength = vTraject.Length;
                                                vTraject = vTraject.GetNormal();
                                                double maxLength = oldLength;
                                                // curLength is a leader's distance back from the far
                                                // leader along the old direction, and the leader is
                                                // placed that far from the far leader on the new
                                                // line. If some leader ends up beyond the new
                                                // contents point, the contents is pushed out by the
                                                // difference. For example, with the far leader at 0,
                                                // another leader at 10 and contents dragged to 6,
                                                // the contents moves 4 more units out to sit at 10.
                                                foreach (KeyValuePair<int, Point3d> item in cache.leaders)
                                                {
                                                        double curLength = cache.vArrowDir.DotProduct(farLeader - item.Value);
                                                        if (curLength > maxLength)
                                                                maxLength = curLength;
                                                        Point3d newLeader = farLeader - curLength * vTraject;
                                                        this.BaseEntity.SetFirstVertex(item.Key, newLeader);
                                                }
                                                if (maxLength > oldLength)
                                                        newPos -= vTraject * (maxLength - oldLength);
                                        }
                                }
                                if (!vTraject.IsZeroLength())
                                {               // Ensure that contents is at the expected place
                                        // The text is flipped by half a turn when its reading
                                        // direction points toward the leaders. Rotation 0 with
                                        // leaders to the right (v2 = (1,0)) gives a positive dot
                                        // product, so the rotation becomes π.
                                        double angle = this.ContentsRotation;
                                        Vector2d v2 = vTraject.Convert2d(cache.P);
                                        if (0 < v2.DotProduct(Vector2d.XAxis.RotateBy(angle)))
                                                this.ContentsRotation = angle > Math.PI ? angle - Math.PI : angle + Math.PI;
                                }
                        }
                        // The cache is cleared because leader vertices may have been rewritten; it
                        // is rebuilt from the new vertices and contents position on the next use.
                        this.ResetGeoCache();
                        this.ContentsPosition = newPos;
                }

                /// <summary>
                /// With a known direction, the new point is projected onto the leader line through
                /// the contents point. A negative projection means the point lies on the far side
                /// of the contents from the leaders, so the contents moves there too. Direction
                /// (1,0,0), contents at the origin and ptNew (-3,2,0) give (-3,0,0) for both.
                /// Returns the base entity's AddLeaderLine result.
                /// </summary>
                public int AddLeaderLine(Point3d ptNew)
                {
                        GeoCache cache = RegenGeoCache();
                        if (!cache.vArrowDir.IsZeroLength())
                        {               // Force full alignment
                                double projLen = (ptNew - cache.ptContents).DotProduct(cache.vArrowDir);
                                ptNew = cache.ptContents + projLen * cache.vArrowDir;
                                if (projLen < 0)
                                        this.ContentsPosition = ptNew;
                        }

                        return BaseEntity.AddLeaderLine(ptNew);
                }

                /// <summary>
                /// Same alignment rule as AddLeaderLine, after which the first vertex of leader
                /// iIndex goes to the projected point.
                /// </summary>
                public void MoveLeaderLine(int iIndex, Point3d ptNew)
                {
                        GeoCache cache = RegenGeoCache();
                        if (!cache.vArrowDir.IsZeroLength())
                        {               // Force full alignment
                                double projLen = (ptNew - cache.ptContents).DotProduct(cache.vArrowDir);
                                ptNew = cache.ptContents + projLen * cache.vArrowDir;
                                if (projLen < 0)
                                        this.ContentsPosition = ptNew;
                        }
                        BaseEntity.SetFirstVertex(iIndex, ptNew);
                }

                /// <summary>
                /// All grips read the cache captured before the loop, so each offset is applied to
                /// positions from before this move, even if an earlier grip already changed the
                /// entity.
                /// </summary>
                public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
                {
                        GeoCache cache = RegenGeoCache();

                        foreach (TelrarexGripData g in grips)
                        {
                                switch (g.Id)
                                {
                                        case 0:
                                                // The arrowhead size doubles as the snap distance
                                                // for pulling the contents back onto the leader
                                                // line.
                                                this.MoveContentsSmart(cache.ptContents + offset, this.ArrowHeadSize);
                                                break;
                                        case 10:
                                                if (!offset.IsZeroLength())
                                                {
                                                        // The dragged bar end picks the text side: rotation
                                                        // 0 if it lies at larger plane X than the contents
                                                        // point, π otherwise.
                                                        Vector2d v2 = (g.GripPoint + offset - cache.ptContents).Convert2d(cache.P);
                                                        this.ContentsRotation = v2.X > 0 ? 0 : Math.PI;
                                                }
                                                break;
                                        case 100:
                                                if (!offset.IsZeroLength())
                                                        this.AddLeaderLine(g.GripPoint + offset);
                                                break;
                                        default:
                                                // Leader grips carry 5001 plus the leader index; Ids
                                                // that map to no cached leader are ignored.
                                                int ix = g.Id - 5001;
                                                if (ix >= 0 && cache.leaders.ContainsKey(ix) && !offset.IsZeroLength())
                                                {
                                                        this.MoveLeaderLine(ix, cache.leaders[ix] + offset);
                                                }
                                                break;
                                }
                        }
                        // This override of SaveXProp also runs FixPoints.
                        SaveXProp();
                }

                /// <summary>
                /// FixPoints runs even when base validation fails, and the base result is returned.
                /// </summary>
                public override bool Validate()
                {
                        bool bValidated = base.Validate();
                        this.FixPoints();
                        return bValidated;
                }

                /// <summary>
                /// Extended properties are persisted first, then the points are realigned.
                /// </summary>
                public override void SaveXProp()
                {
                        base.SaveXProp();
                        this.FixPoints();
                }


                #region Internal help methods

                /// <summary>
                /// leaders maps each leader-line index to its arrow point (first vertex), already
                /// snapped onto the common line. vArrowDir is a unit vector from the contents
                /// toward the far leader, or zero when no direction exists. iFarIndex and
                /// iNearIndex stay -1 with no leaders, and bNeedFix records that cached points
                /// differ from the entity's.
                /// </summary>
                private class GeoCache
                {
                        public Dictionary<int, Point3d> leaders;
                        public Point3d ptContents;
                        public Plane P;
                        public Vector3d vArrowDir;
                        public int iFarIndex = -1;
                        public int iNearIndex = -1;
                        public bool bNeedFix = false;
                }

                /// <summary>
                /// With bRegen true the cache is rebuilt before the direction is read.
                /// </summary>
                internal Vector3d GetDirection(bool bRegen)
                {
                        return RegenGeoCache(bRegen).vArrowDir;
                }

                private void ResetGeoCache()
                {
                        _cache = null;
                }

                /// <summary>
                /// Returns the cached geometry unless it is missing or bForceRegen is set. The old
                /// cache is cleared first, so a rebuild that throws leaves no stale cache behind.
                /// </summary>
                private GeoCache RegenGeoCache(bool bForceRegen = false)
                {
                        if (_cache != null && !bForceRegen)
                                return _cache;

                        _cache = null;
                        GeoCache cache = new GeoCache();
                        cache.P = this.BaseEntity.GetPlane();
                        cache.ptContents = this.ContentsPosition;
                        List<int> indexes = GetLeaderLineIndexes();
                        cache.leaders = new Dictionary<int, Point3d>(indexes.Count);
                        double maxDist = double.MinValue;
                        foreach (int ix in indexes)
                        {
                                // Leader lines without vertices are left out of leaders.
                                if (BaseEntity.VerticesCount(ix) >= 1)
                                {
                                        Point3d v = BaseEntity.GetFirstVertex(ix);
                                        cache.leaders.Add(ix, v);
                                        double dist = v.DistanceTo(cache.ptContents);
                                        // Because of >=, a later leader at the same distance
                                        // replaces an earlier one as the far leader.
                                        if (dist >= maxDist)
                                        {
                                                cache.iFarIndex = ix;
                                                maxDist = dist;
                                        }
                                }
                        }
                        // This holds when there are no leaders (maxDist stays double.MinValue) or
                        // when all of them sit on the contents point; the direction is then zero
                        // and nothing is snapped.
                        if (maxDist <= Tolerance.Global.EqualPoint)
                        {       // There is no valid arrow direction
                                cache.vArrowDir = new Vector3d();
                                _cache = cache;
                                return _cache;
                        }

                        cache.vArrowDir = (cache.leaders[cache.iFarIndex] - cache.ptContents).GetNormal();

                        // Line3d is unbounded, with parameter 0 at the contents point, growing
                        // toward the far leader. Each leader is replaced by its closest point on
                        // this line, and the smallest parameter marks the leader nearest to the
                        // contents, or furthest behind it.
                        Line3d lFar = new Line3d(cache.ptContents, cache.leaders[cache.iFarIndex]);
                        double minParam = double.MaxValue;
                        foreach (int ix in indexes)
                        {
                                Point3d realLeader;
                                if (cache.leaders.TryGetValue(ix, out realLeader))
                                {
                                        PointOnCurve3d oncurve = lFar.GetClosestPointTo(realLeader);
                                        if (oncurve.Parameter < minParam)
                                        {
                                                minParam = oncurve.Parameter;
                                                cache.iNearIndex = ix;
                                        }
                                        if (!oncurve.Point.IsEqualTo(realLeader, Tolerance.Global))
                                        {
                                                cache.bNeedFix = true;
                                                cache.leaders[ix] = oncurve.Point;
                                        }
                                }
                        }
                        if (minParam < 0)
                        {       // Some of leaders is "behind" (before) contents position
                                // The contents moves onto the nearest leader point, so the
                                // remaining leaders lie between it and the far leader.
                                cache.bNeedFix = true;
                                cache.ptContents = cache.leaders[cache.iNearIndex];
                        }
                        _cache = cache;
                        return _cache;
                }

                /// <summary>
                /// Always forces a rebuild from the entity, then writes the contents position and
                /// every cached leader point back, but only when something was snapped or moved.
                /// </summary>
                internal void FixPoints()
                {
                        GeoCache cache = RegenGeoCache(true);

                        if (cache.bNeedFix)
                        {
                                this.ContentsPosition = cache.ptContents;
                                foreach (KeyValuePair<int,Point3d> item in cache.leaders)
                                        this.BaseEntity.SetFirstVertex(item.Key, item.Value);
                        }
                }
                #endregion
        }
}
