/*
 * Draws a positional mark: a circle, square or rhombus outline centred on MarkPosition, with the
 * node name written in its middle. ExplodeBorder builds the outline as temporary Circle or Line
 * entities and can also collect its corners; ExplodeText builds a centred DBText. WorldDraw and
 * Explode both use these two builders. WorldDraw first draws an optional background-coloured fill,
 * then draws each built entity and disposes it. Grip editing exposes one grip, which moves
 * MarkPosition, and setting NodeName to a numeric string updates the static PositionalMarkName
 * counter that all marks share.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Telrarex.Helpers;

namespace Telrarex.Entities
{
    public class PositionalMark : TextualMark, IPositionalMark
    {
        /// <summary>
        /// Backing field for MarkForm; the XProperty attribute on that property gives Circle as its
        /// default.
        /// </summary>
        private PositionalMarkForm m_positionalMarkForm;

        public PositionalMark(Entity acadEnt) : base(acadEnt) { }
        public PositionalMark(Entity acadEnt, Overrule overrule) : base(acadEnt, overrule) { }

        public override string EntityName
        {
            get { return Properties.Resources.PositionalMark; }
        }
        [XProperty(1070, PositionalMarkForm.Circle)]
        public PositionalMarkForm MarkForm
        {
            get { OnProperty(); return m_positionalMarkForm; }
            set { OnProperty(); m_positionalMarkForm = value; }
        }
        /// <summary>
        /// The getter reads the node name back from the base entity's MText. The setter escapes the
        /// value, writes it into that MText and assigns the changed MText back to the base entity.
        /// </summary>
        public string NodeName
        {
            get { OnProperty(); using (MText mtext = BaseEntity.MText) return mtext.Text; }
            set
            {
                OnProperty();
                using (MText mtext = BaseEntity.MText)
                {
                    mtext.Contents = Helpers.TextHelper.EscapeString(value);
                    BaseEntity.MText = mtext;
                    // When the name is an integer, the static counter becomes the next number:
                    // NodeName "7" sets PositionalMarkName to 8. Text such as "A1" fails to
                    // convert, and the counter stays unchanged.
                    try
                    {
                        PositionalMarkName = Convert.ToInt32(value) + 1;
                    }
                    catch (Exception) { }
                }
            }
        }

        public override Guid GetClassID()
        {
            return new Guid("7e251e5b-9e96-4935-8143-3251a0683c76");
        }

        #region Runtime entity members
        /// <summary>
        /// Exposes one grip, with Id 0, at MarkPosition; MoveGripPointsAt acts only on that Id.
        /// </summary>
        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            GripPoints.TelrarexGripData gpMarkPosition = new GripPoints.TelrarexGripData();
            gpMarkPosition.GripPoint = this.MarkPosition;
            gpMarkPosition.Id = 0;
            grips.Add(gpMarkPosition);
        }
        /// <summary>
        /// Изменяет позицию маркера.
        /// </summary>
        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            foreach (GripPoints.TelrarexGripData gd in grips)
            {
                int id = gd.Id;
                // Ids other than 0 fall through the switch and move nothing.
                switch (id)
                {
                    case 0: //Перемещение маркера
                        this.MarkPosition += offset;
                        break;
                }
            }
        }

        /// <summary>
        /// Override this method to define custom drawing.
        /// </summary>
        public override bool WorldDraw(WorldDraw wd)
        {
            // Tags everything drawn after this call with one selection marker, so all primitives
            // of the mark share it.
            wd.SubEntityTraits.SetSelectionMarker((IntPtr)15001);
            if (wd.IsDragging)
            {
                MarkSize *= new Vector3d(BaseEntity.GetPlane(), Vector2d.XAxis).Length;
            }

            DBObjectCollection entitySet = new DBObjectCollection();
            Point3dCollection vertices;
            FillType ft;
            EntityColor ec;
            try
            {
                // Corners are collected only for a masked square or rhombus that is not being
                // dragged. In every other case vertices stays null and ExplodeBorder does not fill
                // it.
                vertices = null;
                if (MaskBackground && !wd.IsDragging && MarkForm != PositionalMarkForm.Circle)
                {
                    vertices = new Point3dCollection();
                }
                ExplodeBorder(entitySet, ref vertices);
                // The mask is drawn before the outline and the text, so they are drawn over it. It
                // is skipped while dragging and when graphics are saved for a proxy.
                if (MaskBackground && !wd.IsDragging && wd.RegenType != Autodesk.AutoCAD.GraphicsInterface.RegenType.SaveWorldDrawForProxy)
                {
                    // The fill type and color are saved here and restored after the mask, so the
                    // outline and text are not drawn filled or in the background color.
                    ft = wd.SubEntityTraits.FillType;
                    ec = wd.SubEntityTraits.TrueColor;
                    wd.SubEntityTraits.FillType = FillType.FillAlways;
                    wd.SubEntityTraits.TrueColor = Helpers.BackgroundHelper.GetBgColor(wd);
                    // A circle mask uses the same radius as the outline, half of ScaledMarkSize.
                    // The other forms fill the polygon of corners that ExplodeBorder collected.
                    if (MarkForm == PositionalMarkForm.Circle)
                    {
                        wd.Geometry.Circle(this.MarkPosition, this.ScaledMarkSize / 2, this.BaseEntity.Normal);
                    }
                    else
                    {
                        wd.Geometry.Polygon(vertices);
                    }

                    wd.SubEntityTraits.FillType = ft;
                    wd.SubEntityTraits.TrueColor = ec;
                }
                // The built entities are temporary and belong to no database, so each one is
                // disposed right after it is drawn; the finally block then disposes the collection
                // itself.
                foreach (Entity ent in entitySet)
                {
                    ent.WorldDraw(wd);
                    ent.Dispose();
                }
                // Text is drawn only when the base entity holds MText content. The collection is
                // cleared first so the outline entities, already disposed, are not drawn a second
                // time.
                if (this.BaseEntity.ContentType == ContentType.MTextContent)
                {
                    entitySet.Clear();
                    ExplodeText(entitySet);
                    foreach (Entity ent in entitySet)
                    {
                        ent.WorldDraw(wd);
                        ent.Dispose();
                    }
                }
            }
            finally
            {
                if (entitySet != null)
                {
                    entitySet.Dispose();
                }
            }

            return true;
        }

        /// <summary>
        /// Passes null for vertices, so no corner list is built when exploding.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            Point3dCollection vertices = null;
            ExplodeBorder(entitySet, ref vertices);
            ExplodeText(entitySet);
        }

        /// <summary>
        /// Worked example: with ScaledTextHeight 2.5, the text baseline sits 1.25 below
        /// MarkPosition along the plane's Y axis and is centred horizontally, which puts the text
        /// about in the middle of the mark.
        /// </summary>
        private void ExplodeText(DBObjectCollection entitySet)
        {
            double height = ScaledTextHeight;
            double textOffset = -ScaledTextHeight / 2;

            //Построение текста
            Plane plane = BaseEntity.GetPlane();
            CoordinateSystem3d cs = plane.GetCoordinateSystem();
            Vector3d offset = cs.Yaxis * textOffset;
            // An empty or null name adds nothing to entitySet.
            if (!string.IsNullOrEmpty(NodeName))
            {
                DBText dbtext = new DBText();
                dbtext.SetDatabaseDefaults();
                Vector3d xAxis = cs.Xaxis;
                // The rotation is the angle of the plane's X axis, measured on a plane with the
                // same origin and normal, so the text follows the entity's orientation.
                Plane plCur = new Plane(cs.Origin, plane.Normal);
                double angle = xAxis.AngleOnPlane(plCur);
                dbtext.TextString = NodeName;
                dbtext.Height = height;
                dbtext.TextStyleId = TextStyle;
                dbtext.Normal = plane.Normal;
                dbtext.Rotation = angle;
                dbtext.Position = this.MarkPosition + offset;
                dbtext.SetPropertiesFrom(BaseEntity);
                // With centre and baseline alignment, the alignment point controls placement;
                // AdjustAlignment then recomputes the position against the working database.
                dbtext.HorizontalMode = TextHorizontalMode.TextCenter;
                dbtext.VerticalMode = TextVerticalMode.TextBase;
                dbtext.AlignmentPoint = MarkPosition + offset;
                dbtext.AdjustAlignment(HostApplicationServices.WorkingDatabase);
                entitySet.Add(dbtext);
            }
        }
        /// <summary>
        /// Fills entitySet with the outline. When vertices is not null, it also appends the corners
        /// in perimeter order for use as a fill polygon; Circle adds no corners.
        /// </summary>
        private void ExplodeBorder(DBObjectCollection entitySet, ref Point3dCollection vertices)
        {
            switch (MarkForm)
            {
                case PositionalMarkForm.Circle:
                    {
                        Circle circle = new Circle(MarkPosition, BaseEntity.Normal, ScaledMarkSize / 2.0);
                        circle.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(circle);
                    }
                    break;
                case PositionalMarkForm.Square:
                    {
                        Point3d p1, p2, p3, p4;
                        Line line;
                        Vector3d yAx = BaseEntity.GetPlane().GetCoordinateSystem().Yaxis;
                        Vector3d xAx = BaseEntity.GetPlane().GetCoordinateSystem().Xaxis;
                        // The corners are p1 top-left, p2 top-right, p3 bottom-left and p4
                        // bottom-right. With ScaledMarkSize 10 at the origin they are (-5,5),
                        // (5,5), (-5,-5) and (5,-5). The lines run p1-p2-p4-p3-p1 around the edge,
                        // and the vertices follow the same order, so the polygon does not cross
                        // itself.
                        p1 = MarkPosition + yAx * ScaledMarkSize / 2.0 - xAx * ScaledMarkSize / 2.0;
                        p2 = MarkPosition + yAx * ScaledMarkSize / 2.0 + xAx * ScaledMarkSize / 2.0;
                        p3 = MarkPosition - yAx * ScaledMarkSize / 2.0 - xAx * ScaledMarkSize / 2.0;
                        p4 = MarkPosition - yAx * ScaledMarkSize / 2.0 + xAx * ScaledMarkSize / 2.0;
                        line = new Line(p1, p2);
                        line.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(line);
                        line = new Line(p2, p4);
                        line.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(line);
                        line = new Line(p4, p3);
                        line.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(line);
                        line = new Line(p3, p1);
                        line.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(line);

                        if (vertices != null)
                        {
                            vertices.Add(p1);
                            vertices.Add(p2);
                            vertices.Add(p4);
                            vertices.Add(p3);
                        }
                        break;
                    }
                case PositionalMarkForm.Rhombus:
                    {
                        Point3d p1, p2, p3, p4;
                        Line line;
                        Vector3d yAx = BaseEntity.GetPlane().GetCoordinateSystem().Yaxis;
                        Vector3d xAx = BaseEntity.GetPlane().GetCoordinateSystem().Xaxis;
                        // The points are top, right, bottom and left, and the vertical half-extent
                        // is scaled by RHOMBUS_COEFFICIENT. With ScaledMarkSize 10, the top and
                        // bottom points sit about 8.66 from the centre, while the left and right
                        // points sit 5 away.
                        p1 = MarkPosition + yAx * ScaledMarkSize * RHOMBUS_COEFFICIENT / 2.0;
                        p2 = MarkPosition + xAx * ScaledMarkSize / 2.0;
                        p3 = MarkPosition - yAx * ScaledMarkSize * RHOMBUS_COEFFICIENT / 2.0;
                        p4 = MarkPosition - xAx * ScaledMarkSize / 2.0;
                        line = new Line(p1, p2);
                        line.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(line);
                        line = new Line(p2, p3);
                        line.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(line);
                        line = new Line(p3, p4);
                        line.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(line);
                        line = new Line(p4, p1);
                        line.SetPropertiesFrom(BaseEntity);
                        entitySet.Add(line);
                        if (vertices != null)
                        {
                            vertices.Add(p1);
                            vertices.Add(p2);
                            vertices.Add(p3);
                            vertices.Add(p4);
                        }
                        break;
                    }
            }
        }
        #endregion
        private const double RHOMBUS_COEFFICIENT = 1.73205080756887729353;
        /// <summary>
        /// Public and static, so every mark shares this one counter; the NodeName setter advances
        /// it.
        /// </summary>
        public static int PositionalMarkName = 1;
    }
}
