using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Telrarex.Properties;
using Telrarex.Styles;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Telrarex.Entities
{
  /// <summary>
  /// Represents the back-end of the "Dead Joint" custom object
  /// </summary>
  /// <remarks>All calculations are performed within the scale of the drawing.
  /// No matter whether the object is annotative or not, and what is the current anno-scale.</remarks>
  public class DeadJoint
    : TextualLeader, IDeadJoint
  {
    // РЕГИСТР

    private const char chLeg = '\uE951';
    private const char chSlash = '\uE952';
    private const char chZigzag = '\uE953';

    private const char chSmoothTransition = '\uE941';
    private const char chSmoothTransitionBack = '\uE944';

    private const char chNoClosedContour = '\uE942';
    private const char chCutEnforcement = '\uE940';
    private const char chCutEnforcementBack = '\uE943';

    private const char chNumber = '№';

    /// <summary>
    /// Background rectangle behind a group of generated text. BB is kept in the local frame the
    /// texts were laid out in; Transform maps it to WCS only when drawn.
    /// </summary>
    class Mask
    {
      public Extents3d BB;
      public Matrix3d Transform;
      private bool m_empty;
      public Mask(Matrix3d tr)
      {
        BB = new Extents3d();
        m_empty = true;
        Transform = tr;
      }
      public void Add(Extents3d? bb)
      {
        if (bb.HasValue)
        {
          // The default Extents3d is not a real box, so the first added extents or point replaces
          // it instead of being merged.
          if (m_empty)
          {
            BB = bb.Value;
            m_empty = false;
          }
          else
          {
            BB.AddExtents(bb.Value);
          }
        }
      }
      public void Add(Point3d pt)
      {
        if (m_empty)
        {
          BB = new Extents3d(pt, pt);
          m_empty = false;
        }
        else
        {
          BB.AddPoint(pt);
        }
      }
      public void Draw(CommonDraw cd)
      {
        Point3d p0 = BB.MinPoint;
        Point3d p1 = BB.MaxPoint;
        // Nothing was added, or the box has no width, so no fill is drawn.
        if (p0.X >= p1.X) return;
        // Background fills are left out of proxy graphics.
        if (cd.RegenType == RegenType.SaveWorldDrawForProxy) return;
        // Corners are ordered p0, p2, p1, p3 so the polygon runs around the rectangle instead of
        // crossing itself.
        Point3d p2 = p0.Add(new Vector3d(p1.X - p0.X, 0, 0));
        Point3d p3 = p0.Add(new Vector3d(0, p1.Y - p0.Y, 0));
        Point3dCollection pts = new Point3dCollection();
        pts.Add(p0.TransformBy(Transform));
        pts.Add(p2.TransformBy(Transform));
        pts.Add(p1.TransformBy(Transform));
        pts.Add(p3.TransformBy(Transform));
        // Traits carry over to whatever is drawn next, so fill type and color are saved here and
        // restored after the polygon.
        FillType ft = cd.SubEntityTraits.FillType;
        EntityColor color = cd.SubEntityTraits.TrueColor;
        // clear
        cd.SubEntityTraits.FillType = FillType.FillAlways;
        cd.SubEntityTraits.TrueColor = BackgroundHelper.GetBgColor(cd);
        cd.RawGeometry.Polygon(pts);
        //restore
        cd.SubEntityTraits.FillType = ft;
        cd.SubEntityTraits.TrueColor = color;
      }//Draw
    }//Mask


    // ВЕРСИЯ

    int m_version = 0;
    [XProperty(DxfCode.ExtendedDataInteger32, 0)]
    private int Version
    {
      get { return m_version; }
      set { m_version = value; }
    }

    // ФЛАГИ

    bool m_initialized = false;

    [XProperty(DxfCode.ExtendedDataInteger32, 0)] // Default = 0
    private int NonTextFields
    {
      get 
      {
        int result = m_weldFields.JoinNonTextFields();
        return result;
      }
      
      set 
      {
        // Writes are ignored while SetToDefaultContext is true.
        if (SetToDefaultContext) return;
        m_weldFields.InitNonTextFields(value);
      }
    }

    /// <summary>
    /// Combines user fields for the text above the "hook"
    /// </summary>
    string TopText
    {
      // Fields are joined with '-' and empty ones are skipped. Example: Standard "S", Designation
      // "D", Leg "4" and an empty Type give "S-D-" followed by the leg glyph and "4".
      get
      {
        StringBuilder result = new StringBuilder();
        result.Append(Standard);
        string designation = Designation;
        if (!string.IsNullOrEmpty(designation))
        {
          result.Append('-');
          result.Append(designation);
        }
        string type = Type;
        if (!string.IsNullOrEmpty(type))
        {
          result.Append('-');
          result.Append(type);
        }
        string leg = Leg;
        if (!string.IsNullOrEmpty(leg))
        {
          result.Append('-');
          result.Append(chLeg);
          result.Append(leg);
          // Size1 and Size2 are written only when Leg is non-empty.
          string size1 = Size1;
          if (!string.IsNullOrEmpty(size1))
          {
            result.Append('-');
            result.Append(size1);
          }
          WeldSizeSymbol size_symbol = SizeSymbol;
          // Size2 also needs a size symbol other than None, and it is preceded by the zigzag or
          // slash glyph instead of '-'.
          if (size_symbol != WeldSizeSymbol.None)
          {
            string size2 = Size2;
            if (!string.IsNullOrEmpty(size2))
            {
              if (size_symbol == WeldSizeSymbol.Zigzag)
              {
                result.Append(chZigzag);
              }
              else
              {
                result.Append(chSlash);
              }
              result.Append(size2);
            }
          }
        }
        // The secondary symbol glyph is appended with no separator.
        switch (SecondarySymbol)
        {
          case WeldSecondarySymbol.CutEnforcement:
            result.Append(chCutEnforcement);
            break;
          case WeldSecondarySymbol.NoClosedContour:
            result.Append(chNoClosedContour);
            break;
          case WeldSecondarySymbol.SmoothTransition:
            result.Append(chSmoothTransition);
            break;
        }
        return result.ToString();
      }
    }

    /// <summary>
    /// Text written in the additional line above the "hook"
    /// </summary>
    string AboveTopText
    {
      get
      {
        return TechnicalRequirements;
      }
    }

    /// <summary>
    /// Text written under the "hook"
    /// </summary>
    string BottomText
    {
      get
      {
        // Returns null when no lower symbol is set, and the caller then adds no bottom text. The
        // "Back" glyph variants are used where one exists.
        switch (SecondarySymbol2)
        {
          case WeldSecondarySymbol.CutEnforcement:
            return new string(chCutEnforcementBack, 1);
          case WeldSecondarySymbol.NoClosedContour:
            return new string(chNoClosedContour, 1);
          case WeldSecondarySymbol.SmoothTransition:
            return new string(chSmoothTransitionBack, 1);
          default:
            return null;
        }
      }
    }

    /// <summary>
    /// Text written on the outer side of the vertical line
    /// </summary>
    string ExternalSideText
    {
      get
      {
        StringBuilder result = new StringBuilder();
        // Example: TotalNumber "3" and Index "12" give "3№12"; without an index only the total
        // number is shown.
        result.Append(TotalNumber);
        string index = Index;
        if (!string.IsNullOrEmpty(index))
        {
          result.Append(chNumber);
          result.Append(index);
        }
        return result.ToString();
      }
    }

    /// <summary>
    /// Text written on the inner side of the vertical line
    /// </summary>
    string InternalSideText
    {
      get
      {
        return ControlCategory;
      }
    }

    /// <summary>
    /// Gets the "direction" of the vertical linear (true for "right", false for "left")
    /// </summary>
    bool IsRight
    {
      get
      {
        MLeader le = BaseEntity;
        int i = le.VerticesCount(0);
        // With fewer than three vertices there is no hook, and it is treated as pointing right.
        if (i < 3) return true;
        Matrix3d directTransform = GetTransformMatrix();
        Matrix3d inverseTransform = directTransform.Inverse();
        Point3d p1 = le.GetVertex(0, 1).TransformBy(inverseTransform);
        Point3d p2 = le.GetVertex(0, 2).TransformBy(inverseTransform);
        // Compared in plane-local X, so the result does not depend on how the plane sits in WCS;
        // equal X counts as right.
        if (p1.X <= p2.X) return true;
        return false;
      }
    }

    /// <summary>
    /// Gets the start point of the object
    /// </summary>
    Point3d StartPoint
    {
      get
      {
        MLeader le = BaseEntity;
        int i = le.VerticesCount(0);
        // With no vertices the origin is returned.
        if (i == 0) return new Point3d();
        Point3d p = le.GetVertex(0, 0);
        return p;
      }
    }

    /// <summary>
    /// Gets the corner point of the object
    /// </summary>
    Point3d CornerPoint
    {
      get
      {
        MLeader le = BaseEntity;
        int i = le.VerticesCount(0);
        // With one vertex the corner collapses onto the start point.
        if (i < 2)
        {
          if (i == 0) return new Point3d();
          return le.GetVertex(0, 0);
        }
        Point3d p = le.GetVertex(0, 1);
        return p;
      }
    }
    
    /// <summary>
    /// Gets the end point of the object
    /// </summary>
    Point3d EndPoint
    {
      get
      {
        MLeader le = BaseEntity;
        int i = le.VerticesCount(0);
        // With two vertices the end falls back to the corner.
        if (i < 3)
        {
          if (i == 0) return new Point3d();
          return le.GetVertex(0, i - 1);
        }
        Point3d p = le.GetVertex(0, 2);
        return p;
      }
    }

    // USER FIELDS...

    WeldingSymbolFields m_weldFields = new WeldingSymbolFields();
    ArrowHeadType m_arrowType = ArrowHeadType.Arrow;

    /// <summary>
    /// Gets or sets the current arrow head type of this instance
    /// </summary>
    [XProperty(DxfCode.ExtendedDataInteger32, ArrowHeadType.Arrow)]
    public ArrowHeadType ArrowHeadType
    {
      get { return m_arrowType; }
      set
      {
        ArrowHelper.SetArrowHeadTypeImpl(BaseEntity, ref m_arrowType, value);
      }
    }
  
    /// <summary>
    /// Gets or sets arrow head scaling factor of this instance
    /// </summary>
    public double ArrowHeadSize
    {
      get
      {
        // The leader stores the size divided by a per-type factor, so get and set round-trip. With
        // a factor of 2, setting 5 stores 2.5 and reading returns 5. Changing the arrow type
        // afterwards changes the value read back.
        return (BaseEntity.ArrowSize * ArrowHelper.GetScaleFactor(this.ArrowHeadType));
      }
      set
      {
        // Zero and negative sizes are rejected as a bad DXF value.
        if (value <= 0)
        {
          throw new Autodesk.AutoCAD.Runtime.Exception(
            ErrorStatus.BadDxfValue);
        }
        BaseEntity.ArrowSize = value / ArrowHelper.GetScaleFactor(this.ArrowHeadType);
      }
    }

    // ГОСТ 2.312

    /// <summary>
    /// Gets or set the total number of the weld
    /// </summary>
    public string TotalNumber
    {
      get
      {
        return m_weldFields.TotalNumber;
      }
      set
      {
        m_weldFields.TotalNumber = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or sets the index of the weld
    /// </summary>
    public string Index
    {
      get
      {
        return m_weldFields.Index;
      }
      set
      {
        m_weldFields.Index = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or set the control category
    /// </summary>
    public string ControlCategory
    {
      get
      {
        return m_weldFields.ControlCategory;
      }
      set
      {
        m_weldFields.ControlCategory = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or sets whether welding is all-round
    /// </summary>
    public bool AllAround
    {
      get
      {
        return m_weldFields.AllAround;
      }
      set
      {
        m_weldFields.AllAround = value;
        UpdateNonText();
      }
    }

    /// <summary>
    /// Gets or sets whether welding is a field weld
    /// </summary>
    public bool FieldWeld
    {
      get
      {
        return m_weldFields.FieldWeld;
      }
      set
      {
        m_weldFields.FieldWeld = value;
        UpdateNonText();
      }
    }

    /// <summary>
    /// Gets or sets the applicable standard
    /// </summary>
    public string Standard
    {
      get
      {
        return m_weldFields.Standard;
      }
      set
      {
        m_weldFields.Standard = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or sets the designation of the weld
    /// </summary>
    public string Designation
    {
      get { return m_weldFields.Designation; }
      set
      {
        m_weldFields.Designation = value;
        UpdateText();
      }
    }

    //ГОСТ 5264:
    //
    // Вариант = [конфигурация поперечного сечения] - [Подготовка кромки с разделкой - одна сторона трапеции]
    //                                                                                                        - [угол] - [одна кромка] - [Положение дополнительных элементов разделки кромок]
    //         
    // конфигурация поперечного сечения   Тип = А - I - образное; ...
    //
    // Подготовка кромки с разделкой      Тип = 1 - односторонняя; ...
    //
    // Положение дополнительных элементов разделки кромок  Тип = 0 - прямое; ...
    // 
    // Ширина проплавления b - число
    //
    // Угол снятия α
    // 
    // Радиус вогнутости S - число

    /// <summary>
    /// Gets or sets the type of the weld
    /// </summary>
    public string Type
    {
      get { return m_weldFields.Type; }
      set
      {
        m_weldFields.Type = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or sets the leg of the weld as the whole number of millimeters (only digits)
    /// </summary>
    public string Leg
    {
      get
      {
        return m_weldFields.Leg;
      }
      set
      {
        m_weldFields.Leg = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or sets the optional first size of the weld as the whole number of millimeters (only digits)
    /// </summary>
    public string Size1
    {
      get
      {
        return m_weldFields.Size1;
      }
      set
      {
        m_weldFields.Size1 = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or sets the weld size symbol (zigzag or slash)
    /// </summary>
    public WeldSizeSymbol SizeSymbol
    {
      get
      {
        return m_weldFields.SizeSymbol;
      }
      set
      {
        m_weldFields.SizeSymbol = value;
        UpdateNonText();
      }
    }

    /// <summary>
    /// Gets or sets the optional second size of the weld as the whole number of millimeters
    /// </summary>
    public string Size2
    {
      get
      {
        return m_weldFields.Size2;
      }
      set
      {
        m_weldFields.Size2 = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or sets the text of additional technical notes
    /// </summary>
    public string TechnicalRequirements
    {
      get
      {
        return m_weldFields.TechnicalRequirements;
      }
      set
      {
        m_weldFields.TechnicalRequirements = value;
        UpdateText();
      }
    }

    /// <summary>
    /// Gets or sets the secondary weld symbol (in the upper part of the object)
    /// </summary>
    public WeldSecondarySymbol SecondarySymbol
    {
      get
      {
        return m_weldFields.SecondarySymbol;
      }
      set
      {
        m_weldFields.SecondarySymbol = value;
        UpdateNonText();
      }
    }

    /// <summary>
    /// Gets or sets the secondary symbol below the main vertical line
    /// </summary>
    public WeldSecondarySymbol SecondarySymbol2
    {
      get
      {
        return m_weldFields.SecondarySymbol2;
      }
      set
      {
        m_weldFields.SecondarySymbol2 = value;
        UpdateNonText();
      }
    }

    /// <summary>
    /// Gets dead joint's entity name
    /// </summary>
    public override string EntityName
    {
      get { return Resources.DeadJoint; }
    }

    /// <summary>
    /// Represents an instantiated Dead Joint
    /// </summary>
    /// <param name="acadEnt">An AutoCAD entity which contains all the data of the Dead Joint</param>
    public DeadJoint(Entity acadEnt)
      : base(acadEnt)
    {
      CheckInitialized();
    }

    public DeadJoint(Entity acadEnt, Overrule overrule)
      : base(acadEnt, overrule)
    {
      CheckInitialized();
    }

    public override Guid GetClassID()
    {
      return new Guid("85115B8D-5161-41ac-AD17-DE744905965E");
    }

    /// <summary>
    /// Check initialization
    /// </summary>
    void CheckInitialized()
    {
      // The flag is set before the remaining steps, so a failure below is swallowed and never
      // retried.
      if (m_initialized) return;
      try
      {
        OnProperty();
        m_initialized = true;
        string text = GetText();
        // Empty MText marks a freshly created object. Its fields come from the default style and
        // are written to both the MText and the XData.
        if (string.IsNullOrEmpty(text))
        {
          // Init from default style
          InitDefaultStyle();
          LoadDefaultsFromStyle();
          text = m_weldFields.JoinTextFields();
          SetText(text);
          SaveXProp();
          return;
        }
        // Text fields are parsed from the MText and the flags from the NonTextFields integer.
        m_weldFields.InitTextFields(text);
        m_weldFields.InitNonTextFields(NonTextFields);
      }
      catch (System.Exception)
      {
        return;
      }
    }

    /// <summary>
    /// String fields are written back to the leader's MText on every set.
    /// </summary>
    void UpdateText()
    {
      string text = m_weldFields.JoinTextFields();
      SetText(text);
    }

    /// <summary>
    /// Flag-like fields go into the packed integer stored by NonTextFields rather than into the
    /// MText.
    /// </summary>
    void UpdateNonText()
    {
      int value = m_weldFields.JoinNonTextFields();
      NonTextFields = value;
    }

    /// <summary>
    /// Gets hidden text of the whole leader
    /// </summary>
    /// <returns>String with all the fields of the object</returns>
    string GetText()
    {
      string text = null;
      using (MText mtext = BaseEntity.MText)
      {
        text = mtext.Contents;
      }
      return text;
    }

    /// <summary>
    /// Sets hidden text of the whole leader
    /// </summary>
    /// <param name="text">The string of all fields to be set</param>
    void SetText(string text)
    {
      using (MText mtext = BaseEntity.MText)
      {
        mtext.Contents = text;
        BaseEntity.MText = mtext;
      }
    }

    /// <summary>
    /// Updates IsRight in the style: calculates whether the hook is turned to the "right" or "left".
    /// Can be time-consuming.
    /// </summary>
    /// <param name="inverseTr">The transform matrix from WCS to OCS</param>
    /// <returns>True if the hook is turned to the "right". False otherwise.</returns>
    bool GetIsRight(Matrix3d inverseTr)
    {
      MLeader le = BaseEntity;
      int i = le.VerticesCount(0);
      // Same rule as IsRight, but the caller supplies the inverse matrix so it is not recomputed.
      if (i < 3) return true;
      Point3d p0 = le.GetVertex(0, 1);
      Point3d p1 = p0.TransformBy(inverseTr);
      Point3d p2 = le.GetVertex(0, 2).TransformBy(inverseTr);
      if (p1.X <= p2.X) return true;
      return false;
    }

    /// <summary>
    /// Gets annotative scale factor that is needed to scale an object with
    /// </summary>
    /// <remarks>It considers all the settings of the object (hence calls can be time-consuming).
    /// Override this method for better performance.</remarks>
    /// <param name="dbOverride">Database to get the context from</param>
    /// <returns>Scale factor</returns>
    double GetActiveAnnoScale(Database dbOverride)
    {
      double result = 1;
      // Non-annotative objects always use a factor of 1.
      if (BaseEntity.Annotative != AnnotativeStates.True)
        return result;
      try
      {
        Database db = BaseEntity.Database;
        db = db ?? dbOverride;
        if (db == null)
          return result;
        ObjectContextCollection contextCol =
          db.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
        AnnotationScale cScale = contextCol.CurrentContext as AnnotationScale;
        if (cScale != null)
        {
          result = cScale.Scale;
          if (!BaseEntity.HasContext(cScale))
          {
            // Zero means the object has no context for the current scale. Explode treats it as a
            // signal to produce nothing, so the object is not shown at this scale unless
            // ANNOALLVISIBLE is on.
            result = 0;
            if (Convert.ToBoolean(
              Application.GetSystemVariable("ANNOALLVISIBLE")))
            {
              // ANNOTATIVEDWG = 1, ANNOALLVISIBLE = 1, and current annotation scale
              // is not supported by object then result will be 0
              // Try 1st context... multiscale
              List<ObjectContext> colCxt =
                Autodesk.AutoCAD.Internal.ObjectContexts.GetContexts(
                  BaseEntity, "ACDB_ANNOTATIONSCALES");
              if (colCxt.Count > 0)
              {
                AnnotationScale cxt = colCxt[0] as AnnotationScale;
                if (cxt != null)
                {
                  // With ANNOALLVISIBLE on, the object is drawn at its first attached scale, or at
                  // 1 when it has none.
                  result = cxt.Scale;
                }
              }
              else
                result = 1;
            }
          }
        }
      }
      catch (System.Exception ex)
      {
        // On failure the value computed so far is returned, which may still be 1 or 0.
        Trace.WriteLine(ex.ToString());
      }
      return result;
    }


    /// <summary>
    /// Gets the AutoCAD anno-scaling size coefficient for the current drawing. Also updates scale fields
    /// </summary>
    double UpdateCurrentScale(double dAnnoScale)
    {
      _currentScale = OverallScale;
      // Divides only by a positive scale, so a zero from GetActiveAnnoScale cannot produce
      // infinity. Example: OverallScale 1 with a 1:50 annotation scale (Scale 0.02) gives a
      // current scale of 50.
      if (dAnnoScale > double.Epsilon)
        _currentScale /= dAnnoScale;
      return _currentScale;
    }

    private double _currentScale = 1.0;

    public override void Explode(DBObjectCollection entitySet)
    {
      try
      {
        double annoScale = GetActiveAnnoScale(null);
        if (annoScale <= 0)
          return; // cancel
        UpdateCurrentScale(annoScale);
        // Only entries added after this index belong to this call; entries already in the
        // collection are never removed or re-layered.
        int cnt0 = entitySet.Count;
        using (MLeader copy = (MLeader)BaseEntity.Clone())
        {
          ResultBuffer rb = copy.GetXDataForApplication(TelrarexApp.AppName);
          if (rb != null)
          {
            // A buffer holding only the registered application name removes this application's
            // XData from the clone before it is exploded; the original entity keeps its XData.
            copy.XData = new ResultBuffer
              (
                new TypedValue(Convert.ToInt32(DxfCode.ExtendedDataRegAppName), 
                TelrarexApp.RegAppName(copy.Database))
              );
          }
          copy.Explode(entitySet);
        }

        // Remove all MLeader's MText and Solids
        {
          int cnt = entitySet.Count;
          // Walks backwards so RemoveAt does not shift entries not yet visited, and stops at cnt0
          // so caller-supplied entries are untouched.
          for (int i = cnt - 1; i >= cnt0; i--)
          {
            DBObject da = entitySet[i];
            // The leader's MText holds the joined field string rather than display text; the
            // visible text is generated separately below.
            if (da is MText)
            {
              entitySet.RemoveAt(i);
              da.Dispose();
            }
            if (da is Solid)
            {
              entitySet.RemoveAt(i);
              da.Dispose();
            }
          }
        }

        // Explode Leader Arrows
        {
          // The arrow size uses _currentScale, so UpdateCurrentScale must run before this block.
          ArrowHelper arrowHelper = new ArrowHelper()
          {
            Owner = BaseEntity,
            ArrowType = this.ArrowHeadType,
            Plane = BaseEntity.GetPlane(),
            ArrowSize = (this.ArrowHeadSize * _currentScale),
            HeadPoint = StartPoint,
            TailPoint = CornerPoint
          };
          arrowHelper.Explode(entitySet);
        }

        // Explode all additional stuff
        {
          Transform tran = GetTransform();
          ExplodeTextAndSymbols(entitySet, tran);
        }

        // Copy layer
        {
          // The layer is copied after all generators have added their entities, so text, symbols
          // and arrows all take the leader's layer. A failure here leaves the rest of the result
          // in place.
          ObjectId id = BaseEntity.LayerId;
          int cnt = entitySet.Count;
          try
          {
            for (int i = cnt0; i < cnt; i++)
            {
              Entity ent = entitySet[i] as Entity;
              if (ent == null) continue;
              ent.LayerId = id;
            }
          }
          catch
          {
          }
        }
      }
      catch (System.Exception)
      {
      }
    }//Explode()

    public override bool WorldDraw(WorldDraw wd)
    {
      try
      {
        using (DBObjectCollection entities = new DBObjectCollection())
        {
          // Explode also rebuilds m_masks and _currentScale, so it must run before the masks and
          // the arrow are drawn.
          Explode(entities);
          // Masks are drawn before the entities so the text lands on top of the background fill;
          // they are skipped while dragging.
          if (MaskBackground && !wd.IsDragging)
          {
            foreach (var mask in m_masks)
            {
              if (mask != null)
              {
                mask.Draw(wd);
              }
            }
          }
          foreach (Drawable dr in entities)
          {
            dr.WorldDraw(wd);
            // Each exploded entity exists only for this draw and is disposed right after it.
            dr.Dispose();
          }
        }
        ArrowHelper arrowHelper = new ArrowHelper()
        {
          Owner = BaseEntity,
          ArrowType = this.ArrowHeadType,
          Plane = BaseEntity.GetPlane(),
          ArrowSize = (this.ArrowHeadSize * _currentScale),
          HeadPoint = StartPoint,
          TailPoint = CornerPoint
        };
        arrowHelper.CommonDraw(wd);
        return true;
      }
      catch (System.Exception)
      {
        return false;
      }
    }

    public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
      try
      {
        MLeader le = BaseEntity;
        // At most three grips, one per leader vertex. Id is the vertex index, which
        // MoveGripPointsAt relies on.
        int count = Math.Min(le.VerticesCount(0), 3);
        for (int i = 0; i < count; i++)
        {
          var grip = new TelrarexGripData()
          {
            GripPoint = le.GetVertex(0, i),
            Id = i
          };
          grips.Add(grip);
        }
      }
      catch (System.Exception)
      {
      }
    }//GetGripPoints

    public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
      try
      {
        if (!BaseEntity.IsWriteEnabled) return;
        // A zero offset changes nothing.
        if (offset.IsZeroLength())
          return;
        MLeader le = BaseEntity;
        int count = Math.Min(le.VerticesCount(0), 3);
        foreach (GripData grip in grips)
        {
          if (grip is TelrarexGripData)
          {
            var sgrip = (TelrarexGripData)grip;
            // Ids beyond the existing vertices are ignored.
            if (sgrip.Id >= count) continue; // non-controllable grips
            switch (sgrip.Id)
            {
              case 0:
                // A whole move
                for (int i = 0; i < count; i++)
                {
                  Point3d pt = le.GetVertex(0, i);
                  le.SetVertex(0, i, pt + offset);
                }
                break;
              case 1:
                // A corner point
                {
                  // Moving the corner also moves the hook end, so the hook keeps its length and
                  // direction.
                  Point3d pt = le.GetVertex(0, 1);
                  le.SetVertex(0, 1, pt + offset);
                  if (count <= 2) break;
                  pt = le.GetVertex(0, 2);
                  le.SetVertex(0, 2, pt + offset);
                }
                break;
              case 2:
                // A hook
                {
                  // We don't allow up-down hook changes
                  Transform tr = GetTransform();
                  // Only the plane-local X part of the offset is applied, so the hook stays
                  // horizontal in the leader's plane. Example: a local offset of (3, 4) moves the
                  // hook end by 3 along X only.
                  Point3d ptHook = le.GetVertex(0, 2).TransformBy(tr.Inverse);
                  Vector3d voff = offset.TransformBy(tr.Inverse);
                  Vector3d voffHook = new Vector3d(voff.X, 0, 0);
                  ptHook += voffHook;
                  ptHook = ptHook.TransformBy(tr.Direct);
                  le.SetVertex(0, 2, ptHook);
                }
                break;
              default:
                break;
            }
          }
        }
      }
      catch (System.Exception)
      {
      }
    }

    /// <summary>
    /// Slot 0 holds the top/bottom text mask and slot 1 the side text mask.
    /// </summary>
    private Mask[] m_masks = new Mask[2];

    private Matrix3d GetTransformMatrix()
    {
      Plane plane = BaseEntity.GetPlane();
      CoordinateSystem3d coords = plane.GetCoordinateSystem();
      Matrix3d tr_1 = Matrix3d.AlignCoordinateSystem(
        Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
        plane.PointOnPlane, coords.Xaxis, coords.Yaxis, plane.Normal);
      Matrix3d tr_2 = Matrix3d.Scaling(OverallScale, Point3d.Origin);
      // Scaling is applied after the plane alignment, so local lengths are multiplied by
      // OverallScale on the way to WCS. With OverallScale 10 the all-around circle of radius 2
      // comes out with radius 20, and the inverse divides WCS distances by 10.
      tr_1 = tr_2 * tr_1;
      return tr_1;
    }

    // Internal realization

    internal Transform GetTransform()
    {
      Transform result = new Transform();
      result.Direct = GetTransformMatrix();
      result.Inverse = result.Direct.Inverse();
      return result;
    }

    void ExplodeTextAndSymbols(DBObjectCollection entitySet, Transform tran)
    {
      MLeader le = BaseEntity;
      int i = le.VerticesCount(0);
      // Text and symbols need a first leg of non-zero length; otherwise only the native geometry
      // and the arrow are produced.
      if (i < 2) return;
      if ((le.GetVertex(0, 1) - le.GetVertex(0, 0)).IsZeroLength())
        return;
      // Top and bottom text
      GenerateTopBottomEntities(entitySet, tran);
      // External and internal text
      GenerateSideEntities(entitySet, tran);
      // All around and field weld
      GenerateCornerEntities(entitySet, tran);
    }

    /// <summary>
    /// Generates all entities that lay "parallel" to the base line.This is text above and below the "hook"
    /// </summary>
    /// <param name="entities">Entities collection to add the new stuff to</param>
    /// <param name="tran">Transforms from the plane to WCS</param>
    void GenerateTopBottomEntities(DBObjectCollection entities, Transform tran)
    {
      int cnt = BaseEntity.VerticesCount(0); 
      if (cnt < 2) return;
      Matrix3d tranDirect = tran.Direct;
      Matrix3d tranInverse = tran.Inverse;
      DeadJointStyle st = (DeadJointStyle)Style;
      double txtHeight = TextHeight;
      double vertOffs = st.VerticalTextOffset;
      Point3d ptEndLocal = EndPoint.TransformBy(tranInverse);
      double y = ptEndLocal.Y + vertOffs;
      double horOffsSummary = 0;
      
      DBText mainText = new DBText()
      {
        TextStyleId = TextStyle,
        Height = TextHeight,
        TextString = TopText,
        Color = BaseEntity.Color
      };
      // SetDatabaseDefaults replaces color and text style with database defaults, so both are
      // assigned again after it.
      mainText.SetDatabaseDefaults();
      mainText.TextStyleId = TextStyle;
      mainText.Color = BaseEntity.Color;
      entities.Add(mainText);
      double mainText_width = GetTextLength(mainText);
      horOffsSummary += mainText_width;
      DBText additionalText = null;
      string addTxt = AboveTopText;
      if (!string.IsNullOrEmpty(addTxt))
      {
        var text = new DBText()
        {
          TextStyleId = TextStyle,
          Height = TextHeightSmall,
          TextString = AboveTopText,
          Color = BaseEntity.Color
        };
        additionalText = text;
        additionalText.SetDatabaseDefaults();
        additionalText.TextStyleId = TextStyle;
        additionalText.Color = BaseEntity.Color;
        entities.Add(additionalText);
        double additional_text_width = GetTextLength(additionalText);
        horOffsSummary += additional_text_width;
      }
      DBText bottomText = null;
      string bottomTxt = BottomText;
      double botTxtWidth = 0;
      if (!string.IsNullOrEmpty(bottomTxt))
      {
        var text = new DBText()
        {
          TextStyleId = TextStyle,
          Height = TextHeight,
          TextString = bottomTxt,
          Color = BaseEntity.Color
        };
        bottomText = text;
        bottomText.SetDatabaseDefaults();
        bottomText.TextStyleId = TextStyle;
        bottomText.Color = BaseEntity.Color;
        entities.Add(bottomText);
        botTxtWidth = GetTextLength(bottomText);
      }
      Mask mask = new Mask(tranDirect);
      bool isRight = GetIsRight(tranInverse);
      // For a right hook the whole text run ends at the hook end: x = end.X − (main width +
      // additional width) − HorizontalTextOffset. Example: end X 100, widths 30 and 10 and offset
      // 1 put the main text at 59 and the additional text at 89. For a left hook the run starts
      // HorizontalTextOffset past the end.
      double xOffs = isRight ? -horOffsSummary : 0;
      if (isRight) xOffs -= st.HorizontalTextOffset;
      else xOffs += st.HorizontalTextOffset;
      double x = ptEndLocal.X + xOffs;
      SetPosition(mainText, new Point3d(x, y, ptEndLocal.Z));
      // Bounds are read before TransformBy because the mask box is kept in local coordinates. The
      // extra point stretches the box down to the hook line.
      mask.Add(mainText.Bounds);
      mask.Add(new Point3d(x, ptEndLocal.Y, ptEndLocal.Z));
      //
      mainText.TransformBy(tranDirect);
      x += mainText_width;
      if (additionalText != null)
      {
        // The additional line sits one text height above the main baseline, starting where the
        // main text ends.
        SetPosition(additionalText, new Point3d(x, y + txtHeight, ptEndLocal.Z));
        mask.Add(additionalText.Bounds);
        additionalText.TransformBy(tranDirect);
      }
      if (bottomText != null)
      {
        // Bottom text is right-aligned to the end of the main text and placed one text height plus
        // the vertical offset below the hook line.
        SetPosition(bottomText, new Point3d(x - botTxtWidth, ptEndLocal.Y - txtHeight - vertOffs, ptEndLocal.Z));
        mask.Add(bottomText.Bounds);
        mask.Add(new Point3d(x - botTxtWidth, ptEndLocal.Y, ptEndLocal.Z));
        bottomText.TransformBy(tranDirect);
      }
      m_masks[0] = mask;
    }//GenerateTopBottomEntities

    /// <summary>
    /// Generates all entities that lay on hook's vertical line. External and internal text
    /// </summary>
    /// <param name="entities">Entities collection to add the new stuff to</param>
    /// <param name="tran">Transforms from the plane to WCS</param>
    void GenerateSideEntities(DBObjectCollection entities, Transform tran)
    {
      Point3d startLocal = StartPoint.TransformBy(tran.Inverse);
      Point3d cornerLocal = CornerPoint.TransformBy(tran.Inverse);
      Vector3d delta = cornerLocal - startLocal;
      if (delta.IsZeroLength()) return;
      string externalText = ExternalSideText;
      string internalText = InternalSideText;
      if (string.IsNullOrEmpty(externalText) && string.IsNullOrEmpty(internalText))
        return;
      
      double deltaAngle = Math.Atan2(delta.Y, delta.X);
      // Text follows the first leg but is turned by π when the leg points left, so it never reads
      // upside down. Example: a leg at 135° gives a text angle of −45°.
      bool isRight = Math.Abs(deltaAngle) <= Math.PI / 2;
      double angle1 = isRight ? deltaAngle : deltaAngle - Math.PI;

      Matrix3d tran1 = Matrix3d.Rotation(angle1, Vector3d.ZAxis, startLocal);
      // Rotation about the local start point comes first, then the plane-to-WCS transform. The
      // mask uses the same matrix, so its box lines up with the rotated texts.
      tran1 = tran1.PreMultiplyBy(tran.Direct);

      DeadJointStyle style = (DeadJointStyle)Style;
      double height = delta.Length;
      double vertOffs = style.VerticalTextOffset;
      
      // Texts are centred at half the leg length from the start. For a left leg they are laid out
      // on the negative X side, and the π-turned rotation about the start brings them onto the
      // leg's midpoint.
      double xBase = isRight ? startLocal.X + height / 2 : startLocal.X - height / 2;

      Mask mask = new Mask(tran1);
      
      DBText topText = null;
      if (!string.IsNullOrEmpty(externalText))
      {
        var _topText = new DBText()
        {
          TextStyleId = TextStyle,
          Height = TextHeight,
          TextString = externalText,
          Color = BaseEntity.Color
        };
        topText = _topText;
        topText.SetDatabaseDefaults();
        topText.TextStyleId = TextStyle;
        topText.Color = BaseEntity.Color;
        entities.Add(topText);
        double topTextLength = GetTextLength(topText);
        double x = xBase - topTextLength / 2;
        // External text sits the vertical offset above the leg.
        topText.Position = new Point3d(
          x,
          startLocal.Y + vertOffs,
          startLocal.Z);
        mask.Add(topText.Bounds);
        mask.Add(new Point3d(
          x,
          startLocal.Y,
          startLocal.Z));
        topText.TransformBy(tran1);
      }
      
      DBText bottomText = null;
      if (!string.IsNullOrEmpty(internalText))
      {
        var _bottomText = new DBText()
        {
          TextStyleId = TextStyle,
          Height = TextHeight,
          TextString = internalText,
          Color = BaseEntity.Color
        };
        bottomText = _bottomText;
        bottomText.SetDatabaseDefaults();
        bottomText.TextStyleId = TextStyle;
        bottomText.Color = BaseEntity.Color;
        entities.Add(bottomText);
        double bottomTextLength = GetTextLength(bottomText);
        double x = xBase - bottomTextLength / 2;
        // Internal text sits one text height plus the vertical offset below the leg.
        bottomText.Position = new Point3d(
         x,
         startLocal.Y - TextHeight - vertOffs,
         startLocal.Z);
        mask.Add(bottomText.Bounds);
        mask.Add(new Point3d(
          x,
          startLocal.Y,
          startLocal.Z));
        bottomText.TransformBy(tran1);
      }
      m_masks[1] = mask;
    }

    /// <summary>
    /// Generates all-around and field weld entities
    /// </summary>
    /// <param name="entities">Entities collection to add the new stuff to</param>
    /// <param name="tran">Transforms from the plane to WCS</param>
    void GenerateCornerEntities(DBObjectCollection entities, Transform tran)
    {
      if (AllAround)
      {
        Entity circle = CreateAllAroundSymbol(tran);
        entities.Add(circle);
      }
      if (FieldWeld)
      {
        Entity flag = CreateFieldWeldSymbol(tran);
        entities.Add(flag);
      }
    }

    /// <summary>
    /// Creates an all-around symbol (small circle) object and applies transform to it
    /// </summary>
    /// <param name="tran">Transforms from the plane to WCS</param>
    /// <returns>Ready to insert circle object</returns>
    Entity CreateAllAroundSymbol(Transform tran)
    {
      Point3d ptCorner = CornerPoint.TransformBy(tran.Inverse);
      // Radius 2 is in local units and is multiplied by OverallScale through tran.Direct.
      Circle circle = new Circle(ptCorner, 
        Vector3d.ZAxis, 2);
      circle.TransformBy(tran.Direct);
      circle.SetDatabaseDefaults();
      circle.Color = BaseEntity.Color;
      return circle;
    }

    /// <summary>
    /// Creates a field weld symbol (flag) object, fills it with data and applies transform to it
    /// </summary>
    /// <param name="tran">Transforms from the plane to WCS</param>
    /// <returns>Ready to insert flag object</returns>
    Entity CreateFieldWeldSymbol(Transform tran)
    {
      Point3d ptCorner = CornerPoint.TransformBy(tran.Inverse);
      Polyline trFlag = new Polyline();
      // The flag rises 5 local units from the corner, then runs 3 units to the left; both lengths
      // scale with OverallScale.
      PolylineHelper.AddPointToPolyline(trFlag, new Point2d(ptCorner.X, ptCorner.Y), 0);
      PolylineHelper.AddPointToPolyline(trFlag, new Point2d(ptCorner.X, ptCorner.Y + 5), 0);
      PolylineHelper.AddPointToPolyline(trFlag, new Point2d(ptCorner.X - 3, ptCorner.Y + 5), 0);
      
      trFlag.TransformBy(tran.Direct);
      trFlag.SetDatabaseDefaults();
      trFlag.Color = BaseEntity.Color;
      return trFlag;
    }


    /// <summary>
    /// Sets position of the Entity. Although every entity has its own method for this
    /// </summary>
    /// <param name="ent">The entity to set its position</param>
    /// <param name="pos">The position to be set to</param>
    void SetPosition(Entity ent, Point3d pos)
    {
      if (ent is DBText)
      {
        (ent as DBText).Position = pos;
        return;
      }

      if (ent is Polyline)
      {
        Polyline pl = ent as Polyline;
        // A polyline is moved so its start vertex lands on pos.
        Vector3d delta = pos - pl.StartPoint;
        Matrix3d tran = Matrix3d.Displacement(delta);
        ent.TransformBy(tran);
      }
    }

    /// <summary>
    /// Gets the width of text. We can use boundaries for this
    /// </summary>
    /// <param name="text">DBText object to get the width of</param>
    /// <returns>(Positive) width of the Text object</returns>
    double GetTextLength(DBText text)
    {
      // Text without bounds counts as zero width, so it shifts nothing in the layout.
      if (text.Bounds.HasValue)
      {
        Extents3d ext = text.Bounds.Value;
        double res = ext.MaxPoint.X - ext.MinPoint.X;
        return res;
      }
      else
      {
        return 0;
      }
    }
  }//DeadJoint
}
