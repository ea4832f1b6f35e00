 /*
  * Draws an AutoCAD leader as a closed node outline, either a circle or a stadium shape, centred
  * on the first connection point, with a line running to the text contents. The text holds a node
  * name, an optional sheet number in parentheses and an address on a second line. Grip Ids 0 to 3
  * are produced by GetGripPointsAt and handled by MoveGripPointsAt, which then saves the
  * properties. WorldDraw and Explode both build their geometry through ExplodeLeader. Static
  * fields remember the last name, sheet and address entered, and a numeric name is incremented for
  * the next leader.
  */
 using Autodesk.AutoCAD.Geometry;
 using Autodesk.AutoCAD.DatabaseServices;
 using Autodesk.AutoCAD.GraphicsInterface;
 using Autodesk.AutoCAD.Runtime;
using Telrarex.Helpers;
using System;
using System.Linq;
 namespace Telrarex.Entities
{
  public class NodalLeader : TextualLeader, INodalLeader, INodalTextualLeader, ITextualLeader
  {
    /// <summary>
    /// Half-width and half-height of the node outline; the default of 10 by 10 gives a circle of
    /// radius 10.
    /// </summary>
    Vector2d _nodeSize = new Vector2d(10, 10);
    public NodalLeader(Entity acadEnt) : base(acadEnt)
    {
    }
    internal NodalLeader(Entity acadEnt, Overrule overrule) : base(acadEnt, overrule)
    {
    }
    /// <summary>
    /// The grip Ids are what MoveGripPointsAt switches on. Grip 2 sits at the corner of the node's
    /// box, which is the centre plus (X radius, Y radius) in the entity plane. When an
    /// AlternateBasePoint is set, the moved point is computed from it rather than from the grip
    /// point.
    /// </summary>
    public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
      grips.Add(new GripPoints.TelrarexGripData() { Id = 0, GripPoint = NodeCenter });
      grips.Add(new GripPoints.TelrarexGripData() { Id = 1, GripPoint = ContentsPosition });
      Plane p = BaseEntity.GetPlane();
      grips.Add(new GripPoints.TelrarexGripData() { Id = 2, GripPoint = NodeCenter + new Vector3d(p, new Vector2d(NodeXRadius, NodeYRadius)), AlternateBasePoint = NodeCenter });
      grips.Add(new GripPoints.TelrarexGripData() { Id = 3, GripPoint = GetTextBlockHelper().GetEndPoint(), AlternateBasePoint = ContentsPosition });
    }
    /// <summary>
    /// The vectors point from the contents to the node. Example: old (-5, 0), new (5, 0) with
    /// rotation 0 gives cos = 1, so the rotation becomes π and the text turns to the other side.
    /// Rotation changes only when the X sign flips and the text currently faces the node's new
    /// side; the method always returns true.
    /// </summary>
    internal bool AdjustContentsAttachment(Vector3d vNewLeader, Vector3d vOldLeader)
    {
		Plane p = BaseEntity.GetPlane();
		Vector2d v = vOldLeader.Convert2d(p);
		Vector2d vnew = vNewLeader.Convert2d(p);
		if (vnew.X > 0 && v.X <= 0 && System.Math.Cos(ContentsRotation) >= 0)
		{
			ContentsRotation = System.Math.PI;
		}

		if (vnew.X < 0 && v.X >= 0 && System.Math.Cos(ContentsRotation) <= 0)
		{
			ContentsRotation = 0;
		}
		return true;
   }
    public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
      foreach (GripPoints.TelrarexGripData grip in grips)
      {
        switch (grip.Id)
        {
          case 0:
            {
				Point3d p0 = NodeCenter + offset;
				// Called before NodeCenter is assigned because the old leader vector still reads
				// the current centre.
				AdjustContentsAttachment(p0 - ContentsPosition, NodeCenter - ContentsPosition);
				NodeCenter = p0;
			}
            break;
          case 1:
            {
				Point3d p1 = ContentsPosition + offset;
				// Called before ContentsPosition is assigned, for the same reason as grip 0.
				AdjustContentsAttachment(NodeCenter - p1, NodeCenter - ContentsPosition);
            ContentsPosition = p1;
			}
            break;
          case 2:
            {
              Point3d p2 = (grip.AlternateBasePoint ?? grip.GripPoint) + offset;
              Vector3d v2 = p2 - NodeCenter;
              Vector2d vBnd = v2.Convert2d(BaseEntity.GetPlane());
              // Snaps within π/36 (5°) of the diagonal to a circle. DoNodeSnap also takes absolute
              // values, so dragging into any quadrant gives positive radii.
              vBnd = DoNodeSnap(vBnd, System.Math.PI / 36);
              NodeXRadius = vBnd.X;
              NodeYRadius = vBnd.Y;
            }
            break;
          case 3:
            {
              Point3d p2 = (grip.AlternateBasePoint ?? grip.GripPoint) + offset;
              Vector2d v2 = (p2 - ContentsPosition).Convert2d(BaseEntity.GetPlane());
              // The text side follows the dragged point: on or right of the contents gives
              // rotation 0, left gives π.
              if (v2.X >= 0)
                ContentsRotation = 0;
              else
                ContentsRotation = System.Math.PI;
            }
            break;
        }
      }
      // Runs once after all grips are applied, persisting the changed properties.
      SaveXProp();
    }
    /// <summary>
    /// Center snap returns the node centre and endpoint snap returns the contents position; all
    /// other modes go to the base class.
    /// </summary>
    public override void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
    {
      if (snapMode == ObjectSnapModes.ModeCenter)
      {
        snapPoints.Add(NodeCenter);
        return;
      }
      if (snapMode == ObjectSnapModes.ModeEnd)
      {
        snapPoints.Add(ContentsPosition);
        return;
      }
      base.GetObjectSnapPoints(snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);
    }
    public override bool WorldDraw(WorldDraw wd)
    {
      wd.SubEntityTraits.SetSelectionMarker((IntPtr)1);
      if (BaseEntity.ContentType == Autodesk.AutoCAD.DatabaseServices.ContentType.MTextContent)
      {
		  TextBlockHelper th = GetTextBlockHelper();
        th.CommonDraw(wd);
      }
		using (DBObjectCollection outCol = new DBObjectCollection())
      {
        // The exploded entities are only drawn here and are disposed right after.
        ExplodeLeader(outCol);
        foreach (Drawable d in outCol)
        {
          d.WorldDraw(wd);
          d.Dispose();
        }
      }
      return true;
    }
    /// <summary>
    /// The line runs from the contents to the first point where a ray from the node centre towards
    /// the contents meets an outline segment. If either radius is at or below tolerance, there is
    /// no outline and the line ends at the centre.
    /// </summary>
    void ExplodeLeader(DBObjectCollection entitySet)
    {
      Point3d p2 = NodeCenter;
      Point3d pFrom = ContentsPosition;
      Point3d pTo = p2;
      Polyline nodeGeometry = GetNodeGeometry(BaseEntity.GetPlane(), p2, NodeXRadius, NodeYRadius);
      if (nodeGeometry != null)
      {
        Ray3d r = new Ray3d(p2, pFrom);
        // On a closed polyline the last vertex index also yields the closing segment, so n
        // vertices cover every side.
        int n = nodeGeometry.NumberOfVertices;
        for (int i = 0; i < n; i++)
        {
          Point3d[] pts = null;
          SegmentType st = nodeGeometry.GetSegmentType(i);
          if (st == SegmentType.Line)
          {
            LineSegment3d ls = nodeGeometry.GetLineSegmentAt(i);
            pts = ls.IntersectWith(r);
          }
          else if (st == SegmentType.Arc)
          {
            CircularArc3d a3 = nodeGeometry.GetArcSegmentAt(i);
            pts = a3.IntersectWith(r);
          }
          if (pts != null && pts.Length > 0)
          {
            pTo = pts[0];
            break;
          }
        }
        nodeGeometry.SetPropertiesFrom(BaseEntity);
        entitySet.Add(nodeGeometry);
      }
      Line ln2 = new Line(pTo, pFrom);
      ln2.SetPropertiesFrom(BaseEntity);
      entitySet.Add(ln2);
    }
    /// <summary>
    /// Adds the text entities first, then the outline and leader line.
    /// </summary>
    public override void Explode(DBObjectCollection entitySet)
    {
		TextBlockHelper th = GetTextBlockHelper();
      th.Explode(entitySet);
      ExplodeLeader(entitySet);
    }
    /// <summary>
    /// For example, node "12" on sheet "3" gives "12 (3)"; with an empty sheet it gives just "12".
    /// </summary>
    public override string EntityName
    {
      get
      {
        string strSheetNumberPart = SheetNumber;
        if (!string.IsNullOrEmpty(strSheetNumberPart))
        {
          return NodeName + " (" + strSheetNumberPart + ")";
        }
       return NodeName;
      }
    }
    public override Guid GetClassID()
    {
      return new Guid("54D65C5C-BE13-4953-9C46-4170437F965A");
    }
    /// <summary>
    /// Works on absolute values. If the vector lies within dDelta of the diagonal, it is replaced
    /// by the diagonal point with the same X. Example: (10, 9.5) is about 1.5° off, so it becomes
    /// (10, 10) and both radii are equal.
    /// </summary>
    internal static Vector2d DoNodeSnap(Vector2d vBnd, double dDelta)
    {
      vBnd = new Vector2d(System.Math.Abs(vBnd.X), System.Math.Abs(vBnd.Y));
      double ang = vBnd.GetAngleTo(new Vector2d(1, 1));
      if (ang < dDelta)
      {
        Ray2d r2d = new Ray2d(Point2d.Origin, new Vector2d(1, 1));
        Point2d[] pts = r2d.IntersectWith(new Line2d(new Point2d(vBnd.X, 0), Vector2d.YAxis));
        if (pts != null && pts.Length == 1)
        {
          vBnd = pts[0] - Point2d.Origin;
        }
      }
      return vBnd;
    }
    /// <summary>
    /// Maps the outline built around the origin onto the plane at ptCenter, using the plane's X and
    /// Y axes. A null plane leaves it at the origin.
    /// </summary>
    internal static Polyline GetNodeGeometry(Plane P, Point3d ptCenter, double dXRadius, double dYRadius)
    {
      Polyline nodeGeometry = GetNodeGeometry2d(dXRadius, dYRadius);
      if (nodeGeometry != null && P != null)
      {
        CoordinateSystem3d cs3 = P.GetCoordinateSystem();
        Matrix3d trf = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, ptCenter, cs3.Xaxis, cs3.Yaxis, cs3.Xaxis.CrossProduct(cs3.Yaxis));
        nodeGeometry.TransformBy(trf);
      }
      return nodeGeometry;
    }
    /// <summary>
    /// Builds a stadium whose straight sides run 2×(big−small) along X, with half-circle ends of
    /// radius small; bulge -1 bows each arc outward. Example X=15, Y=10: vertices (-5,-10),
    /// (-5,10), (5,10), (5,-10). Equal radii give two half circles, a circle. When Y is larger, the
    /// shape is rotated 90° so its long axis runs along Y.
    /// </summary>
    internal static Polyline GetNodeGeometry2d(double dXRadius, double dYRadius)
    {
      if (dXRadius <= Tolerance.Global.EqualPoint)
        return null;
      if (dYRadius <= Tolerance.Global.EqualPoint)
        return null;
      bool bRot = (dXRadius < dYRadius);
      double dBig = System.Math.Max(dXRadius, dYRadius);
      double dSmall = System.Math.Min(dXRadius, dYRadius);
      double dDelta = dBig - dSmall;
      Polyline poly = new Polyline();
      poly.Closed = true;
      if (dDelta > Tolerance.Global.EqualPoint)
      {
        poly.AddVertexAt(poly.NumberOfVertices, new Point2d(-dDelta, -dSmall), -1, 0, 0);
        poly.AddVertexAt(poly.NumberOfVertices, new Point2d(-dDelta, dSmall), 0, 0, 0);
        poly.AddVertexAt(poly.NumberOfVertices, new Point2d(dDelta, dSmall), -1, 0, 0);
        poly.AddVertexAt(poly.NumberOfVertices, new Point2d(dDelta, -dSmall), 0, 0, 0);
      }
      else
      {
        poly.AddVertexAt(poly.NumberOfVertices, new Point2d(0, -dSmall), -1, 0, 0);
        poly.AddVertexAt(poly.NumberOfVertices, new Point2d(0, dSmall), -1, 0, 0);
      }
      if (bRot)
      {
        poly.TransformBy(Matrix3d.Rotation(System.Math.PI / 2, Vector3d.ZAxis, Point3d.Origin));
      }
      return poly;
    }
    /// <summary>
    /// Alias for FirstConnectionPoint.
    /// </summary>
    public Point3d NodeCenter
    {
      get
      {
        return FirstConnectionPoint;
      }
      set
      {
        FirstConnectionPoint = value;
      }
    }
    /// <summary>
    /// Stores the absolute value, so -8 becomes 8; values smaller than tolerance leave the size
    /// unchanged.
    /// </summary>
    [XProperty(1041)]
    public double NodeXRadius
    {
      get
      {
        OnProperty();
        return _nodeSize.X;
      }
      set
      {
        OnProperty();
        if (System.Math.Abs(value) >= Tolerance.Global.EqualPoint)
        {
          _nodeSize = new Vector2d(System.Math.Abs(value), _nodeSize.Y);
        }
      }
    }
    /// <summary>
    /// Same rule as NodeXRadius, applied to the height.
    /// </summary>
    [XProperty(1041)]
    public double NodeYRadius
    {
      get
      {
        OnProperty();
        return _nodeSize.Y;
      }
      set
      {
        OnProperty();
        if (System.Math.Abs(value) >= Tolerance.Global.EqualPoint)
        {
          _nodeSize = new Vector2d(_nodeSize.X, System.Math.Abs(value));
        }
      }
    }
    /// <summary>
    /// Splits the first text part at its first "(" when it ends with ")". Example: "A1 (3)" gives
    /// name "A1" and sheet "3". The second text part becomes the address.
    /// </summary>
    string[] GetParts()
    {
		string[] p2 = Get2TextParts();
      string[] p3 = new string[3] { p2[0], string.Empty, p2[1] };

      string strNodePart = p2[0];
      if (strNodePart.EndsWith(")") && strNodePart.Contains('('))
      {
        int idx = strNodePart.IndexOf('(');
        p3[0] = strNodePart.Substring(0, idx).TrimEnd(' ');
        p3[1] = strNodePart.Substring(idx + 1, strNodePart.Length - idx - 2);
      }
      return p3;
    }
    /// <summary>
    /// Produces escaped name, a space, the sheet wrapped in block braces and parentheses, then a
    /// line break and the address. The MText is fetched, its contents replaced and assigned back.
    /// </summary>
    void SetParts(string strNode, string strSheet, string strAddress)
    {
      string s1 = TextHelper.EscapeString(strNode);
      if (!string.IsNullOrEmpty(strSheet))
      {
        if (s1 != string.Empty) s1 += ' ';
        s1 += MText.BlockBegin.ToUpper() + '(' + TextHelper.EscapeString(strSheet) + ')' + MText.BlockEnd.ToUpper();
      }
      if (!string.IsNullOrEmpty(strAddress))
      {
        s1 += MText.LineBreak.ToUpper();
        s1 += TextHelper.EscapeString(strAddress);
      }
      using (MText t = BaseEntity.MText)
      {
        t.Contents = s1;
        BaseEntity.MText = t;
      }
    }
    public string NodeName
    {
      get
      {
        return GetParts()[0];
      }
      set
      {
        // Rewrites the text keeping the current sheet and address, then records the name as the
        // default for the next leader.
        SetParts(value, SheetNumber, NodeAddress);
        NodalLeaderNodeName = value;
        IncrementNodeName();
      }
    }
    public string SheetNumber
    {
      get
      {
        OnProperty();
        return GetParts()[1];
      }
      set
      {
        OnProperty();
        SetParts(NodeName, value, NodeAddress);
        NodalLeaderSheetNumber = value;
      }
    }
    public string NodeAddress
    {
      get
      {
        OnProperty();
        return GetParts()[2];
      }
      set
      {
        OnProperty();
        SetParts(NodeName, SheetNumber, value);
        NodalLeaderNodeAddress = value;
      }
    }
    /// <summary>
    /// These statics are shared by every instance and hold the defaults for the next leader.
    /// </summary>
    public static string NodalLeaderNodeName = "1";
    public static string NodalLeaderSheetNumber = "";
    public static string NodalLeaderNodeAddress = "";
    /// <summary>
    /// A numeric name "7" leaves the default at "8". A non-numeric name makes Convert throw; the
    /// exception is swallowed and the entered name stays the default.
    /// </summary>
    void IncrementNodeName()
    {
      try
      {
        int idx = Convert.ToInt32(NodalLeaderNodeName);
        NodalLeaderNodeName = (idx+1).ToString();
      }
      catch
      {
      }
    }
    /// <summary>
    /// Adds "(sheet)" as Text1B only when a sheet number exists.
    /// </summary>
    TextBlockHelper GetTextBlockHelper()
    {
		TextBlockHelper ret = implGetTextBlockHelper(true, NodeName, NodeAddress);
      if (!string.IsNullOrEmpty(SheetNumber))
      {
        ret.Text1B = '(' + SheetNumber + ')';
      }
      return ret;
    }
  }
}
