/*
 * Wraps a table entity as an inscription that has a type name and two anchor settings, each marked
 * with an XProperty attribute carrying a DXF extended-data code and a value. Position converts
 * between the chosen anchor corner and the table's own Position, which GetBasePoint and
 * GetPosition treat as the top-left corner and offset by the table's width and height. The entity
 * reports a single grip at that corner, and dragging it shifts Position by the offset and then
 * saves the properties with SaveXProp.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Security.Cryptography.X509Certificates;
using Autodesk.AutoCAD.EditorInput;
using Telrarex.GripPoints;
using Exceptions = Autodesk.AutoCAD.Runtime.Exception;

namespace Telrarex.Entities
{
    public class BasicInscription : ExactWrapper<Table>,IBasicInscription
    {
        #region Constructors
        public BasicInscription(Entity acadEnt)
            : base(acadEnt)
        {
        }

        public BasicInscription(Entity acadEnt, Overrule overrule)
            : base(acadEnt, overrule)
        {
        }
        #endregion
        #region Overriden public member
        public override string EntityName
        {
            get { return InscriptionType; }
        }
        #endregion
        #region Private fields
        string _inscriptionType;
        BasicInscriptionAnchorType _basePoint;
        BasicInscriptionAnchorType _attachmentPoint;
        #endregion
        #region Public properties
        public Point3d Position
        {
            get
            {
                OnProperty();
                return GetBasePoint();
            }
            set
            {
                OnProperty();
                // Table derives from BlockReference, so its Position can be set through that type;
                // the incoming anchor point is first turned back into the top-left point.
                BlockReference br = BaseEntity;
                br.Position = GetPosition(value);

            }
        }

        /// <summary>
        /// The type name is also returned as EntityName.
        /// </summary>
        [XProperty(DxfCode.ExtendedDataAsciiString, "Unknown type")]
        public string InscriptionType
        {
            get
            {
                OnProperty();
                return _inscriptionType;
            }
            set
            {
                OnProperty();
                _inscriptionType = value;
            }
        }


        /// <summary>
        /// Both anchors are stored as 16-bit integers, and only BasePoint takes part in the
        /// position and grip math in this class.
        /// </summary>
        [XProperty(DxfCode.ExtendedDataInteger16, BasicInscriptionAnchorType.BottomRight)]
        public BasicInscriptionAnchorType BasePoint
        {
            get
            {
                OnProperty();
                return _basePoint;
            }
            set
            {
                OnProperty();
                _basePoint = value;
            }
        }

        [XProperty(DxfCode.ExtendedDataInteger16, BasicInscriptionAnchorType.BottomRight)]
        public BasicInscriptionAnchorType AttachmentPoint
        {
            get
            {
                OnProperty();
                return _attachmentPoint;
            }
            set
            {
                OnProperty();
                _attachmentPoint = value;
            }
        }
        #endregion

        public double GetHeight()
        {
            return BaseEntity.Height;
        }
        /// <summary>
        /// Turns an anchor-corner point into the top-left point, the reverse of GetBasePoint.
        /// Example: with BottomRight, width 10 and height 4, a grip at (10,0) gives (10-10, 0+4) =
        /// (0,4).
        /// </summary>
        Point3d GetPosition(Point3d gripPoint)
        {

            switch (BasePoint)
            {
                case BasicInscriptionAnchorType.TopLeft:
                    return gripPoint;
                case BasicInscriptionAnchorType.TopRight:
                    return gripPoint.Subtract(new Vector3d(BaseEntity.Width, 0, 0));
                case BasicInscriptionAnchorType.BottomLeft:
                    return gripPoint.Add(new Vector3d(0, BaseEntity.Height, 0));
                case BasicInscriptionAnchorType.BottomRight:
                    return gripPoint.Subtract(new Vector3d(BaseEntity.Width, -BaseEntity.Height, 0));

            }
            // Any other enum value treats the grip point as the top-left point itself.
            return gripPoint;


        }
        /// <summary>
        /// Adds the table's width or subtracts its height from its Position to reach the chosen
        /// corner; with BottomRight, a Position of (0,4), width 10 and height 4 give (10,0).
        /// </summary>
        private Point3d GetBasePoint()
        {
            switch (BasePoint)
            {
                case BasicInscriptionAnchorType.TopLeft:
                    return BaseEntity.Position;
                case BasicInscriptionAnchorType.TopRight:
                    return BaseEntity.Position.Add(new Vector3d(BaseEntity.Width, 0, 0));
                case BasicInscriptionAnchorType.BottomLeft:
                    return BaseEntity.Position.Subtract(new Vector3d(0, BaseEntity.Height, 0));
                case BasicInscriptionAnchorType.BottomRight:
                    return BaseEntity.Position.Add(new Vector3d(BaseEntity.Width, -BaseEntity.Height, 0));

            }
            return BaseEntity.Position;
        }
        /// <summary>
        /// Returns the same fixed class identifier for every instance.
        /// </summary>
        public override Guid GetClassID()
        {
            return new Guid("1A35C625-DD19-4239-9412-894D8789E2E2");
        }
        /// <summary>
        /// Reports a single grip, id 0, placed at the anchor corner taken from Position.
        /// </summary>
        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            PlanarEntity pEnt = BaseEntity.GetPlane();
            CoordinateSystem3d cs = pEnt.GetCoordinateSystem();
            TelrarexGripData grip = new TelrarexGripData();
            grip.GripPoint = Position;
            grip.Id = 0;
            grips.Add(grip);
        }

        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            PlanarEntity pEnt = BaseEntity.GetPlane();
            CoordinateSystem3d cs = pEnt.GetCoordinateSystem();
            // Each moved grip with id 0 shifts the whole table by the offset through the Position
            // setter, and any other id is ignored.
            foreach (TelrarexGripData grip in grips)
            {
                int id = grip.Id;
                switch (id)
                {
                    case 0:
                        Position += offset;
                        break;
                }
            }

            //we should save changes to make it work :).
            SaveXProp();
        }
        public override bool Validate()
        {
            if (!base.Validate())
                return false;

            return true;
        }
    }

}
