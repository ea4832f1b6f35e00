/*
 * Lets the user pick the two boundary points of an allocation range by dragging from a fixed
 * insertion point along a base direction. The constructor builds a two-vertex base polyline,
 * Sampler stores the first or second boundary point depending on Step, and WorldDraw previews an
 * AllocationRange built from those points. Step has to go from 0 to a nonzero value between the
 * two drags, and GetAllocationRange then builds the final range on the caller's entity.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Telrarex.Entities;
using Telrarex.Helpers;
using System;

namespace Telrarex.Commands
{
    internal class AllocationRangeJig : DrawJig
    {
        public AllocationRangeJig(Point3d insertionPoint, Vector3d baseDir, Plane plane, double scale)
        {
            _insertionPoint = insertionPoint;
            _baseDirection = baseDir;
            _scale = scale;
            // The base polyline runs from the insertion point to the insertion point plus the base
            // direction. Its vertices are converted through PolylineHelper.Convert3dPoint for the
            // plane and then moved back to world space with PlaneToWorld.
            _baseEntity = new Polyline(2);
            _baseEntity.AddVertexAt(0, PolylineHelper.Convert3dPoint(plane, _insertionPoint), 0, 0, 0);
            _baseEntity.AddVertexAt(1, PolylineHelper.Convert3dPoint(plane, _insertionPoint + _baseDirection), 0, 0, 0);
            _baseEntity.TransformBy(Matrix3d.PlaneToWorld(plane));
        }

        private int _step;

        public int Step
        {
            get { return _step; }
            set { _step = value; }
        }

        public Entity GetBaseEntity()
        {
            return _baseEntity;
        }

        public AllocationRange GetAllocationRange(Entity e)
        {
            AllocationRange a = new AllocationRange(e);

            // Each boundary is a signed distance: the full 3D distance from the insertion point,
            // negated when the point lies behind the base direction. With insertion (0,0,0),
            // direction (1,0,0) and point (-3,4,0), length 5 and dot product -3 give -5; a point
            // square to the direction gives 0.
            a.FirstBoundary = _insertionPoint.GetVectorTo(_firstBoundaryPoint).Length * Math.Sign(_insertionPoint.GetVectorTo(_firstBoundaryPoint).DotProduct(_baseDirection));
            a.SecondBoundary = _insertionPoint.GetVectorTo(_secondBoundaryPoint).Length * Math.Sign(_insertionPoint.GetVectorTo(_secondBoundaryPoint).DotProduct(_baseDirection));
            a.OverallScale = _scale;
            a.LoadDefaultsFromStyle();
            return a;
        }

        protected override SamplerStatus Sampler(Autodesk.AutoCAD.EditorInput.JigPrompts prompts)
        {
            JigPromptPointOptions options = new JigPromptPointOptions();
            options.UserInputControls =
                UserInputControls.Accept3dCoordinates;

            options.BasePoint = _insertionPoint;
            options.UseBasePoint = true;
            PromptPointResult ppr;

            if (Step == 0)
            {
                options.Message = Properties.Resources.EnterFirstBoundaryPoint;
                ppr = prompts.AcquirePoint(options);

                // Comparing with the stored point lets an unmoved cursor return NoChange, so no
                // redraw is asked for. The new point is stored before the cancel status is
                // checked.
                Point3d p = _firstBoundaryPoint;
                _firstBoundaryPoint = ppr.Value;
                if (p.IsEqualTo(_firstBoundaryPoint))
                {
                    return SamplerStatus.NoChange;
                }
            }
            else
            {
                options.Message = Properties.Resources.EnterSecondBoundaryPoint;
                ppr = prompts.AcquirePoint(options);

                Point3d p = _secondBoundaryPoint;
                _secondBoundaryPoint = ppr.Value;
                if (p.IsEqualTo(_secondBoundaryPoint))
                {
                    return SamplerStatus.NoChange;
                }
            }

            if (ppr.Status == PromptStatus.Cancel)
                return SamplerStatus.Cancel;
            return SamplerStatus.OK;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            Entities.AllocationRange a = new Entities.AllocationRange(_baseEntity);
            a.OverallScale = _scale;
            a.FirstBoundary = _insertionPoint.GetVectorTo(_firstBoundaryPoint).Length * Math.Sign(_baseDirection.DotProduct(_insertionPoint.GetVectorTo(_firstBoundaryPoint)));
            // Until the second drag begins, the second boundary stays at 0, so the preview shows
            // only the first boundary.
            if (_step > 0)
            {
                a.SecondBoundary = _insertionPoint.GetVectorTo(_secondBoundaryPoint).Length * Math.Sign(_baseDirection.DotProduct(_insertionPoint.GetVectorTo(_secondBoundaryPoint)));
            }
            else
            {
                a.SecondBoundary = 0.0;
            }
            a.LoadDefaultsFromStyle();
            a.WorldDraw(draw);
            return true;
        }

        private Point3d _insertionPoint;
        private Vector3d _baseDirection;
        private Point3d _firstBoundaryPoint;
        private Point3d _secondBoundaryPoint;
        private double _scale;
        private Polyline _baseEntity;
    }
}
