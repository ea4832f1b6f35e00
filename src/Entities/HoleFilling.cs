/*
 * Represents a hole symbol on top of a wrapped AutoCAD circle: the circle itself, four centre
 * lines, optional solid quarter sectors and an optional three-quarter thread arc. Center and
 * diameter live on the circle, while the filling type, direction, thread offset and thread
 * visibility sit in fields. GetAxisDirections turns Direction into a rotated axis frame that
 * grips, WorldDraw and Explode all share, so the grip, drawn and exploded geometry line up. Grip
 * drags and TransformBy write back through the properties and then call SaveXProp.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Telrarex.GripPoints;

namespace Telrarex.Entities
{

  public class HoleFilling : ExactWrapper<Circle>, IHoleFilling, IMoniker
  {
    private HoleFillingType _fillingType;
    /// <summary>
    /// Holds a point that is read as a vector from the origin to set the frame's rotation; Validate
    /// replaces a zero-length one with (1,0,0).
    /// </summary>
    private Point3d _direction;
    private double _screwOffset;
    private bool _showScrew;
    #region Constructors
    public HoleFilling(Entity acadEnt) : base(acadEnt) { }
    public HoleFilling(Entity acadEnt, Overrule overrule) : base(acadEnt, overrule) { }
    #endregion
    public override string EntityName
    {
        get{return Properties.Resources.HoleFilling;}
    }

    [XProperty(1070, HoleFillingType.TLQuarter | HoleFillingType.BRQuarter)]
    public HoleFillingType FillingType
    {
      get
      {
        OnProperty();
        return _fillingType;
      }
      set
      {
        OnProperty();
        _fillingType = value;
      }
    }

    public Point3d Position
    {
      get
      {
        OnProperty();
        return BaseEntity.Center;
      }
      set
      {
        OnProperty();
        BaseEntity.Center = value;
      }
    }

    [XProperty(1013)]
    public Point3d Direction
    {
      get
      {
        OnProperty();
        return _direction;
      }
      set
      {
        OnProperty();
        _direction = value;
      }
    }

    public double Diameter
    {
      get
      {
        OnProperty();
        return BaseEntity.Diameter;
      }
      set
      {
        OnProperty();
        BaseEntity.Diameter = value;
      }
    }

    /// <summary>
    /// Radial gap from the hole edge to the thread arc, in unscaled units; every use adds it to the
    /// radius before multiplying by OverallScale.
    /// </summary>
    [XProperty(1040, 0.5)]
    public double ScrewOffset
    {
      get
      {
        OnProperty();
        return _screwOffset;
      }
      set
      {
        OnProperty();
        _screwOffset = value;
      }
    }

    [XProperty(1071, false)]
    public bool ShowScrew
    {
      get
      {
        OnProperty();
        return _showScrew;
      }
      set
      {
        OnProperty();
        _showScrew = value;
      }
    }

    /// <summary>
    /// Turns FillingType into one sweep angle and one or two start vectors in the rotated frame,
    /// where the TR, TL, BL and BR quarters run counterclockwise from +x, +y, -x and -y. Each
    /// vector starts one sector of that sweep. The collection is cleared first, so a caller can
    /// reuse it.
    /// </summary>
    private void GetFillingQuarters(out double sweepAngle, Vector3dCollection startVectors)
    {
      Vector3d xAxis, yAxis;
      GetAxisDirections(out xAxis, out yAxis);
      sweepAngle = 0;
      startVectors.Clear();
      // The diagonal pairs are not adjacent, so each one gets two separate quarter sectors that
      // start on opposite axes.
      if (FillingType == (HoleFillingType.TRQuarter | HoleFillingType.BLQuarter))
      {
        sweepAngle = System.Math.PI/2;
        startVectors.Add(xAxis);
        startVectors.Add(-xAxis);
      } else
      if (FillingType == (HoleFillingType.TLQuarter | HoleFillingType.BRQuarter))
      {
        sweepAngle = System.Math.PI/2;
        startVectors.Add(yAxis);
        startVectors.Add(-yAxis);
      }
      else
      {
        // For a contiguous run, each set quarter adds PI/2 and the start moves to a set quarter
        // that follows an unset one. Example TL|BL: TR is unset and TL is set, so the start
        // becomes +y, and the two set quarters add up to PI, giving a half disc from +y through -x
        // to -y. With all four set, the start stays +x and the sweep is 2*PI.
        sweepAngle = 0;
        startVectors.Add(xAxis);
        if ((FillingType & HoleFillingType.TRQuarter) != 0)
          sweepAngle += (System.Math.PI/2.0);
        else
        if ((FillingType & HoleFillingType.TLQuarter) != 0)
          startVectors[0] = yAxis;
        if ((FillingType & HoleFillingType.TLQuarter) != 0)
          sweepAngle += (System.Math.PI/2.0);
        else
        if ((FillingType & HoleFillingType.BLQuarter) != 0)
          startVectors[0] = -xAxis;
        if ((FillingType & HoleFillingType.BLQuarter) != 0)
          sweepAngle += (System.Math.PI/2.0);
        else
        if ((FillingType & HoleFillingType.BRQuarter) != 0)
          startVectors[0] = -yAxis;
        if ((FillingType & HoleFillingType.BRQuarter) != 0)
          sweepAngle += (System.Math.PI/2.0);
        else if ((FillingType & HoleFillingType.TRQuarter) != 0)
          startVectors[0] = xAxis;
      }
    }

    /// <summary>
    /// Takes the circle's plane axes and turns them by the angle from the world X axis to
    /// Direction, measured counterclockwise about the plane normal. Example: on the world XY plane
    /// with Direction (0,1,0) the angle is PI/2, so xAxis becomes (0,1,0) and yAxis becomes
    /// (-1,0,0).
    /// </summary>
    private void GetAxisDirections(out Vector3d xAxis, out Vector3d yAxis)
    {
      CoordinateSystem3d ocs = BaseEntity.GetPlane().GetCoordinateSystem();
      Vector3d zAxis = ocs.Xaxis.CrossProduct(ocs.Yaxis);
      double ang = Vector3d.XAxis.GetAngleTo(Direction.GetAsVector(), zAxis);
      xAxis = ocs.Xaxis.RotateBy(ang, zAxis);
      yAxis = ocs.Yaxis.RotateBy(ang, zAxis);
    }

    public override System.Guid GetClassID()
    {
      return new Guid(0xEA1DFCD6, 0x29ca, 0x4b54, 0x9b, 0x20, 0x14, 0xe8, 0xa9, 0x4e, 0x4b, 0x69);
    }

    #region GripPoints

    /// <summary>
    /// Grip ids 0, 1 and 2 are the cases MoveGripPointsAt switches on: the center, a radius point
    /// on +xAxis, and a thread point on -xAxis that is added only while ShowScrew is set.
    /// </summary>
    public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
      Vector3d xAxis, yAxis;
      GetAxisDirections(out xAxis, out yAxis);
      TelrarexGripData grip = new TelrarexGripData();
      grip.GripPoint = Position;
      grip.Id = 0;
      grips.Add(grip);
      grip = new TelrarexGripData();
      grip.GripPoint = Position + xAxis * (Diameter/2) * OverallScale;
      grip.Id = 1;
      grips.Add(grip);
      //Резьба
      if (ShowScrew)
      {
        double ScrewDist = Diameter/2 + ScrewOffset;
        grip = new TelrarexGripData();
        grip.GripPoint = Position - xAxis * ScrewDist * OverallScale;
        grip.Id = 2;
        grips.Add(grip);
      }
    }

    public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
      Vector3d xAxis, yAxis;
      GetAxisDirections(out xAxis, out yAxis);
      foreach(TelrarexGripData grip in grips)
      {
        switch(grip.Id)
        {
          case 0: Position += offset; break;
          case 1:
            // The drag is doubled because the diameter changes twice as much as the radius, and it
            // is divided by OverallScale to get back to stored units. Example: with Diameter 10
            // and scale 1, a drag of 1 along +xAxis gives length 12, so the edge follows the grip.
            Vector3d newOffs = xAxis * Diameter + offset * 2 / OverallScale;
            Diameter = newOffs.Length;
            break;
          case 2:
            // Adds the drag to the thread grip's unscaled position on -xAxis and keeps the
            // distance beyond the radius. Example: Diameter 10 and ScrewOffset 0.5 put the grip at
            // 5.5; a further drag of 1 gives 6.5, so ScrewOffset becomes 1.5.
            newOffs = offset / OverallScale - xAxis * (Diameter/2 + ScrewOffset);
            ScrewOffset = newOffs.Length - Diameter/2;
            break;
        }
      }
      SaveXProp();
    }
    #endregion

    public override bool WorldDraw(WorldDraw wd)
    {
        IHoleFillingStyle hfStyle = Style as IHoleFillingStyle;

        wd.SubEntityTraits.SetSelectionMarker(new IntPtr(1));
        wd.Geometry.Circle(BaseEntity.Center, BaseEntity.Radius * OverallScale, BaseEntity.Normal);
        Point3dCollection wdLine = new Point3dCollection();
        ObjectId curLine = wd.SubEntityTraits.LineType;
        Vector3d offs;
        // The centre lines reach past the edge by the style overhang, plus the thread offset when
        // the thread is shown. Example: Radius 5, overhang 2 and ScrewOffset 0.5 at scale 1 give
        // 7.5.
        double axisLength = (BaseEntity.Radius + hfStyle.AxisOverhang + (ShowScrew ? ScrewOffset : 0)) * OverallScale;
        Vector3d xAxis, yAxis;
        GetAxisDirections(out xAxis, out yAxis);
        offs = xAxis * axisLength;
        Point3d pt0 = BaseEntity.Center + offs;
        wdLine.Clear();
        wdLine.Add(BaseEntity.Center);
        wdLine.Add(pt0);
        wd.Geometry.Polyline(wdLine, BaseEntity.Normal, IntPtr.Zero);
        pt0 = BaseEntity.Center - offs;
        wdLine.Clear();
        wdLine.Add(BaseEntity.Center);
        wdLine.Add(pt0);
        wd.Geometry.Polyline(wdLine, BaseEntity.Normal, IntPtr.Zero);
        offs = yAxis * axisLength;
        pt0 = BaseEntity.Center + offs;
        wdLine.Clear();
        wdLine.Add(BaseEntity.Center);
        wdLine.Add(pt0);
        wd.Geometry.Polyline(wdLine, BaseEntity.Normal, IntPtr.Zero);
        pt0 = BaseEntity.Center - offs;
        wdLine.Clear();
        wdLine.Add(BaseEntity.Center);
        wdLine.Add(pt0);
        wd.Geometry.Polyline(wdLine, BaseEntity.Normal, IntPtr.Zero);
        wd.SubEntityTraits.LineType = curLine;
        if (FillingType != HoleFillingType.None)
        {
          double sweepAngle;
          Vector3dCollection startVectors = new Vector3dCollection();
          // The previous fill type is put back after the sectors, so the thread arc drawn later is
          // not filled.
          FillType prevFT = wd.SubEntityTraits.FillType;
          wd.SubEntityTraits.FillType = FillType.FillAlways;
          GetFillingQuarters(out sweepAngle, startVectors);
          foreach(Vector3d startVector in startVectors)
          {
            wd.Geometry.CircularArc(BaseEntity.Center, BaseEntity.Radius * OverallScale, BaseEntity.Normal, startVector, sweepAngle, ArcType.ArcSector);
          }
          wd.SubEntityTraits.FillType = prevFT;
        }
        if (ShowScrew)
        {
          // The arc starts at xAxis turned by the style's ScrewAngle and sweeps 3*PI/2, which
          // leaves a quarter gap.
          Vector3d xAxis0 = xAxis * Math.Cos(hfStyle.ScrewAngle) + yAxis * Math.Sin(hfStyle.ScrewAngle);
          wd.Geometry.CircularArc(BaseEntity.Center, (BaseEntity.Radius + ScrewOffset) * OverallScale, BaseEntity.Normal, xAxis0, 3*Math.PI/2.0, ArcType.ArcSimple);
        }
        return true;
    }

    /// <summary>
    /// Builds plain entities that match WorldDraw, already multiplied by OverallScale, and each one
    /// takes its properties from the wrapped circle.
    /// </summary>
    public override void Explode(DBObjectCollection entitySet)
    {
        IHoleFillingStyle hfStyle = Style as IHoleFillingStyle;
        Entity entity = new Circle(BaseEntity.Center, BaseEntity.Normal, BaseEntity.Radius * OverallScale);
        entity.SetPropertiesFrom(BaseEntity);
        entitySet.Add(entity);
        double axisLength = (BaseEntity.Radius + hfStyle.AxisOverhang + (ShowScrew ? ScrewOffset : 0)) * OverallScale;
        Vector3d xAxis, yAxis;
        GetAxisDirections(out xAxis, out yAxis);
        foreach(Vector3d line in new Vector3d[] {axisLength * xAxis, -axisLength * xAxis, axisLength * yAxis, -axisLength * yAxis})
        {
          entity = new Line(BaseEntity.Center, BaseEntity.Center + line);
          entity.SetPropertiesFrom(BaseEntity);
          entitySet.Add(entity);
        }
        if (FillingType != HoleFillingType.None)
        {
          double sweepAngle;
          Vector3dCollection startVectors = new Vector3dCollection();
          GetFillingQuarters(out sweepAngle, startVectors);
          foreach(Vector3d startVector in startVectors)
          {
            Hatch fillSector = new Hatch();
            HatchLoop sectorLoop = new HatchLoop(HatchLoopTypes.Polyline);
            // The closed loop runs center, arc start, arc end, center, and only the arc start
            // carries a bulge that curves the edge to the next vertex.
            sectorLoop.Polyline.Add(new BulgeVertex(BaseEntity.Center.Convert2d(new Plane()), 0));
            Point3d pt = BaseEntity.Center + (startVector * BaseEntity.Radius*OverallScale);
            // A bulge is the tangent of a quarter of the included angle: a PI/2 sector gives
            // tan(PI/8), about 0.414, and a half disc gives 1.
            sectorLoop.Polyline.Add(new BulgeVertex(pt.Convert2d(new Plane()), Math.Tan(sweepAngle/4)));
            pt = BaseEntity.Center + startVector.RotateBy(sweepAngle, Vector3d.ZAxis) * BaseEntity.Radius * OverallScale;
            sectorLoop.Polyline.Add(new BulgeVertex(pt.Convert2d(new Plane()), 0));
            sectorLoop.Polyline.Add(new BulgeVertex(BaseEntity.Center.Convert2d(new Plane()), 0));
            fillSector.AppendLoop(sectorLoop);
            fillSector.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            fillSector.SetPropertiesFrom(BaseEntity);
            entitySet.Add(fillSector);
          }
        }
        if (ShowScrew)
        {
          // Arc angles are measured about the normal, so the frame's Direction angle is added to
          // ScrewAngle to reach WorldDraw's start.
          double ang = hfStyle.ScrewAngle + (Vector3d.XAxis.GetAngleTo(Direction.GetAsVector(), BaseEntity.Normal));
          entity = new Arc(BaseEntity.Center, BaseEntity.Normal, (BaseEntity.Radius + ScrewOffset) * OverallScale, ang, ang + 3*Math.PI/2.0);
          entity.SetPropertiesFrom(BaseEntity);
          entitySet.Add(entity);
        }
    }

    public override void TransformBy(Matrix3d transform)
    {
      base.TransformBy(transform);
      // Diameter as read after the base transform is divided by the matrix scale factor and then
      // saved; with a factor of 2, a reading of 20 is stored as 10.
      Diameter /= transform.GetScale();
      SaveXProp();
    }

    public override bool Validate()
    {
      if (!base.Validate()) return false;
      // A zero vector has no angle for GetAxisDirections to measure, so it falls back to the X
      // direction.
      if (Direction.GetAsVector().Length == 0)
        Direction = new Point3d(1,0,0);
      return true;
    }

  }

}
