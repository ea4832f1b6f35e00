/*
 * Shows a live preview while a nodal leader is placed in two stages: the node outline, then the
 * label position. The node centre comes from the constructor, and the caller sets the text
 * properties and Step. Sampler reads the cursor point for the current step, and WorldDraw redraws
 * from the stored points. At step 0 only the node outline is drawn. At any later step a full
 * NodalLeader is built on the jig's own MLeader, which the caller can then read through Mleader.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Telrarex.Entities;
using Telrarex.Properties;

namespace Telrarex.Commands
{
    /// <summary>
    /// Класс, описывающий интерфейс (Jig), в котором отображается динамическое построение команды "Узловая выноска"
    /// </summary>
    class NLeaderJig : DrawJig
    {
        /// <summary>
        /// The three text values are only read at steps after 0, when they are copied into the
        /// preview leader on every redraw.
        /// </summary>
        private string _nodeName;
        private string _sheetNumber;
        private string _nodeAddress;
        /// <summary>
        /// Zero means the node boundary is being picked, and any other value means the label
        /// position is being picked; the jig never changes it itself, so the caller moves to the
        /// next stage through Step.
        /// </summary>
        private int _step;
        private Point3d _ptCenter;
        private Point3d _ptBound;
        private Point3d _ptLocation;
        private MLeader _mleader;

        /// <summary>
        /// Used as the leader's OverallScale only in the step after 0; the node outline at step 0
        /// does not use it.
        /// </summary>
        public double _scale = 1;

        /// <summary>
        /// Создание конструктора класса
        /// </summary>
        /// <param name="ptCenter">Точка центра выноски</param>
        public NLeaderJig(Point3d ptCenter)
        {
            _ptCenter = ptCenter;
            _mleader = new MLeader();
            _mleader.SetDatabaseDefaults();
            // The leader is annotative and takes database defaults first, so the explicit settings
            // below override those defaults.
            _mleader.Annotative = Autodesk.AutoCAD.DatabaseServices.AnnotativeStates.True;
            //default content
            using (MText mtext = new MText())
            {
                mtext.SetDatabaseDefaults();
                _mleader.MText = mtext;
            }
            _mleader.TextHeight = 3.5;
            _mleader.EnableFrameText = false;
            _mleader.EnableDogleg = false;
            _mleader.EnableLanding = true;
            _mleader.LandingGap = 1.5;
            _mleader.TextAlignmentType = TextAlignmentType.LeftAlignment;
            _mleader.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
            _mleader.TextAttachmentType = TextAttachmentType.AttachmentBottomOfBottom;
            // The bottom-of-bottom attachment is set separately for the left and right leader
            // directions, so the text attaches the same way whichever side of the node the label
            // is placed on.
            _mleader.SetTextAttachmentType(TextAttachmentType.AttachmentBottomOfBottom, LeaderDirectionType.LeftLeader);
            _mleader.SetTextAttachmentType(TextAttachmentType.AttachmentBottomOfBottom, LeaderDirectionType.RightLeader);
        }

        /// <summary>
        /// Свойство, возвращающее выноску
        /// </summary>
        public MLeader Mleader
        {
            get { return _mleader; }
        }

        /// <summary>
        /// Свойство, возвращающее номер шага
        /// </summary>
        public int Step
        {
            get { return _step; }
            set { _step = value; }
        }

        /// <summary>
        /// Текстовое свойство, возвращающее наименование объекта
        /// </summary>
        public string NodeName
        {
            get { return _nodeName; }
            set { _nodeName = value; }
        }

        /// <summary>
        /// Текстовое свойство, возвращающее номер листа
        /// </summary>
        public string SheetNumber
        {
            get { return _sheetNumber; }
            set { _sheetNumber = value; }
        }

        /// <summary>
        /// Текстовое свойство, возвращающее адрес объекта
        /// </summary>
        public string NodeAddress
        {
            get { return _nodeAddress; }
            set { _nodeAddress = value; }
        }

        /// <summary>
        /// Переопределенный метод отбражения результата 
        /// </summary>
        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
        {
            Plane plane = _mleader.GetPlane();
            Vector2d v = new Vector2d();

            switch (_step)
            {
                case 0:

                    // The offset is measured in the leader's plane, and each radius is the
                    // absolute value of one component. For example, a bound at centre plus (10,
                    // -4) gives an X radius of 10 and a Y radius of 4.
                    v = (_ptBound - _ptCenter).Convert2d(plane);
                    double NodeXRadius = Math.Abs(v.X);
                    double NodeYRadius = Math.Abs(v.Y);

                    using (Polyline nodeGeometry = NodalLeader.GetNodeGeometry(plane, _ptCenter, NodeXRadius, NodeYRadius))
                    {
                        // The outline may be null, for example for a degenerate radius, in which
                        // case nothing is drawn at this step.
                        if (nodeGeometry != null)
                        {
                            nodeGeometry.SetPropertiesFrom(_mleader);
                            nodeGeometry.WorldDraw(draw);
                        }
                    }
                    break;
                default:
                    v = (_ptBound - _ptCenter).Convert2d(plane);
                    NodeXRadius = Math.Abs(v.X);
                    NodeYRadius = Math.Abs(v.Y);

                    NodalLeader leader = new NodalLeader(_mleader);
                    // The NodalLeader is reset and restyled on each redraw, and all stored values
                    // are then applied again, so the preview always reflects the latest cursor
                    // point and texts.
                    leader.SetToDefault();
                    leader.LoadDefaultsFromStyle();
                    leader.NodeCenter = _ptCenter;
                    leader.ContentsPosition = _ptLocation;
                    leader.NodeXRadius = NodeXRadius;
                    leader.NodeYRadius = NodeYRadius;
                    leader.NodeName = _nodeName;
                    leader.SheetNumber = _sheetNumber;
                    leader.NodeAddress = _nodeAddress;
                    // The attachment direction is taken from the label position toward the node
                    // centre.
                    leader.AdjustContentsAttachment(_ptCenter - _ptLocation, new Vector3d());
                    leader.OverallScale = _scale;

                    // Properties are saved before drawing so that the drawn entity carries the
                    // current node data.
                    leader.SaveXProp();
                    draw.Geometry.Draw(leader.BaseEntity);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Переопределенный метод, сбора выходных данных
        /// </summary>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            PromptPointResult ppr;
            switch (_step)
            {
                case 0:
                    Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;

                    //Turn ortho mode off
                    bool orthoWasOn = db.Orthomode;
                    // Ortho is switched off only while the point is acquired and then restored, so
                    // the boundary can be picked at any angle; the 5 degree snap below replaces
                    // it.
                    if (orthoWasOn)
                    {
                        db.Orthomode = false;
                    }

                    ppr = prompts.AcquirePoint(new JigPromptPointOptions(Resources.EnterBoundaryPoint)
                     {
                         UserInputControls = UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates,
                         BasePoint = _ptCenter,
                         UseBasePoint = true
                     });

                    //Restore AutoCAD Dump
                    if (orthoWasOn)
                    {
                        db.Orthomode = orthoWasOn;
                    }

                    // The previous bound is compared after snapping, so cursor moves that snap to
                    // the same point report NoChange and do not trigger a redraw.
                    Point3d previousBound = _ptBound;
                    _ptBound = ppr.Value;

                    Plane plane = _mleader.GetPlane();
                    Vector2d vector = (_ptBound - _ptCenter).Convert2d(plane);
                    vector = NodalLeader.DoNodeSnap(vector, Math.PI/36); //5 degree Snap

                    // The snapped 2D vector is converted back to 3D in the leader's plane and
                    // added to the centre to give the stored bound.
                    _ptBound = _ptCenter + new Autodesk.AutoCAD.Geometry.Vector3d(plane, vector);

                    if (previousBound.IsEqualTo(_ptBound))
                        return SamplerStatus.NoChange;
                    break;
                default:
                    // The prompt also offers keywords for editing the node name, sheet number and
                    // node address.
                    ppr = prompts.AcquirePoint(new JigPromptPointOptions(Resources.EnterContentsPositionOrNodenameSheetnumbernOdeaddress, "Nodename Sheetnumber nOdeaddress")
                    {
                        UserInputControls = UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates,
                        BasePoint = _ptCenter,
                        UseBasePoint = true
                    });
                    // An unchanged point returns NoChange before the status is checked below.
                    if (ppr.Value == _ptLocation)
                        return SamplerStatus.NoChange;
                    _ptLocation = ppr.Value;
                    break;
            }

            // Cancel is reported for either step. Any other status, including a null response,
            // returns OK with the point already stored.
            if (ppr.Status == PromptStatus.Cancel)
            {
                return SamplerStatus.Cancel;
            }
            return SamplerStatus.OK;
        }
    }
}
