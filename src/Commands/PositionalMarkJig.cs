/*
 * Drags a new annotative, leaderless MLeader label to a point picked by the user. The constructor
 * builds the MLeader with the given text and moves it from the supplied plane into world
 * coordinates. It then stores the drawing's scale and the style defaults through a PositionalMark
 * wrapper. Sampler reads cursor points, and Update writes each accepted point back into the entity
 * through a new wrapper, so the properties saved by the wrapper are the state shared between
 * calls.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Ent = Autodesk.AutoCAD.DatabaseServices.Entity;

using Telrarex.Entities;
using Telrarex.Properties;

namespace Telrarex.Commands
{
	// special jig for MLeaders
	class PositionalMarkJig : EntityJig
	{
		/// <summary>
		/// Last sampled point. It starts at the origin, so a first cursor reading exactly at the
		/// origin is reported as no change.
		/// </summary>
		private Point3d m_ptPosition;

		public PositionalMarkJig(Database db, string strName, Plane plane) : base(new MLeader())
		{
			MLeader pML = (MLeader)Entity;
			pML.SetDatabaseDefaults();
			pML.Annotative = AnnotativeStates.True;

			MText txt = new MText();
			txt.SetDatabaseDefaults();
			txt.Contents = strName;
			pML.MText = txt;

			pML.LeaderLineType = LeaderType.InVisibleLeader;
			pML.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
			pML.EnableDogleg = false;
			pML.EnableLanding = false;
			pML.SetTextAttachmentType(
				TextAttachmentType.AttachmentTopOfTop,
				LeaderDirectionType.LeftLeader);
			pML.SetTextAttachmentType(
				TextAttachmentType.AttachmentTopOfTop,
				LeaderDirectionType.RightLeader);

			// The label is built in plane coordinates and then mapped into world space, so it lies
			// in the caller's plane.
			pML.TransformBy(Matrix3d.PlaneToWorld(plane));

			PositionalMark wrapper = new PositionalMark(pML);
			if (pML.Annotative != AnnotativeStates.NotApplicable)
				wrapper.OverallScale = SibCommands.GetOverallScale(db);
			wrapper.LoadDefaultsFromStyle();
			wrapper.SaveXProp();
		}

		protected override SamplerStatus Sampler(JigPrompts prompts)
		{
			JigPromptPointOptions jigOpts = new JigPromptPointOptions();
			jigOpts.UserInputControls = (
				UserInputControls.Accept3dCoordinates |
				UserInputControls.GovernedByOrthoMode);
			jigOpts.Message = Resources.SpecifyMarkPosition;
			PromptPointResult res = prompts.AcquirePoint(jigOpts);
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
				new PositionalMark(Entity) {
					MarkPosition = m_ptPosition
				}.SaveXProp();
			}
			catch (System.Exception)
			{
				// Returning false tells the jig that the entity was not redrawn for this sample.
				return false;
			}
			return true;
		}
		public Ent GetEntity()
		{
			return Entity;
		}
	}
}
