/*
 * Wraps an AutoCAD entity as a leader whose text is a stack of rows, each sitting on a separator
 * line, with a vertical edge line and an arrow running from the contents position to the
 * connection point. GenerateTextBlock is the single source of text-block geometry: grip code asks
 * it only for the width vector, while drawing and exploding ask it for texts, lines and an
 * optional background outline. It reads `_currentScale`, so every caller first sets that field
 * through UpdateCurrentScale from the overall scale and the active annotation scale. The text rows
 * live in a plain list that SaveXProp writes into the base entity's MText and LoadXProp parses
 * back out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Telrarex.Entities;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Telrarex.Properties;
using Trace = System.Diagnostics.Trace;

namespace Telrarex.Entities
{
  public class StageLeader : TextualLeader, IStageLeader
  {
    private ArrowHeadType _arrowType = ArrowHeadType.Arrow;
    private TextLineCollection _textLines;
    private ContentAttachmentType _contType = ContentAttachmentType.Last;
    private bool _showFirstRowBoundary = false;
    private double _currentScale = 1.0;
    private enum Gps { ConnectionPoint, ContentsPosition, TextBBox }

    public StageLeader(Entity acadEnt) : base(acadEnt)
    {
      _textLines = new TextLineCollection(this);
    }

    internal StageLeader(Entity acadEnt, Overrule overrule)
      : base(acadEnt, overrule)
    {
      _textLines = new TextLineCollection(this);
    }

    public override string EntityName
    {
      // Returns the first text row as the entity's name, or an empty string when there are no
      // rows.
      get { return ( TextLines.Count == 0 ) ? string.Empty : (string) TextLines[0]; }
    }

    protected internal override void SubOverallScaleChanged(double dOld, double dNew)
    {
      base.SubOverallScaleChanged(dOld, dNew);
      // Passing 1 leaves `_currentScale` equal to OverallScale, because dividing by 1 changes
      // nothing.
      UpdateCurrentScale(1);
    }

    #region Set & Get

    [XProperty(1071, ArrowHeadType.Arrow)]
    public ArrowHeadType ArrowHeadType
    {
      get
      {
        OnProperty();
        return this._arrowType;
      }
      set
      {
        OnProperty();
        ArrowHelper.SetArrowHeadTypeImpl(BaseEntity, ref _arrowType, value);
      }
    }

    public double ArrowHeadSize
    {
      // The getter multiplies by the arrow type's factor and the setter divides by it, so a value
      // set here reads back unchanged. Non-positive sizes are rejected before the base entity is
      // touched.
      get { return BaseEntity.ArrowSize*ArrowHelper.GetScaleFactor(ArrowHeadType); }
      set
      {
        if (value <= 0)
          throw new Autodesk.AutoCAD.Runtime.Exception((ErrorStatus) 151);
        BaseEntity.ArrowSize = value/ArrowHelper.GetScaleFactor(ArrowHeadType);
      }
    }

    public IList TextLines
    {
      get
      {
        OnProperty();
        return _textLines;
      }
    }

    [XProperty(1071, ContentAttachmentType.Last)]
    public ContentAttachmentType ContentAttachment
    {
      get
      {
        OnProperty();
        return this._contType;
      }
      set
      {
        OnProperty();
        _contType = value;
      }
    }

    public Point3d ConnectionPoint
    {
      get { return this.FirstConnectionPoint; }
      set { FirstConnectionPoint = value; }
    }

    [XProperty(1071, false)]
    public bool ShowFirstRowBoundary
    {
      get
      {
        OnProperty();
        return this._showFirstRowBoundary;
      }
      set
      {
        OnProperty();
        _showFirstRowBoundary = value;
      }
    }

    #endregion

    #region Grip Points

    public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize,
                                       Vector3d curViewDir,
                                       GetGripPointsFlags bitFlags)
    {
      // Non-annotative entities keep 0 here, and UpdateCurrentScale ignores any value not above
      // Double.Epsilon. An annotative entity with a non-positive active scale gets no grips at
      // all.
      double dAnnoScale = 0;
      if (BaseEntity.Annotative == AnnotativeStates.True)
      {
        dAnnoScale = GetActiveAnnoScale(null);
        if (dAnnoScale <= 0)
          return;
      }

      UpdateCurrentScale(dAnnoScale);

      // End point
      grips.Add(new TelrarexAnnoGripData
                  {
                    Id = (int) Gps.ConnectionPoint,
                    GripPoint = ConnectionPoint,
                    AnnoScale = dAnnoScale
                  });
      // The conditional start point
      if (ContentsPosition!=ConnectionPoint)
        grips.Add(new TelrarexAnnoGripData
                    {
                      Id = (int) Gps.ContentsPosition,
                      GripPoint = ContentsPosition,
                      AnnoScale = dAnnoScale,
                      AlternateBasePoint = ConnectionPoint
                    });

      // The text bounding box
      Vector3d adjust = GenerateTextBlock(null, null, null);
      // The returned width vector points along the reading direction, so this grip sits at the far
      // end of the text block from ContentsPosition.
      grips.Add(new TelrarexAnnoGripData
                  {
                    Id = (int) Gps.TextBBox,
                    GripPoint = ContentsPosition + adjust,
                    AlternateBasePoint = ContentsPosition,
                    AnnoScale = dAnnoScale
                  });
    }


    /// <summary>
    /// Both vectors run from the contents position to the connection point and are compared in the
    /// entity's plane. If the leader's in-plane Y changes sign, the attachment switches: crossing
    /// to positive Y attaches the first row, crossing to negative Y attaches the last. A sign
    /// change in X flips the reading direction, but only when the text does not already face that
    /// way. Example: old (-1, 2), new (3, 2) with rotation 0: X crosses from -1 to 3 and cos 0 = 1
    /// ≥ 0, so the rotation becomes π. The method always returns true.
    /// </summary>
    internal bool AdjustContentsAttachment(Vector3d vNewLeader, Vector3d vOldLeader)
    {
      var plane = BaseEntity.GetPlane();
      var vOldLeaderTransd2D = vOldLeader.Convert2d(plane);
      var vNewLeaderTransd2D = vNewLeader.Convert2d(plane);

      if (vNewLeaderTransd2D.Y > 0 && vOldLeaderTransd2D.Y <= 0)
      {
        ContentAttachment = ContentAttachmentType.First;
      }
      if (vNewLeaderTransd2D.Y < 0 && vOldLeaderTransd2D.Y >= 0)
      {
        ContentAttachment = ContentAttachmentType.Last;
      }

      // adjust the text reading direction automatically
      if (vNewLeaderTransd2D.X > 0 && vOldLeaderTransd2D.X <= 0 && Math.Cos(ContentsRotation) >= 0)
      {
        ContentsRotation = Math.PI;
      }
      else if (vNewLeaderTransd2D.X < 0 && vOldLeaderTransd2D.X >= 0 && Math.Cos(ContentsRotation) <= 0)
      {
        ContentsRotation = 0;
      }
      return true;
    }


    public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
      foreach (TelrarexGripData grip in grips)
      {
        switch ((Gps) grip.Id)
        {
          case Gps.ConnectionPoint:
          {
            // The attachment is evaluated before ConnectionPoint is reassigned, because the old
            // vector is built from the current ConnectionPoint.
            Point3d pnt = ConnectionPoint + offset;
            AdjustContentsAttachment(pnt - ContentsPosition, ConnectionPoint - ContentsPosition);
            ConnectionPoint = pnt;
            break;
          }
          case Gps.ContentsPosition:
          {
            // The alternate base point is this grip's own position, so dragging by the offset
            // moves ContentsPosition by exactly that offset.
            Point3d pnt = (grip.AlternateBasePoint ?? grip.GripPoint) + offset;
            AdjustContentsAttachment(ConnectionPoint - pnt, ConnectionPoint - ContentsPosition);
            ContentsPosition = pnt;
            break;
          }
          case Gps.TextBBox:
          {
            // The text-box grip moves no points. The drag direction relative to ContentsPosition
            // only chooses the attachment row and the reading direction. For example, dragging up
            // and to the left gives First and π. Components within tolerance leave that setting
            // unchanged.
            Point3d pnt = (grip.AlternateBasePoint ?? grip.GripPoint) + offset;

            Vector2d vtr = (pnt - ContentsPosition).Convert2d(BaseEntity.GetPlane());
            if (Math.Abs(vtr.Y) > Tolerance.Global.EqualVector)
            {
              ContentAttachment = vtr.Y >= 0 ? ContentAttachmentType.First : ContentAttachmentType.Last;
            }
            if (Math.Abs(vtr.X) > Tolerance.Global.EqualVector)
            {
              ContentsRotation = vtr.X >= 0 ? 0.0 : Math.PI;
            }
            break;
          }
        }
      }
      // Persists once after all grips have been applied, so the MText and the stored properties
      // reflect the final state.
      SaveXProp();
    }

    #endregion Grip Points

    #region TextLines

    /// <summary>
    /// Every hook is empty, so rows are stored without checks. The empty OnValidate also removes
    /// CollectionBase's default rejection of null items.
    /// </summary>
    private class TextLineCollection : CollectionBase
    {
      private StageLeader _owner;

      public TextLineCollection(StageLeader owner)
      {
        _owner = owner;
      }

      protected override void OnClear()
      {
      }

      protected override void OnClearComplete()
      {
      }

      protected override void OnInsert(int index, object value)
      {
      }

      protected override void OnInsertComplete(int index, object value)
      {
      }

      protected override void OnRemove(int index, object value)
      {
      }

      protected override void OnRemoveComplete(int index, object value)
      {
      }

      protected override void OnSet(int index, object oldValue, object newValue)
      {
      }

      protected override void OnSetComplete(int index, object oldValue, object newValue)
      {
      }

      protected override void OnValidate(object value)
      {
      }
    }

    #endregion TextLines

    /// <summary>
    /// Each non-null output list is cleared and then filled. The method returns the block's width
    /// vector along the reading direction. Worked example: text height 2.5, vertical offset 0.5,
    /// horizontal offset 1, both scales 1 gives a row height of 2.5 + 2·0.5 = 3.5. If the widest
    /// text is 20, the total width is 20 + 2·1 = 22.
    /// </summary>
    internal Vector3d GenerateTextBlock(List<Entity> Ents, List<Point3d[]> Lines, Point3dCollection BBox)
    {
      if (Ents != null)
        Ents.Clear();
      if (Lines != null)
        Lines.Clear();
      if (BBox != null)
        BBox.Clear();

      var plane = BaseEntity.GetPlane();
      var stageStyle = Style as IStageLeaderStyle;
      // This is the length of the plane's X unit vector. It scales the style offsets but not the
      // text height.
      double scale = new Vector3d(plane, Vector2d.XAxis).Length; //To adjust by the X-scale of UCS
      double hoffset = stageStyle.HorizontalTextOffset*_currentScale*scale;
      double voffset = stageStyle.VerticalTextOffset*_currentScale*scale;
      double textHeight = TextHeight*_currentScale;
      double lineHeight = textHeight + 2*voffset;
      int lineCount = TextLines.Count;

      //First calculate the bounding box of each contents
      double maxWidth = 0;
      foreach (string text in TextLines)
      {
        // Empty rows still count toward lineCount and take up a row, but they add no width. Their
        // null placeholder keeps Ents indices aligned with row numbers for the positioning loop
        // below.
        if (string.IsNullOrEmpty(text))
        {
          if (Ents != null)
            Ents.Add(null);
          continue;
        }
        DBText dbText = new DBText {TextStyleId = TextStyle, Height = textHeight, TextString = text};
        {
          // The text is still at its default origin, so the maximum X of its extents is its width.
          double dblMaxWidth = dbText.GeometricExtents.MaxPoint.X;
          if (dblMaxWidth > maxWidth)
          {
            maxWidth = dblMaxWidth;
          }

          if (Ents != null)
          {
            Ents.Add(dbText);
          }
          else
          {
            dbText.Dispose();
          }
        }
      }
      // Horizontal padding is added on both sides of the widest row.
      double totalWidth = maxWidth + 2*hoffset;
      var dir = new Vector3d(plane, Vector2d.XAxis.RotateBy(ContentsRotation)).GetNormal();
      Vector3d widthVector = (dir*totalWidth);

      // Grip code passes no outputs and needs only the width, so layout is skipped.
      if (Ents == null && Lines == null && BBox == null)
      {
        return widthVector; //Save some CPU time if there are no lines, texts or bbox to generate
      }
      int startRow = 0;
      // Rows are laid out downward from `start`, each one sitting on its own separator line. With
      // Last, `start` is raised by (lineCount − 1) rows so the bottom row's line passes through
      // ContentsPosition. Example: 3 rows of height 3.5 put the lines at 7, 3.5 and 0 above it.
      // With First, the top row's line passes through ContentsPosition. With no rows, startRow is
      // 0.
      if (ContentAttachment == ContentAttachmentType.Last)
      {
        startRow = Math.Max(lineCount - 1, 0);
      }
      // When the text faces backwards (cosine below 0), both axes are negated so the text reads
      // upright. The start point then moves by the unflipped width vector so the block covers the
      // same area from the opposite end.
      bool isContentsRotated = (Math.Cos(ContentsRotation) < 0);
      Vector3d normalVert = new Vector3d(plane, Vector2d.YAxis.RotateBy(ContentsRotation)).GetNormal();
      if (isContentsRotated)
      {
        normalVert = normalVert.Negate();
        dir = dir.Negate();
      }
      Point3d start = ContentsPosition + lineHeight*startRow*normalVert;
      if (isContentsRotated)
        start += widthVector;
      if (BBox != null)
      {
        if (lineCount > 0)
        {
          // The corners run from the bottom row's line up to one row height above the top row's
          // line, across the full width. They are added in order so they form a closed
          // quadrilateral.
          Point3d end = start - normalVert*(lineHeight*(lineCount - 1));
          BBox.Add(end);
          BBox.Add(end + (dir*totalWidth));
          Point3d end2 = start + normalVert*lineHeight;
          BBox.Add(end2 + (dir*totalWidth));
          BBox.Add(end2);
        }
      }
      if (Lines != null)
      {
        // Draw separation lines
        var borderline = (dir*totalWidth);
        Lines.Add(new[] {start, start + borderline});
        for (int i = 1; i < lineCount; ++i)
        {
          Point3d newstart = start - i*lineHeight*normalVert;
          Lines.Add(new[] {newstart, newstart + borderline});
        }
        if (lineCount > 0)
        {
          // The vertical edge runs at the un-shifted ContentsPosition side, from the top row's
          // line down to the bottom row's line. With ShowFirstRowBoundary it extends one row
          // higher, to the top of the first row. Without that flag, a single row gets no edge
          // line.
          Point3d stage1 = ContentsPosition + normalVert*(lineHeight*startRow);
          Point3d stage2 = stage1 - normalVert*(lineHeight*(lineCount - 1));
          if (ShowFirstRowBoundary)
            Lines.Add(new[] {stage1 + normalVert*lineHeight, stage2});
          else if (lineCount > 1)
            Lines.Add(new[] {stage1, stage2});
        }
      }
      if (Ents != null && lineCount > 0)
      {
        //the text content is always left-aligned, then rotate and move it to the correct position.
        Matrix3d mat = Matrix3d.AlignCoordinateSystem(
          Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
          start, dir, normalVert, dir.CrossProduct(normalVert));
        TextAlignmentType align = TextAlignment;
        for (int i = 0; i < lineCount; ++i)
        {
          var dbText = Ents[i] as DBText;
          if (dbText == null)
          {
            continue;
          }

          // Each text sits one vertical offset above its row's line. Example: row 1 with offset
          // 0.5 and row height 3.5 gives dY = −3.0. Right alignment pushes the text by the
          // leftover width, and center alignment pushes it by half of that.
          double dY = voffset - i*lineHeight;
          double dX = hoffset;
          if (align != TextAlignmentType.LeftAlignment)
          {
            double textWidth = dbText.GeometricExtents.MaxPoint.X;
            if (align == TextAlignmentType.RightAlignment)
              dX += maxWidth - textWidth;
            else
              dX += 0.5*(maxWidth - textWidth);
          }
          dbText.Position = new Point3d(dX, dY, 0);
          dbText.TransformBy(mat);
          // Properties are copied from the base entity after the transform, so the text's
          // placement comes only from the matrix.
          dbText.SetPropertiesFrom(BaseEntity);
        }
        // Removes the empty-row placeholders, so callers receive only real texts.
        Ents.RemoveAll(e => e == null);
      }

      return widthVector;
    }

    /// <summary>
    /// No outline is requested, so an exploded leader has no background fill. The generated texts,
    /// plus a Line for each point pair, are handed to the caller's set.
    /// </summary>
    private void ExplodeTextBlock(DBObjectCollection entitySet)
    {
      List<Entity> Ents = new List<Entity>();
      List<Point3d[]> Lines = new List<Point3d[]>();
      GenerateTextBlock(Ents, Lines, null);
      foreach (Entity ent in Ents)
      {
        entitySet.Add(ent);
      }

      foreach (Point3d[] pair in Lines)
      {
        var line = new Line(pair[0], pair[1]);
        line.SetPropertiesFrom(BaseEntity);
        entitySet.Add(line);
      }
    }

    public override void Explode(DBObjectCollection entitySet)
    {
      // For a non-annotative entity this returns 1. When the active annotation scale is unusable,
      // nothing is exploded.
      double dAnnoScale = GetActiveAnnoScale(null);
      if (dAnnoScale <= 0)
        return;

      UpdateCurrentScale(dAnnoScale);

      ExplodeTextBlock(entitySet);
      //Arrow
      var arrow =
        new ArrowHelper
          {
            Owner = BaseEntity,
            ArrowType = ArrowHeadType,
            Plane = BaseEntity.GetPlane(),
            ArrowSize = ArrowHeadSize *_currentScale,
            HeadPoint = ConnectionPoint,
            TailPoint = ContentsPosition
          };
      arrow.Explode(entitySet);
    }

    /// <summary>
    /// The overall scale is divided by the annotation scale only when that scale is above
    /// Double.Epsilon. Example: overall scale 2 and annotation scale 0.5 give 4, while 0 leaves
    /// plain OverallScale.
    /// </summary>
    private double UpdateCurrentScale(double dAnnoScale)
    {
      _currentScale = OverallScale;
      if (dAnnoScale > Double.Epsilon)
        _currentScale /= dAnnoScale;
      return _currentScale;
    }

    private void CommonDraw(CommonDraw cd)
    {
      // The text block and the arrow are drawn under different selection markers, so the two parts
      // can be told apart.
      cd.SubEntityTraits.SetSelectionMarker(new IntPtr(0x3A99));

      if (BaseEntity.ContentType == ContentType.MTextContent)
      {
        List<Entity> Ents = new List<Entity>();
        List<Point3d[]> Lines = new List<Point3d[]>();
        Point3dCollection BBox = null;
        // The background outline is skipped while dragging and when drawing for proxy graphics.
        if (MaskBackground && !cd.IsDragging && cd.RegenType != RegenType.SaveWorldDrawForProxy)
          BBox = new Point3dCollection();
        GenerateTextBlock(Ents, Lines, BBox);

        //Fill background
        if (BBox != null && BBox.Count >= 3)
        {
          // Fill type and color are saved and restored around the polygon, so the solid background
          // color does not carry over to the lines and text drawn after it.
          FillType cur_ftype = cd.SubEntityTraits.FillType;
          EntityColor cur_color = cd.SubEntityTraits.TrueColor;
          cd.SubEntityTraits.FillType = FillType.FillAlways;
          cd.SubEntityTraits.TrueColor = BackgroundHelper.GetBgColor(cd);
          cd.RawGeometry.Polygon(BBox);
          cd.SubEntityTraits.FillType = cur_ftype;
          cd.SubEntityTraits.TrueColor = cur_color;
        }
        Vector3d plnormal = BaseEntity.GetPlane().Normal;
        foreach (Point3d[] pair in Lines)
        {
          cd.RawGeometry.Polyline(new Point3dCollection(pair), plnormal, new IntPtr(-1));
        }
        Ents.ForEach(DrawHelper.DrawDisposeAction(cd));
      }

      cd.SubEntityTraits.SetSelectionMarker(new IntPtr(1));
      var arrow =
        new ArrowHelper
          {
            Owner = BaseEntity,
            ArrowType = ArrowHeadType,
            Plane = BaseEntity.GetPlane(),
            ArrowSize = ArrowHeadSize*_currentScale,
            HeadPoint = ConnectionPoint,
            TailPoint = ContentsPosition
          };
      arrow.CommonDraw(cd);
    }

    public override bool WorldDraw(WorldDraw wd)
    {
      // Returning false for annotative entities leaves drawing to ViewportDraw, where the
      // viewport's annotation scale is known.
      if (BaseEntity.Annotative == AnnotativeStates.True)
        return false;

      UpdateCurrentScale(1.0);
      CommonDraw(wd);

      return true;
    }

    private List<double> GetEntityAnnoScales()
    {
      // Returns null for non-annotative entities. If the lookup throws, it returns whatever was
      // collected before the failure, which can be null.
      if (BaseEntity.Annotative != AnnotativeStates.True)
        return null;

      List<double> lstAnno = null;
      try
      {
        List<ObjectContext> collcont = ObjectContexts.GetContexts(BaseEntity, "ACDB_ANNOTATIONSCALES");
        lstAnno = new List<double>(collcont.Count);

        foreach (ObjectContext pObjCntx in collcont)
        {
          AnnotationScale pCurScale = (pObjCntx) as AnnotationScale;
          if (pCurScale != null)
          {
            lstAnno.Add(pCurScale.Scale);
          }
        }
      }
      catch (System.Exception e)
      {
        Trace.WriteLine(e.ToString());
      }
      return lstAnno;
    }


    private double GetActiveAnnoScale(Database dbOverride)
    {
      // Returns 1 for non-annotative entities or when no database is found. The entity's own
      // database takes precedence over the one passed in. If the entity holds the current scale,
      // that scale is returned. If it does not, the result is 0 (hidden) unless ANNOALLVISIBLE is
      // on. In that case the entity's first held scale is used, or 1 when it holds none. On an
      // exception, the value reached so far is returned.
      double dAnnoScale = 1;

      if (BaseEntity.Annotative != AnnotativeStates.True)
        return dAnnoScale;

      try
      {
        Database db = BaseEntity.Database ?? dbOverride;
        if (db == null)
          return dAnnoScale;

        ObjectContextCollection collcont = db.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
        AnnotationScale pCurScale = collcont.CurrentContext as AnnotationScale;

        if (pCurScale != null)
        {
          dAnnoScale = pCurScale.Scale;

          // In cases where the CurrentContext does not match any of the contexts the entity holds,
          // we rely on their size or multi / single value.
          if (!BaseEntity.HasContext(pCurScale))
          {
            dAnnoScale = 0.0;

            // ANNOALLVISIBLE enabled?
            if (Convert.ToBoolean(Application.GetSystemVariable("ANNOALLVISIBLE")))
            {
              List<ObjectContext> objCntxs = ObjectContexts.GetContexts(BaseEntity, "ACDB_ANNOTATIONSCALES");
              if (objCntxs.Count > 0)
              {
                AnnotationScale pFirstEntScale = objCntxs[0] as AnnotationScale;
                if (pFirstEntScale != null)
                {
                  dAnnoScale = pFirstEntScale.Scale;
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
      catch (System.Exception e)
      {
        Trace.WriteLine(e.ToString());
      }
      return dAnnoScale;
    }

    public override void ViewportDraw(Autodesk.AutoCAD.GraphicsInterface.ViewportDraw vd)
    {
      double dAnnoScale = GetActiveAnnoScale(vd.Context.Database);

      // A zero scale means the entity does not support the current annotation scale, so nothing is
      // drawn in this viewport.
      if (dAnnoScale > 0)
      {
        UpdateCurrentScale(dAnnoScale);
        CommonDraw(vd);
      }
    }

    public override void SaveXProp()
    {
      // The rows are combined into the MText contents and assigned back, so the base entity
      // carries the text before the base class saves the remaining properties.
      string[] _texts = new string[TextLines.Count];
      TextLines.CopyTo(_texts, 0);
      //retrieve the base entity's contents
      using (MText mtext = BaseEntity.MText)
      {
        mtext.Contents = TextHelper.ComposeTextContents(_texts);
        //set the base entity's contents
        BaseEntity.MText = mtext;
      }
      base.SaveXProp();
    }

    public override void LoadXProp()
    {
      // This reverses SaveXProp: the plain text of the MText is split back into rows, replacing
      // the current list.
      _textLines.Clear();
      using (MText mtext = BaseEntity.MText)
      {
        string[] _texts = TextHelper.ParseAllTextLines(mtext.Text);
        foreach (string t in _texts)
        {
          ((IList) _textLines).Add(t);
        }
      }
      base.LoadXProp();
    }

    public override Guid GetClassID()
    {
      return (new Guid("BB0864C7-1D62-4b9f-8AC3-31C4F49DBFE8"));
    }

    public override void TransformBy(Matrix3d transform)
    {
      // A negative determinant means the transform mirrors the entity.
      double determ = transform.GetDeterminant();
      if (determ >= 0)
      {
        base.TransformBy(transform);
      }
      else
      {
        var pNormalDirTransBefore = new Vector3d(BaseEntity.GetPlane(), Vector2d.YAxis);
        base.TransformBy(transform);

        // The plane's Y axis is tracked through the mirror. If it ends up pointing to negative Y
        // in the new plane, swapping First and Last keeps the text block on the same visual side,
        // and the change is persisted at once.
        Vector3d pNormalDirTransAfter = transform*pNormalDirTransBefore;
        // middle of text is rendered on different sides depending on whether 
        // the each is drawn from left-to-right or right-to-left.
        if (pNormalDirTransAfter.Convert2d(BaseEntity.GetPlane()).Y < -Double.Epsilon)
        {
          ContentAttachment = ContentAttachment != ContentAttachmentType.Last
                                ? ContentAttachmentType.Last
                                : ContentAttachmentType.First;
          SaveXProp();
        }
      }
    }
  }
}
