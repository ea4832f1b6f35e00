/*
 * Lays out a label along a base line, with Text and Text1B side by side above it and Text2 below.
 * The line is as long as the wider row plus HorizontalOffset at each end. GenerateGeo is the
 * single builder. CommonDraw draws and disposes its entities, with an optional background mask.
 * Explode gives the entities to the caller, and GetEndPoint keeps only the end point. When
 * Rotation points leftwards, the texts are laid out from the far end so they still read left to
 * right.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


namespace Telrarex.Helpers {
  public class TextBlockHelper {
    #region Properties

    string _text = string.Empty;
    public string Text {
      get { return _text; }
      set { _text = value; }
    }

    string _text2 = string.Empty;
    public string Text2 {
      get { return _text2; }
      set { _text2 = value; }
    }

    string _text1b = string.Empty;
    public string Text1B {
      get { return _text1b; }
      set { _text1b = value; }
    }

    TextAlignmentType _alignment;
    public TextAlignmentType Alignment {
      get { return _alignment; }
      set { _alignment = value; }
    }

    /// <summary>
    /// Any other alignment, such as center, is returned unchanged.
    /// </summary>
    public static TextAlignmentType ToggleAlignmentLeftRight(TextAlignmentType TA) {
      switch(TA) {
        case TextAlignmentType.LeftAlignment:
          TA = TextAlignmentType.RightAlignment;
          break;
        case TextAlignmentType.RightAlignment:
          TA = TextAlignmentType.LeftAlignment;
          break;
      }
      return TA;
    }

    ObjectId _textstyle = ObjectId.Null;
    public ObjectId TextStyle {
      get { return _textstyle; }
      set { _textstyle = value; }
    }

    /// <summary>
    /// TextHeight sizes only Text. TextHeight2 sizes both Text1B and Text2. Zero or negative values
    /// throw.
    /// </summary>
    double _textheight = 1;
    public double TextHeight {
      get { return _textheight; }
      set {
        if(value <= 0)
          throw new ArgumentOutOfRangeException();
        _textheight = value;
      }
    }

    double _textheight2 = 1;
    public double TextHeight2 {
      get { return _textheight2; }
      set {
        if(value <= 0)
          throw new ArgumentOutOfRangeException();
        _textheight2 = value;
      }
    }

    bool _maskBackground = false;
    public bool MaskBackground {
      get { return _maskBackground; }
      set { _maskBackground = value; }
    }

    Point2d _position = Point2d.Origin;
    public Point2d Position {
      get { return _position; }
      set { _position = value; }
    }

    double _rotation = 0;
    public double Rotation {
      get { return _rotation; }
      set { _rotation = value; }
    }

    Plane _plane = new Plane();
    public Plane Plane {
      get { return _plane; }
      set { _plane = value; }
    }

    /// <summary>
    /// When set, every generated entity copies this entity's properties.
    /// </summary>
    Entity _Owner = null;
    public Entity Owner {
      get { return _Owner; }
      set { _Owner = value; }
    }

    /// <summary>
    /// Margin added at both ends of the base line. Left alignment also uses it as the texts' start
    /// offset.
    /// </summary>
    double _horizontalOffset = 1.5;
    public double HorizontalOffset {
      get { return _horizontalOffset; }
      set {
        if(value < 0)
          throw new ArgumentOutOfRangeException();
        _horizontalOffset = value;
      }
    }

    /// <summary>
    /// Gap between the base line and the nearest edge of the texts, above and below.
    /// </summary>
    double _verticalOffset = 0.9;
    public double VerticalOffset {
      get { return _verticalOffset; }
      set {
        if(value < 0)
          throw new ArgumentOutOfRangeException();
        _verticalOffset = value;
      }
    }

    /// <summary>
    /// Added between Text and Text1B only when both are non-empty.
    /// </summary>
    double _horizontalGap = 1;
    public double HorizontalGap {
      get { return _horizontalGap; }
      set {
        if(value < 0)
          throw new ArgumentOutOfRangeException();
        _horizontalGap = value;
      }
    }

    /// <summary>
    /// Suppresses only the base line; the end point and the mask box are computed as usual.
    /// </summary>
    bool _drawOnlyTexts = false;
    public bool DrawOnlyTexts {
      get { return _drawOnlyTexts; }
      set { _drawOnlyTexts = value; }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Draw method to use in jigs
    /// </summary>
    public virtual void CommonDraw(Autodesk.AutoCAD.GraphicsInterface.CommonDraw cd) {
      Point3d ptEndPoint;
      List<Entity> ents = new List<Entity>();
      Point3d[] aBBox;
      GenerateGeo(ref ents, out ptEndPoint, out aBBox);

      // The mask is skipped while dragging and when saving proxy graphics. The fill type and
      // colour are restored afterwards so the entities drawn next keep their own traits.
      if(MaskBackground &&
              !cd.IsDragging && cd.RegenType != RegenType.SaveWorldDrawForProxy) {
        FillType        oldType = cd.SubEntityTraits.FillType;
        EntityColor oldColor = cd.SubEntityTraits.TrueColor;
        cd.SubEntityTraits.FillType = FillType.FillAlways;
        cd.SubEntityTraits.TrueColor = BackgroundHelper.GetBgColor(cd);
        cd.RawGeometry.Polygon(new Point3dCollection(aBBox));
        cd.SubEntityTraits.FillType = oldType;
        cd.SubEntityTraits.TrueColor = oldColor;
      }
      //draw all traits
      ents.ForEach(DrawHelper.DrawDisposeAction(cd));
    }

    /// <summary>
    /// Save entities to the specified DBObjectCollection
    /// </summary>
    public virtual void Explode(DBObjectCollection entitySet) {
      // Entities are not disposed here; the collection takes ownership of them.
      Point3d ptEndPoint;
      List<Entity> ents = new List<Entity>();

      Point3d[] aBBox;
      GenerateGeo(ref ents, out ptEndPoint, out aBBox);
      foreach(Entity E in ents)
        entitySet.Add(E);
    }

    /// <summary>
    /// Get the entity's ending point
    /// </summary>
    public virtual Point3d GetEndPoint() {
      Point3d ptEndPoint;
      List<Entity> ents = new List<Entity>();
      // The entities exist only to compute the end point, so the finally disposes them even if
      // generation throws.
      try {
        Point3d[] aBBox;
        GenerateGeo(ref ents, out ptEndPoint, out aBBox);
      } finally {
        foreach(Entity E in ents)
          E.Dispose();
      }
      return ptEndPoint;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Builds the entities into ents, or only computes the geometry when ents is null. Entities
    /// handed to ents are nulled locally so the finally disposes only what was not handed over.
    /// </summary>
    void GenerateGeo(
              ref List<Entity> ents,
              out Point3d ptEndPoint,
              out Point3d[] aBBox) {
      aBBox = null;
      Autodesk.AutoCAD.DatabaseServices.Line baseLine = null;
      DBText[] aTXT = new DBText[3];
      try {
        double[] aTXTLEN = new double[3];
        if(!String.IsNullOrEmpty(Text)) {
          aTXT[0] = new DBText() { TextStyleId = TextStyle, Height = TextHeight, TextString = Text };
          // Texts are still unpositioned at the origin, so MaxPoint.X serves as each text's width.
          aTXTLEN[0] = aTXT[0].GeometricExtents.MaxPoint.X;
        }
        if(!String.IsNullOrEmpty(Text1B)) {
          aTXT[1] = new DBText() { TextStyleId = TextStyle, Height = TextHeight2, TextString = Text1B };
          aTXTLEN[1] = aTXT[1].GeometricExtents.MaxPoint.X;
        }
        if(!String.IsNullOrEmpty(Text2)) {
          aTXT[2] = new DBText() { TextStyleId = TextStyle, Height = TextHeight2, TextString = Text2 };
          aTXTLEN[2] = aTXT[2].GeometricExtents.MaxPoint.X;
        }

        bool bA = (aTXT[0] != null && aTXT[1] != null);
        // Row widths: the top row is Text plus Text1B plus the gap, and the bottom row is Text2.
        // For example, widths 10 and 4 with a gap of 1 give 15, and Text2 is 8. The wider row is
        // 15, so with an offset of 1.5 the line is 18 long.
        double[] aTXTFULLLEN = new double[] {
        aTXTLEN[0] + aTXTLEN[1],
        aTXTLEN[2]};
        if(bA)
          aTXTFULLLEN[0] += HorizontalGap;

        double TXTfullMAXlen = Math.Max(aTXTFULLLEN[0], aTXTFULLLEN[1]);
        double entityLEN = TXTfullMAXlen + 2 * HorizontalOffset;

        Vector3d vecLENDIR =
              new Vector3d(Plane, Vector2d.XAxis.RotateBy(Rotation)).GetNormal();
        Point3d ptStart = new Point3d(Plane, Position);
        ptEndPoint = ptStart + vecLENDIR * entityLEN;

        // A negative cosine means the direction points leftwards. The base line and the end point
        // are fixed before the start moves to the far end and the direction reverses.
        bool fCosR = Math.Cos(Rotation) < 0;
        if(!_drawOnlyTexts)
          baseLine = new Autodesk.AutoCAD.DatabaseServices.Line(
            ptStart,
            ptStart + entityLEN * vecLENDIR);
        if(fCosR) {
          ptStart += vecLENDIR * entityLEN;
          vecLENDIR = vecLENDIR.Negate();
        }
        // Perpendicular to the reading direction, pointing to the top-row side.
        Vector3d vecOFFS = vecLENDIR.RotateBy(Math.PI / 2,Plane.Normal).GetNormal();
        // The box starts as the bare line segment. It grows by a row's offset plus text height
        // only on a side that holds text.
        aBBox = new Point3d[] {
          ptStart,
          ptStart+vecLENDIR*entityLEN,
          ptStart+vecLENDIR*entityLEN,
          ptStart};
        if(aTXTFULLLEN[0] > 0) {
          double offsY = VerticalOffset + Math.Max(TextHeight, TextHeight2);
          aBBox[2] += vecOFFS * offsY;
          aBBox[3] += vecOFFS * offsY;
        }
        if(aTXTFULLLEN[1] > 0) {
          double offsY = VerticalOffset + TextHeight2;
          aBBox[0] -= vecOFFS * offsY;
          aBBox[1] -= vecOFFS * offsY;
        }
        if(ents != null) {
          double[] aLenOffset = new double[3];

          // Offsets along the line from ptStart, in the order Text, Text1B, Text2. Center example:
          // the middle is 9, so Text sits at 1.5, Text1B at 12.5 (the end of the top row) and
          // Text2 at 5. Any other alignment leaves all three at zero.
          switch(Alignment) {
            case TextAlignmentType.LeftAlignment:
            aLenOffset[0] =
            aLenOffset[2] = HorizontalOffset;
            aLenOffset[1] = aLenOffset[0] + aTXTLEN[0] + (bA ? HorizontalGap : 0);
            break;
            case TextAlignmentType.RightAlignment:
            aLenOffset[0] =
            aLenOffset[1] =
            aLenOffset[2] = HorizontalOffset + TXTfullMAXlen;
            aLenOffset[0] -= aTXTFULLLEN[0];
            aLenOffset[1] -= aTXTLEN[1];
            aLenOffset[2] -= aTXTFULLLEN[1];
            break;
            case TextAlignmentType.CenterAlignment:
            aLenOffset[0] =
            aLenOffset[1] =
            aLenOffset[2] = HorizontalOffset + TXTfullMAXlen / 2;
            aLenOffset[0] -= aTXTFULLLEN[0] / 2;
            aLenOffset[1] += aTXTFULLLEN[0] / 2 - aTXTLEN[1];
            aLenOffset[2] -= aTXTFULLLEN[1] / 2;
            break;
          }
          // Text2's offset includes its own height, so its top edge sits VerticalOffset below the
          // line.
          double[] aOffset = new double[] {
             VerticalOffset,
             VerticalOffset,
            -(VerticalOffset + TextHeight2)};

          Plane projectPLANE = new Plane(ptStart, Plane.Normal);
          // Measured in a plane through ptStart, so the texts follow the possibly reversed
          // direction.
          double txtROTATION = vecLENDIR.AngleOnPlane(projectPLANE);

          for(int i = 0; i < aTXT.Length; i++) {
            if(aTXT[i] == null)
              continue;
            aTXT[i].Normal = Plane.Normal;
            aTXT[i].Rotation = txtROTATION;
            aTXT[i].Position =
              ptStart +
              vecLENDIR * aLenOffset[i] +
              vecOFFS * aOffset[i];
            ents.Add(aTXT[i]);
            aTXT[i] = null;
          }
          if(baseLine != null) {
            ents.Add(baseLine);
            baseLine = null;
          }
          //copy properties of the owner to the new entities.
          if(Owner != null) {
            foreach(Entity E in ents)
              E.SetPropertiesFrom(Owner);
          }
        }
      }//try
      finally {
        // Disposes only the entities that were never added to ents, for example when ents is null
        // or an exception was thrown.
        for(int i = 0; i < aTXT.Length; i++)
          if(aTXT[i] != null)
            aTXT[i].Dispose();
        if(baseLine != null)
          baseLine.Dispose();
      }
    }
    #endregion
  }
}
