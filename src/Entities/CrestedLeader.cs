/*
 * Presents an AutoCAD leader entity (BaseEntity) as a crested leader: a straight crest line runs
 * from the contents point along CrestDirection, and each leader line runs from its first vertex,
 * at LeadersDirection, until it meets that crest. RegenGeoCache works out, for every leader, its
 * start point and its point on the crest, plus the leaders with the lowest and highest position
 * along the crest. WorldDraw, Explode, snapping and grips all read that cached geometry. Grip
 * edits and TransformBy change the angle and position properties and then call SaveXProp, which
 * forces the cache to be rebuilt and may move the contents point onto the farthest crest point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

using Telrarex.Helpers;
using Telrarex.GripPoints;

namespace Telrarex.Entities
{
  /// <summary>
  /// Angles are stored in radians in the entity's plane, measured from the plane's X axis, and are
  /// saved through the XProperty attributes on the properties.
  /// </summary>
  public class CrestedLeader : TextualLeader, ICrestedLeader
  {
    /// <summary>
    /// Null until the first RegenGeoCache call, then reused by drawing, snapping and grips until
    /// SaveXProp forces a rebuild.
    /// </summary>
    private GeoCache _cache;
    private double _crestDirection;
    private double _leadersDirection = Math.PI / 4.0;
    private ArrowHeadType _arrowType = ArrowHeadType.Arrow;

    public CrestedLeader(Entity acadEnt)
      : base(acadEnt)
    {
    }

    internal CrestedLeader(Entity acadEnt, Overrule overrule)
      : base(acadEnt, overrule)
    {
    }

    #region Геометрия

    /// <summary>
    /// Класс кеша
    /// для доступа к часто используемым геометрическим характеристикам
    /// </summary>
    private class GeoCache
    {
      /// <summary>
      /// Набор линий выноса,
      /// как словарь: номер линии - {первая точка (начало линии), вторая точка (на оси осей)}
      /// </summary>
      public Dictionary<int, Point3d[]> leaders;
      /// <summary>
      /// Индекс линии выноса с минимальным параметром на оси осей
      /// </summary>
      public int iIndexOfMin;
      /// <summary>
      /// Индекс линии выноса с максимальным параметром на оси осей
      /// </summary>
      public int iIndexOfMax;
      /// <summary>
      /// Точка привязки содержимого выноски
      /// </summary>
      public Point3d ptContents;
      /// <summary>
      /// Вектор, нормальный плоскости выноски
      /// </summary>
      public Vector3d vNormal;
      /// <summary>
      /// Необходимо установить положение основной точки выноски по данным кеша
      /// </summary>
      public bool bNeedFix;
    }

    /// <summary>
    /// Создать/получить кеш
    /// </summary>
    /// <param name="bForceRegen">Пересчитать параметры даже если данные записаны</param>
    /// <returns>Кеш</returns>
    private GeoCache RegenGeoCache(bool bForceRegen)
    {
      // Without bForceRegen a cache built before a property change is returned unchanged, so the
      // geometry is refreshed only through the forced rebuild in SaveXProp.
      if (_cache != null && !bForceRegen)
      {
        return _cache;
      }

      // Cleared first, so if the rebuild throws, the next call starts over instead of returning
      // the old geometry.
      _cache = null;

      GeoCache cache = new GeoCache();

      double dCrestDir = this.CrestDirection;
      double dLeaderDir = this.LeadersDirection;
      //
      cache.ptContents = this.ContentsPosition;
      Plane plane = BaseEntity.GetPlane();
      cache.vNormal = plane.Normal;
      // Turns the plane's X axis by the crest angle and lifts it into the entity plane as a 3D
      // unit vector.
      Vector3d vCrestDir = new Vector3d(plane, Vector2d.XAxis.RotateBy(dCrestDir)).GetNormal();
      Line3d lineCrest = new Line3d(cache.ptContents, vCrestDir);
      Vector3d vLeadersDir = new Vector3d(plane, Vector2d.XAxis.RotateBy(dLeaderDir)).GetNormal();
      // A leader parallel to the crest would never meet it, so a perpendicular direction is used
      // instead; for example, CrestDirection 0 and LeadersDirection π give leaders at π/2 from the
      // crest.
      if (vLeadersDir.IsParallelTo(vCrestDir))
      {
        vLeadersDir = vCrestDir.RotateBy(Math.PI / 2.0, cache.vNormal);
      }
      //
      double dmin = double.MaxValue;
      // With no leaders, dmax keeps this most negative value, no contents fix is made, and both
      // extreme indexes stay 0.
      double dmax = double.MinValue;
      //
      var ids = this.GetLeaderLineIndexes();
      cache.leaders = new Dictionary<int, Point3d[]>(ids.Count);
      //
      foreach (int i in ids)
      {
        // initialize
        Point3d ptLeaderFirst = BaseEntity.GetFirstVertex(i);
        double dParameterOnAxis = 0.0;
        // find correct points
        Point3d[] ptLeaderSecondArray = lineCrest.IntersectWith(new Line3d(ptLeaderFirst, vLeadersDir));
        Point3d ptLeaderSecond;
        if (ptLeaderSecondArray.Length > 0)
        {
          ptLeaderSecond = ptLeaderSecondArray[0];
          // lineCrest starts at ptContents, so parameter 0 is the contents point and positive
          // values lie in the crest direction.
          dParameterOnAxis = lineCrest.GetParameterOf(ptLeaderSecond);
        }
        else
        {
          // If no intersection is returned, the closest point on the crest line is used, so every
          // leader still gets a second point and a parameter.
          var curvePoint = lineCrest.GetClosestPointTo(ptLeaderFirst);
          ptLeaderSecond = curvePoint.Point;
          dParameterOnAxis = curvePoint.Parameter;
        }

        // push to dictionary
        cache.leaders.Add(i, new Point3d[] { ptLeaderFirst, ptLeaderSecond });

        // check min/max
        if (dParameterOnAxis < dmin)
        {
          dmin = dParameterOnAxis;
          cache.iIndexOfMin = i;
        }
        if (dParameterOnAxis > dmax)
        {
          dmax = dParameterOnAxis;
          cache.iIndexOfMax = i;
        }
      }

      // The contents point is moved only if the farthest crest point lies ahead of it. For
      // example, with crest parameters -2 and 3, ptContents becomes the point at parameter 3 and
      // bNeedFix is set. If every parameter is zero or less, the contents point stays where it is.
      if (dmax > 0.0)
      {
        cache.ptContents = cache.leaders[cache.iIndexOfMax][1];
        cache.bNeedFix = true;
      }

      _cache = cache;
      return _cache;
    }

    #endregion Геометрия

    #region Свойства

    /// <summary>
    /// Основной угол, указывающий направление выноски
    /// </summary>
    [XProperty(DxfCode.ExtendedDataReal, 0.0)]
    public double CrestDirection
    {
      // OnProperty runs before every read and write of the stored angles and arrow type.
      get { OnProperty(); return this._crestDirection; }
      set { OnProperty(); this._crestDirection = value; }
    }

    /// <summary>
    /// Угол "сгиба"
    /// </summary>
    [XProperty(DxfCode.ExtendedDataReal, Math.PI / 4.0)]
    public double LeadersDirection
    {
      get { OnProperty(); return this._leadersDirection; }
      // Values above π are cut by π, since a leader line and its reverse are the same line: 3π/2
      // becomes π/2. Only one subtraction is made, and negative values are stored as given.
      set { OnProperty(); this._leadersDirection = value > Math.PI ? value - Math.PI : value; }
    }

    /// <summary>
    /// Тип стрелки выноски
    /// </summary>
    [XProperty(DxfCode.ExtendedDataInteger32, ArrowHeadType.Arrow)]
    public ArrowHeadType ArrowHeadType
    {
      get { OnProperty(); return this._arrowType; }
      set
      {
        OnProperty();
        // The helper gets the field by ref, so it writes the new arrow type into _arrowType
        // itself.
        ArrowHelper.SetArrowHeadTypeImpl(BaseEntity, ref this._arrowType, value);
      }
    }

    /// <summary>
    /// Размер стрелки выноски
    /// </summary>
    public double ArrowHeadSize
    {
      // The public size is the entity's ArrowSize times a factor for each arrow type, and the
      // setter divides by the same factor. For example, with a factor of 2, setting 5 stores 2.5
      // and reading returns 5.
      get { return BaseEntity.ArrowSize * ArrowHelper.GetScaleFactor(this.ArrowHeadType); }
      set
      {
        // Zero or negative sizes are rejected with an AutoCAD exception.
        if (value <= 0.0)
        {
          throw new Autodesk.AutoCAD.Runtime.Exception((ErrorStatus)151);
        }
        BaseEntity.ArrowSize = value / ArrowHelper.GetScaleFactor(this.ArrowHeadType);
      }
    }

    /// <summary>
    /// Первая часть основной надписи
    /// </summary>
    public string MainText
    {
      // Part 0 of Get2TextParts is the main text and part 1 the secondary text. Each setter reads
      // the other part again and writes both parts together.
      get { return this.Get2TextParts()[0]; }
      set { this.Set2TextParts(value, this.SecondaryText); }
    }

    /// <summary>
    /// Вторая часть основной надписи
    /// </summary>
    public string SecondaryText
    {
      get { return this.Get2TextParts()[1]; }
      set { this.Set2TextParts(this.MainText, value); }
    }

    #endregion Свойства

    #region DBObject

    public override Guid GetClassID()
    {
      return new Guid("6B8F631F-9C44-4895-9BEC-6A6930D57EB9");
    }

    public override bool WorldDraw(WorldDraw wd)
    {
      // Drawing uses the cached geometry without forcing a rebuild.
      GeoCache cache = RegenGeoCache(false);
      // Selection markers split the entity into parts: 15001 for the text, 5001 plus the index for
      // each leader, and 15002 for the crest.
      wd.SubEntityTraits.SetSelectionMarker(new IntPtr(15001));

      // subentity = 15001 - text
      if (BaseEntity.ContentType == ContentType.MTextContent)
      {
        var tbh = GetTextBlockHelper();
        tbh.CommonDraw(wd);
      }

      // subentities from 5001 to 25000 - leaderlines
      // subentity == 15002 - crestline
      if (cache.leaders.Count > 0)
      {
        // One ArrowHelper is reused for all leaders, and only its head and tail points change per
        // leader. The size is scaled by OverallScale.
        ArrowHelper ah = new ArrowHelper
        {
          Owner = BaseEntity,
          ArrowType = ArrowHeadType,
          Plane = BaseEntity.GetPlane(),
          ArrowSize = ArrowHeadSize * this.OverallScale
        };

        foreach (var item in cache.leaders)
        {
          // The same 5001 plus index numbering is used for the leader grip Ids that
          // MoveGripPointsAt maps back to leaders.
          wd.SubEntityTraits.SetSelectionMarker(new IntPtr(5001 + item.Key));
          ah.HeadPoint = item.Value[0];
          ah.TailPoint = item.Value[1];
          ah.CommonDraw(wd);
        }

        wd.SubEntityTraits.SetSelectionMarker(new IntPtr(15002));
        // The crest is drawn from the lowest leader's crest point to the contents point, so it
        // covers the crest points of every leader.
        Point3dCollection coline = new Point3dCollection(new Point3d[] { cache.leaders[cache.iIndexOfMin][1], cache.ptContents });
        wd.Geometry.Polyline(coline, cache.vNormal, new IntPtr(-1));
      }
      return true;
    }

    public override void Explode(DBObjectCollection entitySet)
    {
      GeoCache cache = RegenGeoCache(false);

      var tbh = GetTextBlockHelper();
      // The text helper's pieces are added first, then one arrow set per leader, then a Line for
      // the crest that takes its properties from BaseEntity.
      tbh.Explode(entitySet);

      if (cache.leaders.Count > 0)
      {
        ArrowHelper ah = new ArrowHelper
        {
          Owner = BaseEntity,
          ArrowType = ArrowHeadType,
          Plane = BaseEntity.GetPlane(),
          ArrowSize = ArrowHeadSize * this.OverallScale
        };

        foreach (var item in cache.leaders)
        {
          ah.HeadPoint = item.Value[0];
          ah.TailPoint = item.Value[1];
          ah.Explode(entitySet);
        }
        Line co = new Line(cache.leaders[cache.iIndexOfMin][1], cache.ptContents);
        co.SetPropertiesFrom(BaseEntity);
        entitySet.Add(co);
      }
    }

    public override void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark,
      Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform,
      Point3dCollection snapPoints, IntegerCollection geometryIds)
    {
      // The base snap points are kept, and in endpoint mode each leader's crest point is added.
      base.GetObjectSnapPoints(snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);

      if (snapMode == ObjectSnapModes.ModeEnd)
      {
        GeoCache cache = RegenGeoCache(false);
        if (cache != null)
        {
          foreach (var item in cache.leaders)
          {
            snapPoints.Add(item.Value[1]);
          }
        }
      }
    }

    #endregion DBObject

    #region Ручки

    /// <summary>
    /// Сборка ручек
    /// </summary>
    /// <param name="grips">Коллекция точек-ручек</param>
    /// <param name="curViewUnitSize">Размер пиксела для текущего ракурса камеры</param>
    /// <param name="gripSize">Размер маркера ручек</param>
    /// <param name="curViewDir">Текущее направление взгляда камеры</param>
    /// <param name="bitFlags">Флаги</param>
    public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
      // Grip Ids used: 0 contents point, 10 text end, 1 lowest crest point, 2 highest crest point,
      // 5001 plus index for leader starts, and 100 for adding a leader.
      GeoCache cache = RegenGeoCache(false);
      if (cache == null)
      {
        return;
      }

      // точка привязки содержимого выноски
      grips.Add(new TelrarexGripData
      {
        Id = 0,
        GripPoint = cache.ptContents
      });
      // конец линии выноски
      Point3d ptBasePoint = GetTextBlockHelper().GetEndPoint();
      grips.Add(new TelrarexGripData
      {
        Id = 10,
        GripPoint = ptBasePoint,
        SkipWhenShared = true
      });

      Point3d ptLastPoint = cache.ptContents;
      if (cache.leaders.Count > 0)
      {
        // 2 ручка - направление линии полки
        grips.Add(new TelrarexGripData
        {
          Id = 1,
          GripPoint = cache.leaders[cache.iIndexOfMin][1],
          SkipWhenShared = true,
          AlternateBasePoint = cache.leaders[cache.iIndexOfMax][1]
        });
        // The add-leader grip is placed next to the lowest crest point, or next to the contents
        // point when there are no leaders.
        ptLastPoint = cache.leaders[cache.iIndexOfMin][1];

        //стьюбик до нахождения на оси осей
        if (cache.iIndexOfMax != cache.iIndexOfMin && cache.ptContents != cache.leaders[cache.iIndexOfMax][1])
        {
          // 2tip ручка - управление стьюбиком
          grips.Add(new TelrarexGripData
          {
            Id = 2,
            GripPoint = cache.leaders[cache.iIndexOfMax][1],
            SkipWhenShared = true,
            AlternateBasePoint = cache.leaders[cache.iIndexOfMax][0]
          });
        }

        foreach (var item in cache.leaders)
        {
          grips.Add(new TelrarexGripData
          {
            Id = 5001 + item.Key,
            GripPoint = item.Value[0],
          });
        }
      }

      Plane plane = BaseEntity.GetPlane();

      // ручка добавления линии выноски
      double dist = 2.0 * gripSize * curViewUnitSize;
      double dx = dist; // >0.0 and * then
      if (Math.Cos(this.ContentsRotation) >= 0.0) // invert
      {
        dx *= -1.0;
      }
      grips.Add(new TelrarexAddRemoveGripData
      {
        Id = 100,
        GripPoint = ptLastPoint + new Vector3d(plane, new Vector2d(dx, dist))
      });
    }

    /// <summary>
    /// Moves the contents point and reverses the crest direction when the new point crosses to the
    /// other side of the leader line through the lowest crest point.
    /// </summary>
    public void MoveContentsSmart(Point3d ptNew)
    {
      GeoCache cache = RegenGeoCache(false);
      Plane plane = BaseEntity.GetPlane();

      Point3d ptStart = ptNew;
      if (cache.leaders.Count > 0) // если линий нет, то контент без выноски
      {
        // определим линию выноски
        Vector3d vCrestDir = new Vector3d(plane, Vector2d.XAxis.RotateBy(CrestDirection)).GetNormal();
        Vector3d vLeadersDir = new Vector3d(plane, Vector2d.XAxis.RotateBy(LeadersDirection)).GetNormal();

        Point3d basePoint = cache.leaders[cache.iIndexOfMin][1];

        // если мы показываем текст с другой стороны от стьюбика(линии осей)
        if (0 > Math.Sign(vLeadersDir.CrossProduct(ptStart - basePoint).DotProduct(cache.vNormal) * vLeadersDir.CrossProduct(vCrestDir).DotProduct(cache.vNormal)))
        {
          // Negating the crest vector turns the crest by π.
          double dNew = vCrestDir.Negate().AngleOnPlane(plane);
          this.CrestDirection = dNew;
          //change context angle
          double contentsRotation = this.ContentsRotation;
          // If the text's horizontal direction now points against the crest, the rotation is
          // turned by π. At a rotation of π/2 the cosine is 0, so nothing changes.
          if (Math.Sign(Math.Cos(contentsRotation) * Math.Cos(dNew)) < 0) // different directions
          {
            this.ContentsRotation = contentsRotation > Math.PI
              ? contentsRotation - Math.PI
              : contentsRotation + Math.PI;
          }
        }
      }
      this.ContentsPosition = ptNew;
    }

    /// <summary>
    /// All grips in one call read the same cache from before the call. SaveXProp at the end
    /// rebuilds it and may snap the contents point again.
    /// </summary>
    public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
      GeoCache cache = RegenGeoCache(false);
      Plane plane = BaseEntity.GetPlane();

      foreach (TelrarexGripData grip in grips)
      {
        switch (grip.Id)
        {
          case 0: // основная точка содержимого
            MoveContentsSmart(cache.ptContents + offset);
            break;

          case 10: // точка привязки содержимого выноски
            // A zero offset changes nothing. Otherwise the rotation becomes 0 or π, depending on
            // which side of the contents point the dragged point is on.
            if (!offset.IsZeroLength()) // flicker if held in place
            {
              Vector2d direction = (grip.GripPoint + offset - cache.ptContents).Convert2d(plane);
              this.ContentsRotation = direction.X > 0.0 ? 0.0 : Math.PI;
            }
            break;

          case 1: // начало линии полки - направление полки
            if (cache.leaders.Count > 0)
            {
              // The drag starts from AlternateBasePoint, the highest crest point, when it is set.
              Point3d ptDragPoint = (grip.AlternateBasePoint ?? grip.GripPoint) + offset;
              bool bSingleLeader = (cache.iIndexOfMin == cache.iIndexOfMax);
              // With one leader the crest turns around the contents point, otherwise around the
              // highest crest point, and it is aimed from the dragged point toward that pivot.
              Point3d ptAdjacencyPoint = bSingleLeader ? cache.ptContents : cache.leaders[cache.iIndexOfMax][1];

              // управление углом выноски
              Vector3d vNewCrestDir = ptAdjacencyPoint - ptDragPoint;
              if (!vNewCrestDir.IsZeroLength())
              {
                // Crest angles too close to the leader direction, either way round, are rejected
                // against the fixed threshold. This break also skips the leader-bend update below.
                if (Math.Abs(Math.Sin(vNewCrestDir.AngleOnPlane(plane) - LeadersDirection)) < Math.Sin(0.08552113334772216))
                {
                  break;
                }
                this.CrestDirection = vNewCrestDir.AngleOnPlane(plane);

                // Keeps the contents point at the same distance from the pivot along the new crest
                // direction.
                double dist = ptAdjacencyPoint.DistanceTo(cache.ptContents);
                this.ContentsPosition = ptAdjacencyPoint + (vNewCrestDir.GetNormal() * dist);
                // direction of context not changed if rotation 90 degree
                double contentsRotation = this.ContentsRotation;
                if (Math.Sign(Math.Cos(contentsRotation) * Math.Cos(this.CrestDirection)) < 0) // different directions
                {
                  this.ContentsRotation = contentsRotation > Math.PI
                    ? contentsRotation - Math.PI
                    : contentsRotation + Math.PI;
                }
              }
              // управление сгибом выноски
              if (bSingleLeader)
              {
                // With a single leader the drag also sets the bend: the leader direction is set
                // from the dragged point toward the leader's start.
                Vector3d vNewLeadersDir = cache.leaders[cache.iIndexOfMin][0] - ptDragPoint;
                if (!vNewLeadersDir.IsZeroLength())
                {
                  this.LeadersDirection = vNewLeadersDir.AngleOnPlane(plane);
                }
              }
            }
            break;

          case 2: // точка ручки 2 - изменение угла линий выноски
            if (cache.leaders.Count > 0)
            {
              Vector3d vNewLeadersDir;
              if (grip.AlternateBasePoint != null)
              {
                // Grip 2 as built in GetGripPoints has AlternateBasePoint set, so the raw offset
                // is used as the new leader direction. Otherwise the direction runs from the
                // leader start to the moved crest point.
                vNewLeadersDir = offset;
              }
              else
              {
                vNewLeadersDir = cache.leaders[cache.iIndexOfMax][1] + offset - cache.leaders[cache.iIndexOfMax][0];
              }

              if (!vNewLeadersDir.IsZeroLength())
              {
                double newAngle = vNewLeadersDir.AngleOnPlane(plane);
                // Leader angles too close to the crest are ignored, using the same threshold as
                // grip 1.
                if (!(Math.Abs(Math.Sin(newAngle - this.CrestDirection)) < Math.Sin(0.08552113334772216)))
                {
                  // The new crest point is where the crest line meets the highest leader's new
                  // line. The contents point shifts by the same distance, so the crest slides
                  // along with that leader.
                  Line2d crestLine = new Line2d(cache.ptContents.Convert2d(plane), Vector2d.XAxis.RotateBy(this.CrestDirection));
                  Line2d leadersLine = new Line2d(cache.leaders[cache.iIndexOfMax][0].Convert2d(plane), vNewLeadersDir.Convert2d(plane));
                  Point2d[] intersect = crestLine.IntersectWith(leadersLine);
                  if (intersect.Length > 0)
                  {
                    Vector3d dif = new Point3d(plane, intersect[0]) - cache.leaders[cache.iIndexOfMax][1];
                    this.LeadersDirection = newAngle;
                    this.ContentsPosition += dif;
                  }
                }
              }
            }
            break;

          case 100: // точка добавления линии выноски
            if (!offset.IsZeroLength())
            {
              // Adds a leader at the dropped position. A drag with zero offset adds nothing.
              BaseEntity.AddLeaderLine(grip.GripPoint + offset);
            }
            break;

          default: // номер линий от 5001 до 25000
            // Converts the grip Id back to a leader index and acts only if that leader is in the
            // cache.
            int index = grip.Id - 5001;
            if (index >= 0 && cache.leaders.ContainsKey(index))
            {
              BaseEntity.SetFirstVertex(index, cache.leaders[index][0] + offset);
            }
            break;
        }
      }

      // Saves the properties and rebuilds the cache, which may also move the contents point.
      SaveXProp();
    }

    #endregion Ручки

    #region "Трансформация"

    /// <summary>
    /// Преобразовать объект по матрице трансформации
    /// </summary>
    /// <param name="transform">Матрица трансформации</param>
    public override void TransformBy(Matrix3d transform)
    {
      // Both angles are turned into vectors in the old plane before the base transform. After it,
      // they are read back as angles in the new plane, so rotation and mirroring carry the crest
      // and leader directions along.
      Plane oldPlane = BaseEntity.GetPlane();
      Vector3d vCrestDir = new Vector3d(oldPlane, Vector2d.XAxis.RotateBy(this.CrestDirection)).GetNormal();
      Vector3d vLeadersDir = new Vector3d(oldPlane, Vector2d.XAxis.RotateBy(this.LeadersDirection)).GetNormal();
      base.TransformBy(transform);
      Plane plane = BaseEntity.GetPlane();
      this.CrestDirection = vCrestDir.TransformBy(transform).Convert2d(plane).Angle;
      this.LeadersDirection = vLeadersDir.TransformBy(transform).Convert2d(plane).Angle;
      SaveXProp();
    }

    #endregion "Трансформация"

    public override string EntityName
    {
      get
      {
        return this.MainText;
      }
    }

    /// <summary>
    /// After the base save, a forced cache rebuild runs. If bNeedFix is set, the contents point is
    /// placed on the highest crest point that RegenGeoCache found.
    /// </summary>
    public override void SaveXProp()
    {
      base.SaveXProp();
      GeoCache cache = RegenGeoCache(true);
      if (cache != null && cache.bNeedFix)
      {
        this.ContentsPosition = cache.ptContents;
      }
    }

    private TextBlockHelper GetTextBlockHelper()
    {
      // A fresh helper is built on every call from the current main and secondary text.
      return implGetTextBlockHelper(false, MainText, SecondaryText);
    }
  }
}
