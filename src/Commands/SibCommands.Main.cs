/*
 * Defines the Telrarex AutoCAD commands (group TELRAREX) that create SPDS annotation entities in
 * the active document, plus a few developer and style tools. Each creation command does the same
 * steps in order. It first prepares the layer from the entity type's default style. It then
 * prompts or drags to collect geometry and wraps a native entity (MLeader or polyline) in a
 * Telrarex entity object. It loads that object's style defaults, stores its properties with
 * SaveXProp, and commits the native entity to the current space. GetOverallScale turns the current
 * annotation scale into the OverallScale multiplier that each creation command passes to its
 * wrapper. The leader, weld leg and revision mark commands loop, so the user can place several
 * objects until a prompt is cancelled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Telrarex.Entities;
using Telrarex.Helpers;
using Telrarex.Properties;
using Telrarex.Styles;
using Telrarex.UI;
using TransactionManager = Autodesk.AutoCAD.DatabaseServices.TransactionManager;

namespace Telrarex.Commands
{
	#pragma warning disable CS0169
	[SuppressMessage ("ReSharper", "UnusedMember.Local"), SuppressMessage ("ReSharper", "UnusedMember.Global")]
	public partial class SibCommands
	{
		#region Static fields

		#endregion

		#region Telrarex command methods

		#region Developer commands

		[CommandMethod ("TELRAREX", "sibToggleOverrule", "sibToggleOverrule_id", CommandFlags.Modal)]
		public static void ToggleOverrule()
		{
			// Overrule.Overruling switches all registered overrules on or off at once, and the
			// Regen below redraws the drawing so the new state shows immediately.
			Overrule.Overruling = !Overrule.Overruling;
			Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage ("\n*** Overrule is now " + Overrule.Overruling + " ***\n");
			Application.DocumentManager.MdiActiveDocument.Editor.Regen ();
		}

		[CommandMethod ("TELRAREX", "sibNotImplementedYet", "sibNotImplementedYet_id", CommandFlags.Modal)]
		public static void NotImplementedYet()
		{
			Application.ShowAlertDialog ("This command is not implemented yet.");
		}

		#endregion

		#region Entity commands

		/// <summary>
		/// Utility method: get current annotation scale factor
		/// </summary>
		/// <param name="db"></param>
		/// <returns></returns>
		internal static double GetOverallScale(Database db)
		{
			// Default multiplier used when no annotation scale is current or its Scale is not
			// positive.
			double overallScale = 1.0;

			ObjectContextCollection contextCollection = db.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
			AnnotationScale scale = contextCollection.CurrentContext as AnnotationScale;

			// The epsilon check prevents division by zero. For example, a 1:100 annotation scale
			// has Scale 0.01, so the overall scale becomes 1/0.01 = 100.
			if (scale != null && scale.Scale > double.Epsilon)
			{
				overallScale = 1.0/scale.Scale;
			}

			return overallScale;
		}

		[CommandMethod ("TELRAREX", "sibPositionalLeader", "sibPositionalLeader_id", CommandFlags.Modal,
			HelpFileName = "SPDSExtension.chm", HelpTopic = "Html\\Positional Leader")]
		public static void CreatePositionalLeader()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			Database db = doc.Database;

			// update styles
			DWGTemplateManager.Instance.UseTemplateStyles (db, DWGStyleType.TextStyle, "*");
			// The layer from the default PositionalLeader style is set up before any leader is
			// built, so every leader in the loop below can use it.
			EntityWrapper.InitLayer (doc.Database, StyleManager.GetDefaultStyle (typeof (PositionalLeader)));

			// Each pass builds a new MLeader, so a cancelled or converted placement never reuses a
			// half-configured leader.
			while (true)
			{
				// create MLeader object
				MLeader leaderMain = new MLeader ();
				leaderMain.SetDatabaseDefaults (db);
				leaderMain.Annotative = AnnotativeStates.True;

				// The MText here only supplies database defaults for the leader's text, and the
				// using block disposes it as soon as it has been assigned.
				using (MText text = new MText ())
				{
					text.SetDatabaseDefaults (db);
					leaderMain.MText = text;
				}

				leaderMain.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
				leaderMain.EnableDogleg = false;
				leaderMain.EnableLanding = false;
				// The same top-of-top attachment is set for both left and right leaders, so the
				// text attaches the same way whichever side the user drags to.
				leaderMain.SetTextAttachmentType (TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.LeftLeader);
				leaderMain.SetTextAttachmentType (TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.RightLeader);

				// initialize leader object (SPDS specific)
				leaderMain.SetPlane (new Plane (db.Ucsorg, db.Ucsxdir, db.Ucsydir));

				PositionalLeader leader = new PositionalLeader(leaderMain);
				// Annotative was set to True above, so this branch runs on every pass and the
				// leader always takes the current annotation scale.
				if (leaderMain.Annotative != AnnotativeStates.False)
				{
					leader.OverallScale = GetOverallScale (db);
				}
				// Style defaults are loaded first; MainText is then set to "1", and SaveXProp
				// stores that value on the leader before the jig starts.
				leader.LoadDefaultsFromStyle();
				leader.MainText = @"1";
				leader.SaveXProp();

				// create jig
				PositionalLeaderJig jig = new PositionalLeaderJig (leaderMain)
				{
					PromptOptions = new JigPromptPointOptions (Resources.PickConnectionPoint)
					{
						UserInputControls = UserInputControls.NullResponseAccepted
					}
				};
				PromptResult res = ed.Drag(jig);
				// Any status other than OK or Keyword, including a null response, ends the command
				// without adding the leader.
				if ((res.Status != PromptStatus.OK) && (res.Status != PromptStatus.Keyword))
				{
					return;
				}

				switch (res.Status)
				{
					case PromptStatus.OK:
						{
							// commit last leader position (specify)
							jig.CommitLastLeader ();
						}
						break;
					case PromptStatus.Keyword:
						{
							// The "Convert" keyword runs ConvertPositionalLeader and restarts the
							// loop, so this pass's leader is never added to the drawing. Any other
							// keyword falls through to the text-location prompt.
							if (res.StringResult == "Convert")
							{
								ConvertPositionalLeader();
								continue;
							}
						}
						break;
				}

				// The second drag rubber-bands from the connection point that the first drag
				// committed.
				jig.PromptOptions = new JigPromptPointOptions (Resources.SpecifyTextLocation)
				{
					UserInputControls = UserInputControls.NullResponseAccepted,
					UseBasePoint = true,
					BasePoint = jig.LastPoint
				};
				res = ed.Drag(jig);

				// Only an OK result adds the leader; any other result ends the whole command.
				if (res.Status == PromptStatus.OK)
				{
					// add entity to drawing
					using (Transaction t = db.TransactionManager.StartTransaction ())
					{
						BlockTableRecord block = (BlockTableRecord)t.GetObject (db.CurrentSpaceId, OpenMode.ForWrite);

						block.AppendEntity (leaderMain);
						t.AddNewlyCreatedDBObject (leaderMain, true);
						t.Commit ();

						// Queuing a graphics flush shows the committed leader while the loop
						// prompts for the next one.
						db.TransactionManager.QueueForGraphicsFlush();
					}
				}
				else
				{
					return;
				}
			}
		}

		public static void ConvertPositionalLeader()
		{
		}

		[CommandMethod ("TELRAREX", "sibEndMarker", "sibEndMarker_id", CommandFlags.Modal,
			HelpFileName="SPDSExtension.chm", HelpTopic="Html\\Final Markers")]
		public static void CreateEndMarker()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			Database db = doc.Database;

			EntityWrapper.InitLayer (doc.Database, StyleManager.GetDefaultStyle (typeof (EndMarker)));

			double overallScale = GetOverallScale (db);

			// One transaction spans both the selection loop and the marker creation, so the
			// polyline opened ForWrite stays open until Commit. Returning early disposes the
			// transaction without committing.
			using (Transaction t = doc.TransactionManager.StartTransaction())
			{
				PromptEntityOptions peo = new PromptEntityOptions (Resources.SelectPolylineOrLine);
				peo.AllowNone = false;
				Polyline polyline = null;

				while (true)
				{
					PromptEntityResult res = ed.GetEntity (peo);
					if (res.Status != PromptStatus.OK)
					{
						return;
					}

					// Only a Polyline ends the loop; any other entity prints a message and the
					// user is prompted again.
					polyline = res.ObjectId.GetObject (OpenMode.ForWrite) as Polyline;
					if (polyline != null)
					{
						break;
					}

					doc.Editor.WriteMessage(Resources.SelectedObjectIsNotPolyline);
				}

				// The end marker wraps the selected existing polyline rather than a new entity,
				// and SaveXProp writes onto that polyline, which is why it was opened ForWrite.
				EndMarker endMarker = new EndMarker (polyline) {OverallScale = overallScale};
				endMarker.LoadDefaultsFromStyle();
				endMarker.SaveXProp ();

				t.Commit();
			}
		}

		#endregion

		#region Document commands

		[CommandMethod ("TELRAREX", "sibAllocationRange", "sibAllocationRange_id", CommandFlags.Modal,
			HelpFileName="SPDSExtension.chm", HelpTopic="Html\\Allocation Range")]
		public static void CreateAllocationRange()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			Database db = doc.Database;

			double overallScale = GetOverallScale (db);
			// This UCS plane is used both to check that the curve is coplanar and to place the
			// picked point before the closest-point search.
			Plane plane = new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir);

			EntityWrapper.InitLayer (doc.Database, StyleManager.GetDefaultStyle (typeof (AllocationRange)));

			using (Transaction t = doc.TransactionManager.StartTransaction())
			{
				PromptEntityOptions peo = new PromptEntityOptions (Resources.SelectObject);
				peo.AllowNone = false;
				PromptEntityResult res = ed.GetEntity (peo);
				if (res.Status != PromptStatus.OK)
				{
					return;
				}

				Curve curve = res.ObjectId.GetObject (OpenMode.ForRead) as Curve;
				if (curve == null)
				{
					return;
				}
				// The curve must be planar and lie in the current UCS plane; otherwise a message
				// is shown and nothing is created.
				if (!curve.IsPlanar || !curve.GetPlane().IsCoplanarTo(plane))
				{
					ed.WriteMessage (Resources.EntityIsLocatedOnDifferentPlane);
					return;
				}

				// get closest point
				Point3d cp = curve.GetClosestPointTo (
					new Point3d (plane, new Point2d (res.PickedPoint.X, res.PickedPoint.Y)), false);

				// calculate direction
				Vector3d vx = curve.GetFirstDerivative (cp).GetNormal();
				// vx is the unit tangent at the closest point, and vy turns it a quarter turn
				// about the plane normal. For example, tangent (1,0,0) with normal (0,0,1) gives
				// vy (0,1,0).
				Vector3d vy = vx.RotateBy (Math.PI / 2, plane.Normal);

				// create and run jig
				AllocationRangeJig jig = new AllocationRangeJig (cp, vy, plane, overallScale);

				// + step 0 - set scale
				jig.Step = 0;
				// Two jig steps run in sequence (Step 0, then Step 1); cancelling either one
				// returns without committing, so nothing is added.
				PromptResult tmpRes = Application.DocumentManager.MdiActiveDocument.Editor.Drag(jig);
				if (tmpRes.Status != PromptStatus.OK)
				{
					return;
				}

				// + step 1 - set overall scale
				jig.Step = 1;
				tmpRes = Application.DocumentManager.MdiActiveDocument.Editor.Drag(jig);
				if (tmpRes.Status != PromptStatus.OK)
				{
					return;
				}

				// save changes, add to drawing
				Entity e = jig.GetBaseEntity();
				AllocationRange allocRange = jig.GetAllocationRange(e);
				BlockTableRecord block = (BlockTableRecord)t.GetObject (db.CurrentSpaceId, OpenMode.ForWrite);
				block.AppendEntity (e);
				t.AddNewlyCreatedDBObject (e, true);
				allocRange.SaveXProp();
				t.Commit();
			}
		}

		[CommandMethod ("TELRAREX", "sibWeldLeg", "sibWeldLeg_id", CommandFlags.Modal,
			HelpFileName="SPDSExtension.chm", HelpTopic="Html\\Weld Leg")]
		public static void CreateWeldLeg()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			Database db = doc.Database;

			PromptEntityOptions peo = new PromptEntityOptions (Resources.SelectFirstEdge);
			peo.AllowNone = false;
			peo.SetRejectMessage (Resources.EntityIsNotLinear);
			// Passing false allows Curve and all of its subclasses. Other picks are refused with
			// the reject message and the prompt repeats.
			peo.AddAllowedClass (typeof (Curve), false);

			// This plane uses the UCS origin and the normal from the cross product of the UCS X
			// and Y axes.
			Plane plane = new Plane(db.Ucsorg, db.Ucsxdir.CrossProduct(db.Ucsydir));

			EntityWrapper.InitLayer (doc.Database, StyleManager.GetDefaultStyle (typeof (WeldLeg)));

			double overallScale = GetOverallScale (db);

			while (true)
			{
				// The message is reset on each pass because it is changed to the second-edge
				// prompt further down.
				peo.Message = Resources.SelectFirstEdge;
				PromptEntityResult res = ed.GetEntity(peo);
				if (res.Status != PromptStatus.OK)
				{
					return;
				}

				TransactionManager tm = db.TransactionManager;
				// Each weld leg gets its own transaction, so legs already placed stay committed
				// when a later pass stops.
				using (Transaction t = tm.StartTransaction())
				{
					DBObject edgeObject = tm.GetObject(res.ObjectId, OpenMode.ForRead, false);
					Point3d pickPoint = res.PickedPoint;
					// The picked X,Y on the UCS plane is converted onto the edge entity's own
					// plane before the straight segment under the pick is looked up.
					Point3d pickPoint1 = PolylineHelper.Convert2dPointToPlane (
							new Point2d (pickPoint.X, res.PickedPoint.Y), plane, (edgeObject as Entity).GetPlane ());

					Line line1 = PolylineHelper.GetLineSegmentAtPickedPoint (t, edgeObject, pickPoint1);
					// A null result means no straight segment was found at the pick. The
					// transaction is committed and the loop ends, which ends the command.
					if (line1 == null)
					{
						ed.WriteMessage (Resources.EntityIsNotLinear);
						t.Commit();
						break;
					}

					peo.Message = Resources.SelectSecondEdge;
					res = ed.GetEntity(peo);
					if (res.Status == PromptStatus.OK)
					{
						edgeObject = tm.GetObject(res.ObjectId, OpenMode.ForRead, false);
						pickPoint = res.PickedPoint;
						Point3d pickPoint2 = PolylineHelper.Convert2dPointToPlane (
							new Point2d (pickPoint.X, res.PickedPoint.Y), plane, (edgeObject as Entity).GetPlane ());
						Line line2 = PolylineHelper.GetLineSegmentAtPickedPoint (t, edgeObject, pickPoint2);
						if (line2 == null)
						{
							ed.WriteMessage (Resources.EntityIsNotLinear);
							t.Commit();
							break;
						}

						Polyline weldLegPolyline = WeldLeg.CreatePolylineForWeldLeg (line1, line2, pickPoint1, pickPoint2);
						// A null result means the two segments cannot form a weld leg, so the
						// command stops with a message.
						if (weldLegPolyline == null)
						{
							ed.WriteMessage (Resources.CannotCreateWeldLeg);
							t.Commit();
							break;
						}
						// The polyline is added to the current space first; then it is wrapped,
						// given style defaults and the overall scale, and its properties are
						// saved.
						BlockTableRecord currentSpace = (BlockTableRecord) tm.GetObject (db.CurrentSpaceId, OpenMode.ForWrite, false);
						currentSpace.AppendEntity(weldLegPolyline);
						tm.AddNewlyCreatedDBObject(weldLegPolyline, true);

						WeldLeg weldLeg = new WeldLeg (weldLegPolyline) {OverallScale = overallScale};
						weldLeg.LoadDefaultsFromStyle();
						weldLeg.SaveXProp();
						// The temporary segment lines are disposed once the weld leg polyline has
						// been built from them.
						line2.Dispose ();
					}
					else
					{
						// Cancelling the second-edge prompt commits the empty transaction and ends
						// the command.
						t.Commit();
						break;
					}
					line1.Dispose ();
					t.Commit();
					db.TransactionManager.QueueForGraphicsFlush();
				}
			}
		}

		#endregion

		#region Settings/tools commands

		/// <summary>
		/// Clear unused styles in current Database.
		/// </summary>
		[CommandMethod ("TELRAREX", "sibPurgeStyles", "sibPurgeStyles_id", CommandFlags.Modal)]
		public static void PurgeStyles ()
		{
			// The command does nothing when no StyleDBManager instance exists.
			if (StyleDBManager.Instance != null)
			{
				StyleDBManager.Instance.PurgeUnusedStyles (Application.DocumentManager.MdiActiveDocument.Database);
			}
		}

		#endregion

		#region Supporting commands (Styles commands)

		[CommandMethod ("TELRAREX", "sibStyles", "sibStyles_id", CommandFlags.Modal,
			HelpFileName="SPDSExtension.chm", HelpTopic="Html\\Style Editor")]
		public static void StylesForm ()
		{
			try
			{
				// Styles are reloaded before the form opens. The form is reused unless it has been
				// disposed, and its tree is refreshed before it is shown modally.
				StyleDBManager.Instance.LoadStyles(true);
				if (_stylesForm == null || _stylesForm.IsDisposed)
				{
					_stylesForm = new StylesForm ();
				}
				_stylesForm.Control.UpdateTree ();
				_stylesForm.ShowDialog ();
			}
			catch (System.Exception)
			{
			}
		}

		#endregion

		#region Revision marker methods

		[CommandMethod ("TELRAREX", "sibRevisionMark", "sibRevisionMark_id", CommandFlags.Modal,
			HelpFileName="SPDSExtension.chm", HelpTopic="Html\\Revision Marker")]
		public static void CreateRevisionMark ()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			Database db = doc.Database;

			// update styles
			DWGTemplateManager.Instance.UseTemplateStyles (db, DWGStyleType.TextStyle, "*");

			EntityWrapper.InitLayer (doc.Database, StyleManager.GetDefaultStyle (typeof (RevisionMark)));

			Plane plane = new Plane(doc.Database.Ucsorg, doc.Database.Ucsxdir, doc.Database.Ucsydir);

			while (true)
			{
				// Each pass creates a new jig with the current RevisionMarkName, so every mark
				// gets the name in effect at that moment.
				RevisionMarkJig jig = new RevisionMarkJig (db, RevisionMark.RevisionMarkName, plane);

				PromptResult res = ed.Drag(jig);

				if (res.Status != PromptStatus.OK)
				{
					break;
				}

				// new step
				jig.Step = 1;
				res = ed.Drag(jig);
				if (res.Status != PromptStatus.OK)
				{
					break;
				}

				RevisionMark mark = jig.GetEntity();
				MLeader entity = mark.BaseEntity;
				// Unlike the other commands, SaveXProp runs here before the leader is appended to
				// the database.
				mark.SaveXProp ();
				TransactionManager tm = db.TransactionManager;
				using (Transaction t = tm.StartTransaction())
				{
					BlockTableRecord block = (BlockTableRecord) tm.GetObject (db.CurrentSpaceId, OpenMode.ForWrite, false);
					block.AppendEntity (entity);
					tm.AddNewlyCreatedDBObject (entity, true);
					// The name is advanced only after a mark has been appended, so cancelled
					// placements do not use up a name.
					RevisionMark.IncrementRevisionMarkName ();
					t.Commit ();
					db.TransactionManager.QueueForGraphicsFlush();
				}
			}
		}
		#endregion

		#region Entity methods (Native)
		[DllImport ("acad.exe", CallingConvention = CallingConvention.StdCall, EntryPoint = "?acedEditMTextInteractive@@YAHPEAVAcDbMText@@_N1@Z")]
		private static extern int acedEditMTextInteractive (IntPtr pMText, bool bUseNewUI, bool bAllowTabs);
		#endregion

		#endregion
	}
	#pragma warning restore CS0169
}
