/*
 * Two drag previews for SibCommands. One places a chain leader's leader lines and text one point
 * at a time; the other draws a weld joint contour as a polyline with straight or arc segments.
 * ChainLeaderJig keeps a provisional leader line at _lastLLIndex that follows the cursor, and
 * Update redraws the chain and saves its properties after each sample. WeldJointJig keeps a
 * trailing vertex that follows the cursor, with the vertex before it as the last fixed point. Its
 * public methods add, remove or close vertices between drags.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Telrarex.Styles;
using Telrarex.Helpers;

namespace Telrarex.Commands
{
    public partial class SibCommands
    {
        #region Jigs
        private partial class ChainLeaderJig : EntityJig
        {
            /// <summary>
            /// Update works in two modes. Once PointsReady is set, it places the text for the
            /// finished chain; until then, it moves the provisional leader line and the text to
            /// follow LastPoint.
            /// </summary>
            protected override bool Update()
            {
                Entities.ChainLeader chain = GetEntity();
                if (PointsReady)
                {
                    // Финишируем
                    int leaderLineCount = GetPointsCount();
                    if (leaderLineCount <= 1)
                    {
                        chain.MoveContentsSmart(LastPoint, 0.0);
                    }
                    else
                    {
                        Plane plane = chain.BaseEntity.GetPlane();
                        // With two or more leader lines, the text is moved to the point
                        // TextualLeader.GetProjectedPoint gives for LastPoint on the line through
                        // the contents position along the chain direction.
                        Point3d prevLLEnd = Entities.TextualLeader.GetProjectedPoint(LastPoint, chain.ContentsPosition, chain.ContentsPosition + chain.GetDirection(false), plane.Normal);
                        chain.MoveContentsSmart(prevLLEnd, Double.MaxValue);

                        // Ориентируем мультитекст так, чтобы он смотрел в сторону последней выноски
                        Vector2d dir2d = chain.GetDirection(false).Convert2d(plane);
                        // The text is flipped only when the chain direction has a Y component in
                        // the plane and the last point lies sideways of the projected point by
                        // more than a tenth of the arrowhead size. With arrowhead size 2.5 that
                        // means more than 0.25; a positive X offset gives rotation 0 and a
                        // negative one gives π.
                        if (Math.Abs(dir2d.Y) > Tolerance.Global.EqualPoint)
                        {
                            Vector2d v2d = (LastPoint - prevLLEnd).Convert2d(plane);
                            if (Math.Abs(v2d.X) > 0.1 * chain.ArrowHeadSize + Tolerance.Global.EqualPoint)
                            {
                                chain.ContentsRotation = v2d.X > 0 ? 0.0 : Math.PI;
                            }
                        }
                    }
                    chain.SaveXProp();
                }
                else
                {
                    // Итерация

                    // Количество фиксированных выносок
                    int leaderLineCount = GetPointsCount();
                    // _lastLLIndex is negative until the provisional leader line exists. That line
                    // is not counted among the fixed ones.
                    if (_lastLLIndex >= 0)
                        leaderLineCount--;

                    // r, 1.5 times the arrowhead size, is the gap kept between a leader point and
                    // the text.
                    double r = chain.ArrowHeadSize * 1.5;

                    // Если на данный момент нет ни одной окончательно определённой выноски
                    if (leaderLineCount <= 0)
                    {
                        if (_lastLLIndex < 0)
                            _lastLLIndex = chain.BaseEntity.AddLeaderLine(LastPoint);
                        else
                            chain.BaseEntity.SetFirstVertex(_lastLLIndex, LastPoint);

                        // With no fixed leader yet, the text sits up and to the right of the point
                        // along the plane's diagonal. Subtracting the unit (-1,-1) vector times r
                        // moves it, for arrowhead size 2 (r = 3), about 2.12 along each plane
                        // axis.
                        chain.ContentsPosition = LastPoint - new Vector3d(chain.BaseEntity.GetPlane(), new Vector2d(-1, -1)).GetNormal() * r;
                    }
                    else
                    {
                        // По умолчанию - чтобы первая выноска совпадала с центром текста
                        double textMove = leaderLineCount > 1 ? Double.MaxValue : 0.0;
                        chain.MoveContentsSmart(LastPoint, textMove);

                        if(_lastLLIndex < 0)
                            _lastLLIndex = chain.AddLeaderLine(LastPoint);
                        else
                            chain.MoveLeaderLine(_lastLLIndex, LastPoint);

                        // Сдвигаем мультитекст ещё на расстояние до конца стрелки текущей выноски
                        Vector3d dirNow = chain.GetDirection(true);
                        // The text is pulled back by r against the current direction so that it
                        // clears the arrow end. A zero-length direction leaves it where
                        // MoveContentsSmart put it.
                        if (!dirNow.IsZeroLength())
                        {
                            chain.ContentsPosition -= dirNow * r;
                        }
                    }
                    chain.SaveXProp();
                }
                return true;
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                PromptPointResult ppr = prompts.AcquirePoint(PromptOptions);

                if (ppr.Status == PromptStatus.OK)
                {
                    // Exact equality is used here, so any cursor movement at all triggers Update.
                    if (LastPoint == ppr.Value)
                        return SamplerStatus.NoChange;
                    LastPoint = ppr.Value;
                }
                else
                {
                    // Any result other than OK drops the provisional leader line and still returns
                    // OK, so Update still runs afterwards.
                    AbortLastLeader();
                }
                return SamplerStatus.OK;
            }
        }

        private class WeldJointJig : DrawJig
        {
            private Point3d m_currentPoint;
            private Point3d m_candidatePoint;
            private double m_lastBulge;
            public bool IsArc { get; set; }

            private Entities.WeldJoint weldJoint;
            /// <summary>
            /// Two vertices are added at the start point: the first one is fixed, and the second is
            /// the one Sampler drags.
            /// </summary>
            public WeldJointJig(Point3d start, Entities.WeldJoint wJoint)
            {
                weldJoint = wJoint;
                m_currentPoint = start;
                m_lastBulge = 0.0;
                AddLastVertex();
                AddLastVertex();
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions options = new JigPromptPointOptions();

                options.UserInputControls =
                    UserInputControls.Accept3dCoordinates |
                    UserInputControls.NullResponseAccepted;

                // The rubber band starts from the last fixed vertex, which is the one before the
                // trailing vertex.
                options.UseBasePoint = weldJoint.BaseEntity.NumberOfVertices >= 2;
                options.BasePoint = weldJoint.BaseEntity.GetPoint3dAt(weldJoint.BaseEntity.NumberOfVertices - 2);

                // The keyword offered switches to the other segment kind, alongside Close.
                if (IsArc)
                    options.SetMessageAndKeywords(Properties.Resources.SpecifyNextPointOnContourOrLineClose, "Line Close");
                else
                    options.SetMessageAndKeywords(Properties.Resources.SpecifyNextPointOnContourOrArcClose, "Arc Close");

                PromptPointResult ppr = prompts.AcquirePoint(options);

                // This check runs before the status is read, so a result whose value equals the
                // last candidate returns NoChange whatever its status.
                if (ppr.Value.IsEqualTo(m_candidatePoint))
                {
                    return SamplerStatus.NoChange;
                }
                if (ppr.Status == PromptStatus.OK)
                {
                    m_candidatePoint = ppr.Value;
                    double currentBulge = PolylineHelper.GetBulgeToPoint(weldJoint.BaseEntity, weldJoint.BaseEntity.NumberOfVertices - 2, m_candidatePoint, IsArc);
                    // A NaN bulge from GetBulgeToPoint leaves the trailing vertex where it was,
                    // yet the method still returns OK.
                    if (!Double.IsNaN(currentBulge))
                    {
                        m_lastBulge = currentBulge;
                        m_currentPoint = m_candidatePoint;
                        SetLastVertex();
                    }
                    return SamplerStatus.OK;
                }
                // Any status other than OK returns Cancel, including a keyword or an empty
                // response.
                return SamplerStatus.Cancel;
            }

            /// <summary>
            /// A polyline bulge belongs to the segment that starts at its vertex. So the bulge goes
            /// onto the current last vertex first, and then a new vertex with zero bulge is
            /// appended after it.
            /// </summary>
            private void AddBulgeVertex(Point3d point, double bulge)
            {
                Polyline polyline = weldJoint.BaseEntity;

                if (polyline.NumberOfVertices > 0)
                {
                    polyline.SetBulgeAt(polyline.NumberOfVertices - 1, bulge);
                }

                Point2d vertex2d = PolylineHelper.Convert3dPoint(polyline, point);
                polyline.AddVertexAt(polyline.NumberOfVertices, vertex2d, 0.0, 0.0, 0.0);
            }

            public void AddLastVertex()
            {
                // In the constructor, the first call only adds a vertex and the second sets bulge
                // 0 on it. This leaves two coincident vertices at the start point.
                AddBulgeVertex(m_currentPoint, m_lastBulge);
            }

            private void SetLastVertex()
            {
                Polyline polyline = weldJoint.BaseEntity;
                if (polyline.NumberOfVertices > 0)
                {
                    // Index NumberOfVertices - 2 is the segment that ends at the trailing vertex,
                    // so the bulge and the moved point update the last segment together. This
                    // needs at least two vertices, which the constructor provides.
                    polyline.SetBulgeAt(polyline.NumberOfVertices - 2, m_lastBulge);
                }
                Point2d vertex2d = PolylineHelper.Convert3dPoint(polyline, m_currentPoint);
                polyline.SetPointAt(polyline.NumberOfVertices - 1, vertex2d);
            }

            public void RemoveLastVertex()
            {
                Polyline polyline = weldJoint.BaseEntity;
                polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
            }

            public void ClosePolyline()
            {
                Polyline polyline = weldJoint.BaseEntity;
                polyline.Closed = true;
                // Once Closed is set, the segment from the last vertex back to StartPoint is
                // drawn. Its bulge is computed for that closing segment in the current straight or
                // arc mode.
                m_lastBulge = PolylineHelper.GetBulgeToPoint(weldJoint.BaseEntity, weldJoint.BaseEntity.NumberOfVertices - 1, weldJoint.BaseEntity.StartPoint, IsArc);
                polyline.SetBulgeAt(polyline.NumberOfVertices - 1, m_lastBulge);
            }

            protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
            {
                weldJoint.WorldDraw(draw);
                return true;
            }
        }
        #endregion
    }
}
