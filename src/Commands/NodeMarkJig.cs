/*
 * Lets the user drag a mark with no visible leader line, showing a name line above a sheet line,
 * and pick where it goes. The constructor builds and configures the MLeader owned by the base jig,
 * then wraps it in a NodeMark to apply scale and style defaults and save them with SaveXProp. On
 * each cursor move the jig calls Sampler to read a point, and when Sampler returns OK it calls
 * Update to store that point through a new NodeMark wrapper.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Properties;

namespace Telrarex.Commands
{
    class NodeMarkJig : EntityJig
    {
        Point3d m_ptPosition;
        public NodeMarkJig(Database db, string strName, string strSheet, Plane plane) : base(new MLeader())
        {
            MLeader markLead = (MLeader)Entity;
            markLead.SetDatabaseDefaults();
            markLead.Annotative = AnnotativeStates.True;

            MText mtext = new MText();
            mtext.SetDatabaseDefaults();
            // The name and the sheet become two lines of one MText, separated by the MText
            // line-break code.
            mtext.Contents = strName + MText.LineBreak.ToUpper() + strSheet;

            // No leader line is drawn, and the dogleg and landing are switched off below, so only
            // the text marks the position.
            markLead.LeaderLineType = LeaderType.InVisibleLeader;
            markLead.MText = mtext;

            markLead.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;

            markLead.EnableDogleg = false;
            markLead.EnableLanding = false;

            // Both leader directions get the same top-of-top attachment, so the text sits the same
            // way whichever side a leader would take.
            markLead.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.LeftLeader); // Left
            markLead.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.RightLeader); // Right

            // The mark is set up in plane coordinates and then moved onto the given plane in world
            // coordinates.
            markLead.TransformBy(Matrix3d.PlaneToWorld(plane));
            Telrarex.Entities.NodeMark nodeMark = new Telrarex.Entities.NodeMark(markLead);

            // Only an annotative mark takes the drawing's overall scale, and it does so before the
            // style defaults are loaded and saved.
            if (markLead.Annotative != AnnotativeStates.False)
            {
                nodeMark.OverallScale = SibCommands.GetOverallScale(db);
            }

            nodeMark.LoadDefaultsFromStyle();
            nodeMark.SaveXProp();
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions jopts = new JigPromptPointOptions();
            jopts.UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted;
            jopts.Message = Resources.SpecifyMarkPosition;
            PromptPointResult res = prompts.AcquirePoint(jopts);
            // An unchanged point returns NoChange, so the jig skips Update and the redraw for that
            // move.
            if (m_ptPosition.IsEqualTo(res.Value))
            {
                return SamplerStatus.NoChange;
            }
            m_ptPosition = res.Value;

            if (res.Status == PromptStatus.Cancel)
            {
                return SamplerStatus.Cancel;
            }

            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            try
            {
                // A new wrapper over the jig's entity receives the last sampled point and saves
                // it; any exception makes Update return false.
                Telrarex.Entities.NodeMark nodeMark = new Telrarex.Entities.NodeMark(Entity);
                nodeMark.MarkPosition = m_ptPosition;
                nodeMark.SaveXProp();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Use with great caution!
        /// The only correct way to use it is to immediately TransferComponentsTo
        /// and the invoke HardJigExit
        /// </summary>
        public Entity GetEntity()
        {
            return this.Entity;
        }
    }
}
