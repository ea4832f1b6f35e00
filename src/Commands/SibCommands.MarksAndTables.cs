/*
 * Commands that put drafting annotations into the active drawing's current space, pick a linetype
 * from a line-type file, and wrap or unwrap proxy objects. Positional marks and line construction
 * marks are placed through jigs, and a chain leader is built from an MLeader over a repeated drag
 * loop. Basic inscriptions and register tables are cloned from template drawings in a Template
 * folder beside the assembly. The block to clone is chosen by keyword through GetSelectedTable,
 * which reads the DBText descriptions in the template's model space. The creating commands first
 * bring in the template text styles; all but the register table also set up the default layer for
 * their style. The wrapper objects then store their settings through SaveXProp.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;

using Telrarex.Entities;
using Telrarex.Styles;
using Telrarex.Proxies;

using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Entity    = Autodesk.AutoCAD.DatabaseServices.Entity;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using ApplicationException = Autodesk.AutoCAD.Runtime.Exception;
using TransactionManager = Autodesk.AutoCAD.DatabaseServices.TransactionManager;
using Telrarex.Properties;

namespace Telrarex.Commands
{
	public partial class SibCommands
	{
		/// <summary>
		/// Places marks one after another until a drag ends with any status other than OK. Each
		/// placed mark advances the static PositionalMark.PositionalMarkName counter, so the next
		/// jig shows the next name.
		/// </summary>
		[CommandMethod("TELRAREX", "sibPositionalMark", "sibPositionalMark_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Positional Key")]
        public static void CreatePositionalMark()
		{
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // The plane is built from the current UCS origin and axes so that the jig draws in the
            // user's UCS.
            Plane p = new Plane(doc.Database.Ucsorg, doc.Database.Ucsxdir, doc.Database.Ucsydir);

            DWGTemplateManager.Instance.UseTemplateStyles(doc.Database, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(PositionalMark)));

            do
            {
                // The name is read again on every pass so that it picks up the increment made at
                // the end of the previous pass.
                string pmark = PositionalMark.PositionalMarkName.ToString();
                PositionalMarkJig jig = new PositionalMarkJig(doc.Database, pmark, p);
                PromptResult dr = ed.Drag(jig);

                // On a cancel or an empty response the entity from this pass is never appended, so
                // the counter is not advanced.
                if (dr.Status != PromptStatus.OK)
                    break;

                Entity ent = jig.GetEntity();
                PositionalMark pm = new PositionalMark(ent);
                pm.SaveXProp();

                Database dbx = doc.Database;
                TransactionManager tm = dbx.TransactionManager;
                using (Transaction tr = tm.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)tm.GetObject(dbx.CurrentSpaceId, OpenMode.ForWrite, false);
                    btr.AppendEntity(ent);
                    tm.AddNewlyCreatedDBObject(ent, true);
                    PositionalMark.PositionalMarkName++;
                    tr.Commit();
                    // Queues a graphics flush so the committed mark shows while the next drag
                    // starts.
                    dbx.TransactionManager.QueueForGraphicsFlush();
                }
            }
            while (true);
		}

		/// <summary>
		/// Creates one mark for each run of the command, using an annotative MLeader with no
		/// arrowhead, dogleg or landing, and with text attached top-of-top on both sides.
		/// </summary>
		[CommandMethod("TELRAREX", "sibLineConstructionMark", "sibLineConstructionMark_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Line Construction Marking")]
		public static void CreateLineConstructionMark()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			Database db = doc.Database;

			DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(LineConstructionMark)));
			TransactionManager tm = db.TransactionManager;
			using (Transaction tr = tm.StartTransaction())
			{
				MLeader ml = new MLeader();
				ml.SetDatabaseDefaults(db);
				ml.Annotative = AnnotativeStates.True;
			    ml.ArrowSize = 0.0;

				using (MText mt = new MText())
				{
					mt.SetDatabaseDefaults(db);
					ml.MText = mt;
				}

				ml.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
				ml.EnableDogleg = false;
				ml.EnableLanding = false;
				ml.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.LeftLeader);
				ml.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.RightLeader);
			    ml.SetPlane(new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir));

				LineConstructionMark mark = new LineConstructionMark(ml, true);
                // The overall scale is set only while the leader is annotative.
                if (ml.Annotative != AnnotativeStates.False)
                    mark.OverallScale = GetOverallScale(db);

		        mark.LoadDefaultsFromStyle();

		        // Placeholder texts are set after the style defaults are loaded, and the jig shows
		        // these values while the user places the mark.
		        mark.MainText = "1";
                mark.SecondaryText = "2";
                // Properties are saved before the jig so that it starts from the stored state, and
                // saved again at the commit so that changes made during construction are kept.
                mark.SaveXProp();

                LineConstructionMarkJig jig = new LineConstructionMarkJig(mark);
				PromptResult pr = jig.Construct(ed);
				if (pr.Status != PromptStatus.OK)
				{
					// Any status other than OK rolls back everything done in this transaction.
					tr.Abort();
					return;
				}

                mark.SaveXProp();
				tr.Commit();
			}
		}

		/// <summary>
		/// Loads every linetype ("*") from the GOST line-type file, lets the user choose one in the
		/// linetype dialog, and makes the choice current. The linetypeName value "*" also serves as
		/// the marker for "nothing chosen".
		/// </summary>
		[CommandMethod("TELRAREX", "sibGOSTLinetype", "sibGOSTLinetype_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Linetypes by GOST")]
		public static void SelectGOSTLinetype()
		{
			Document document = Application.DocumentManager.MdiActiveDocument;
			Editor ed = document.Editor;
			Database db = document.Database;
			TransactionManager tm = db.TransactionManager;

			const string file = "Russia-GOST_Topo.lin";
            string linetypeName = "*";

			using (Transaction tr = tm.StartTransaction())
			{
				try
				{
					// AutoCAD exceptions raised while loading are ignored, so the dialog still
					// opens with whatever linetypes the drawing already holds.
					db.LoadLineTypeFile(linetypeName, file);
				}
				catch (ApplicationException)
				{
				}

                // select a linetype.
                LinetypeDialog ltype_diag = new LinetypeDialog();
                ltype_diag.IncludeByBlockByLayer = false;
                if (ltype_diag.ShowDialog() == DialogResult.OK)
                {
                    LinetypeTableRecord ltr = (LinetypeTableRecord)tr.GetObject(ltype_diag.Linetype, OpenMode.ForRead);
                    linetypeName = ltr.Name;
                }

                // The first transaction only reads the name of the chosen record, so it is
                // aborted.
                tr.Abort();
			}

            // abort if linetype is not selected.
            if ( linetypeName.Equals("*") ) return;

			// set the current linetype, retrieving it from the
			// already loaded linetype table.
			using (Transaction tr = tm.StartTransaction())
			{
				LinetypeTable lttbl = (LinetypeTable)db.LinetypeTableId.GetObject(OpenMode.ForRead);
				// If the chosen name is not in the table, a second load by that exact name is
				// tried.
				if (!lttbl.Has(linetypeName))
				{
					try
					{
						db.LoadLineTypeFile(linetypeName, file);
					}
					catch (ApplicationException)
					{
					}
				}

				// The table is fetched again after the load. The scan then sets Celtype to the
				// first record whose name matches exactly; with no match the current linetype
				// stays unchanged.
				lttbl = (LinetypeTable)db.LinetypeTableId.GetObject(OpenMode.ForRead);
				foreach (ObjectId ltid in lttbl)
				{
					LinetypeTableRecord ltr = (LinetypeTableRecord)tr.GetObject(ltid, OpenMode.ForRead);
					if (linetypeName.Equals(ltr.Name))
					{
						db.Celtype = ltid;
						break;
					}
				}

				tr.Commit();
			}
		}

		/// <summary>
		/// Runs two phases over one jig. First it collects connection points, until Enter is
		/// pressed with at least one point picked. Then it asks for the text location, and an OK or
		/// Enter there appends the MLeader to the current space and ends the command. A cancel
		/// leaves the loop without appending the leader.
		/// </summary>
		[CommandMethod("TELRAREX", "sibChainLeader", "sibChainLeader_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Chain Leader")]
		public static void CreateChainLeader()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed = doc.Editor;
			Database db = doc.Database;

			DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(ChainLeader)));
			MLeader ml = new MLeader();
			ml.SetDatabaseDefaults(db);
			ml.Annotative = AnnotativeStates.True;

			using (MText mt = new MText())
			{
				mt.SetDatabaseDefaults(db);
				ml.MText = mt;
			}

			// The text height and arrow size are fixed here, before SetToDefault and
			// LoadDefaultsFromStyle run.
			ml.TextHeight		    = 3.5;
			ml.ArrowSize            = 3.0;

			ml.EnableDogleg         = false;	
			ml.EnableLanding        = false;

            ml.SetPlane(new Plane(db.Ucsorg, db.Ucsxdir, db.Ucsydir));

			ChainLeader chain = new ChainLeader(ml);
            chain.SetToDefault();
            chain.LoadDefaultsFromStyle();
            chain.MainText = "1";

            if (ml.Annotative != AnnotativeStates.False)
                chain.OverallScale = GetOverallScale(db);

            chain.SaveXProp();

            ChainLeaderJig jig = new ChainLeaderJig(ml);
			PromptResult pr;

			do
			{
                // The prompt depends on the phase. A rubber band is drawn from the last point only
                // when exactly one point has been picked.
                if( !jig.PointsReady )
                    jig.PromptOptions = new JigPromptPointOptions(Resources.PickConnectionPointsOrUndo, "Undo")
                    {
                        UserInputControls = UserInputControls.NullResponseAccepted,
                        UseBasePoint = jig.GetPointsCount() == 1,
                        BasePoint    = jig.LastPoint
                    };
			    else
			        jig.PromptOptions = new JigPromptPointOptions(Resources.SpecifyTextLocationUndo, "Undo")
                    {
                        UserInputControls = UserInputControls.NullResponseAccepted
                    };

				pr = ed.Drag(jig);
	            // In the text phase either a picked point or Enter finishes the command.
	            if ( jig.PointsReady && (pr.Status == PromptStatus.OK || pr.Status == PromptStatus.None) )
	            {
		            using ( Transaction tr = doc.Database.TransactionManager.StartTransaction() )
		            {
                        ObjectId id = doc.Database.CurrentSpaceId;
                        BlockTableRecord ms = (BlockTableRecord)id.GetObject(OpenMode.ForWrite);
                        ms.AppendEntity(ml);
                        tr.AddNewlyCreatedDBObject(ml, true);
			            tr.Commit();
		            }
		            return;
	            }

                switch ( pr.Status )
				{
					case PromptStatus.OK:
						// In the point phase an OK commits the leader segment just dragged.
						if( !jig.PointsReady )
							jig.CommitLastLeader();
                        break;
					case PromptStatus.Keyword:
                        switch ( pr.StringResult )
						{
							case "ArrowType":
                                break;
							case "Undo":
                                jig.UndoLeader();
                                break;
                            case "Convert":
								ConvertChainLeader();
							    return;
						}
                        break;
                    case PromptStatus.None:
                        // Enter with no points picked keeps the loop in the point phase. With at
                        // least one point it switches to the text phase.
                        if( !jig.PointsReady )
                        {
                            if( jig.GetPointsCount() > 0 )
                                jig.PointsReady = true;
                        }
					break;
				}
			}
			while (pr.Status != PromptStatus.Cancel);
		}

	    public static void ConvertChainLeader()
		{
		}

		/// <summary>
		/// Opens BasicNotes.dwg read-only as a side database, lets the user pick an inscription
		/// type, and asks for an insertion point. The chosen entity is then cloned into the current
		/// space, moved to the current layer, scaled about the point, and wrapped as a
		/// BasicInscription. The fields of that inscription come from the semicolon-separated
		/// description text.
		/// </summary>
		[CommandMethod("TELRAREX", "sibBasicInscription", "sibBasicInscription_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Basic Inscription")]
		public static void CreateBasicInscription()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed	 = doc.Editor;
			Database db  = doc.Database;
            EntityWrapper.InitLayer(doc.Database, StyleManager.GetDefaultStyle(typeof(BasicInscription)));

			double scale = GetOverallScale(db);
            TransactionManager tm = db.TransactionManager;

			string tableDescription;
			using (Database db2 = new Database(false, true))
			{
				string curPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
				String strTemplate = Path.GetDirectoryName(curPath) + "\\Template\\BasicNotes.dwg";

				// The file is opened with shared read access and code-page conversion allowed,
				// using an empty password.
				db2.ReadDwgFile(strTemplate, FileShare.Read, true, "");

				TransactionManager tm2 = db2.TransactionManager;
                using (Transaction tr2 = tm2.StartTransaction())
				{
                    DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
					BlockTable btbl = (BlockTable)tr2.GetObject(db2.BlockTableId, OpenMode.ForRead, false);
					BlockTableRecord btr = (BlockTableRecord)tr2.GetObject(btbl[BlockTableRecord.ModelSpace], OpenMode.ForRead, false);
					ObjectId id = GetSelectedTable(ed, btr, out tableDescription);
					if (!id.IsNull)
					{

                        PromptPointOptions ppo = new PromptPointOptions(Telrarex.Properties.Resources.EnterInsertionPoint);
						// Enter is allowed at this prompt, but only an OK status inserts anything,
						// so Enter quietly ends the command.
						ppo.AllowNone = true;
						PromptPointResult ppr = ed.GetPoint(ppo);

						if (ppr.Status == PromptStatus.OK)
						{
							// draw table.

							string[] ar = tableDescription.Split(new char[] { ';' });

							IdMapping idMap = new IdMapping();
							ObjectIdCollection idc = new ObjectIdCollection();
							idc.Add(id);

                            using (Transaction tr = tm.StartTransaction())
							{

								// DuplicateRecordCloning.Ignore keeps the drawing's own styles and
								// layers when the template has records with the same names.
								db2.WblockCloneObjects(idc, db.CurrentSpaceId, idMap, DuplicateRecordCloning.Ignore, false);

								// The mapping turns the template id into the id of the clone in
								// the current drawing.
								IdPair ip = idMap.Lookup(id);
								ObjectId newId = ip.Value;
                                
								Entity dbo = (Entity)tr.GetObject(newId, OpenMode.ForWrite);
                                dbo.LayerId = db.Clayer;
								// Scaling about the picked point keeps that point fixed. For
								// example, with a scale of 100 a 2-unit template element becomes
								// 200 units.
								dbo.TransformBy(Matrix3d.Scaling(scale, ppr.Value));

                                var bi = new BasicInscription(dbo);
                                bi.SetToDefault();
                                bi.LoadDefaultsFromStyle();
                                // A description such as "Title;1;3" gives the type "Title" and
                                // anchor values 1 and 3. The description needs at least three
                                // fields, with integers in the second and third, or the indexing
                                // and int.Parse throw.
                                bi.InscriptionType = ar[0];
                                bi.BasePoint       = (BasicInscriptionAnchorType)int.Parse(ar[1]);
                                bi.AttachmentPoint = (BasicInscriptionAnchorType)int.Parse(ar[2]);

                                bi.Position = ppr.Value;
								bi.SaveXProp();
                                
                                tr.Commit();
								
							}
							
						}
						
					}
		            
					tr2.Commit();

					
					
				}
			}

            
		}

		/// <summary>
		/// Follows the same flow as the basic inscription, but with TableNotes.dwg and no wrapper.
		/// </summary>
		[CommandMethod("TELRAREX", "sibRegisterTable", "sibRegisterTable_id", CommandFlags.Modal, null, "SPDSExtension.chm", "Html\\Additional Tables")]
		public static void InsertRegisterTable()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			Editor ed	 = doc.Editor;
			Database db  = doc.Database;

			double scale = GetOverallScale(db);
            TransactionManager tm = db.TransactionManager;

			string tname;
			using (Database db2 = new Database(false, true))
			{
				string curPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

				String strTemplate = Path.GetDirectoryName(curPath) + "\\Template\\TableNotes.dwg";

				db2.ReadDwgFile(strTemplate, FileShare.Read, true, "");

				TransactionManager tm2 = db2.TransactionManager;
                using (Transaction tr2 = tm2.StartTransaction())
				{
                    DWGTemplateManager.Instance.UseTemplateStyles(db, DWGStyleType.TextStyle, "*");
					BlockTable btbl = (BlockTable)tr2.GetObject(db2.BlockTableId, OpenMode.ForRead, false);
					BlockTableRecord btr = (BlockTableRecord)tr2.GetObject(btbl[BlockTableRecord.ModelSpace], OpenMode.ForRead, false);
					ObjectId id = GetSelectedTable(ed, btr, out tname);
					if (!id.IsNull)
					{
						PromptPointOptions ppo = new PromptPointOptions(Telrarex.Properties.Resources.EnterInsertionPoint);
						PromptPointResult ppr = ed.GetPoint(ppo);

						if (ppr.Status == PromptStatus.OK)
						{
							// draw table.

							IdMapping idMap = new IdMapping();
							ObjectIdCollection idc = new ObjectIdCollection();
							idc.Add(id);

                            using (Transaction tr = tm.StartTransaction())
							{

								db2.WblockCloneObjects(idc, db.CurrentSpaceId, idMap, DuplicateRecordCloning.Ignore, false);

								IdPair ip = idMap.Lookup(id);
								ObjectId newId = ip.Value;

								// If the clone is not a Table, it stays in the current space
								// exactly as cloned: not moved to the current layer, not scaled
								// and not positioned.
								Table dbo = tr.GetObject(newId, OpenMode.ForWrite) as Table;

								if (dbo != null)
								{
									dbo.LayerId = db.Clayer;
									dbo.TransformBy(Matrix3d.Scaling(scale, ppr.Value));
									// The position is set after scaling so that the table ends
									// exactly at the picked point.
									dbo.Position = ppr.Value;
								}
								tr.Commit();
								
							}
							
						}
						
					}
		            
					tr2.Commit();

					
					
				}
			}

            
		}

        /// <summary>
        /// Lists each DBText in the template's model space as a two-digit keyword labelled by the
        /// text before its first ';'. The function returns the entity that follows the chosen text
        /// in enumeration order, and gives the full text as the description.
        /// </summary>
        private static ObjectId GetSelectedTable(Editor ed, BlockTableRecord sourceModel, out string strDescription)
        {
			ObjectId id;
			List<string> lst = new List<string>();
			List<int> lsti = new List<int>();
			BlockTableRecordEnumerator btre = sourceModel.GetEnumerator();
			int i = 0;
			while (btre.MoveNext())
			{
				DBText t = btre.Current.GetObject(OpenMode.ForRead) as DBText;
				if (t != null)
				{
					// lsti records the enumeration index of each text, so that the entity after it
					// can be found again once the user has chosen.
					lst.Add(t.TextString);
					lsti.Add(i);
				}
				i++;
			}
			string s = "[";
			string keywords = "";
			for (int j = 1; j <= lst.Count; j++)
			{
				// Every DBText must contain ';', because IndexOf returns -1 otherwise and
				// Substring throws.
				string label = lst[j-1].Substring(0, lst[j-1].IndexOf(";"));
				if (j > 1)
				{
					s += "/";
					keywords += " ";
				}
				// D2 pads the number to two digits, so 1 becomes "01". With DBTexts at indexes 0
				// and 2 labelled A and B, the prompt ends with "[01=A/02=B]: " and the keywords
				// are "01 02".
				keywords += j.ToString("D2");
				s += j.ToString("D2") + "=" + label;
			}
			s += "]: ";


            PromptKeywordOptions opt = new PromptKeywordOptions(Telrarex.Properties.Resources.SpecifyInscriptionType + s, keywords);
            PromptResult pr = ed.GetKeywords(opt);

			if (pr.Status == PromptStatus.OK)
			{
				// Choosing "02" in that example gives lsti[1] = 2 and i = 3. After Reset, the
				// first MoveNext reaches index 0 and three more reach index 3, which is the entity
				// right after the chosen text.
				i = lsti[int.Parse(pr.StringResult)-1]+1;
				btre.Reset();
				btre.MoveNext();
				for (int j = 0; j < i; j++)
					btre.MoveNext();

				id = btre.Current;

				strDescription = lst[int.Parse(pr.StringResult) - 1];
			}
			else
			{
				// A null id tells both callers to skip insertion.
				id = ObjectId.Null;
				strDescription = string.Empty;
			}

			return id;
        }


		/// <summary>
		/// When the engine is unavailable the message is written, but WrapAll is still called and
		/// its result is reported.
		/// </summary>
		[CommandMethod("TELRAREX", "sibWrapAll", CommandFlags.Modal)]
		public static void WrapAllProxies()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;

			if (!ProxyEngine.IsAvailable)
				doc.Editor.WriteMessage("\nSPDSExt proxy wrapping is not available.\n");

			bool res = ProxyEngine.WrapAll(doc.Database);
			doc.Editor.WriteMessage(res ? "\nOK\n" : "\nFailed.\n");
		}

		/// <summary>
		/// Follows the same flow as the wrap command, using UnwrapAll.
		/// </summary>
		[CommandMethod("TELRAREX", "sibUnWrapAll", CommandFlags.Modal)]
		public static void UnWrapAllProxies()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;

			if (!ProxyEngine.IsAvailable)
				doc.Editor.WriteMessage("\nSPDSExt proxy wrapping is not available.\n");

			bool res = ProxyEngine.UnwrapAll(doc.Database);
			doc.Editor.WriteMessage(res ? "\nOK\n" : "\nFailed.\n");
		}
    }
}
