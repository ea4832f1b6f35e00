/*
 * Implements three AutoCAD commands: placing level marks, opening the help file, and inserting a
 * drawing sheet format with optional title-block tables. The level-mark command loops between two
 * modes, picking a base point to create a new mark or picking an existing mark's MLeader to start
 * a new one from it, and it switches modes through prompt keywords. Both modes run the same
 * two-step LevelMarkJig drag and then append the jig's entity to the current space in a
 * transaction. The format command first collects sheet parameters through nested keyword prompts
 * and then creates the Format. It then repeatedly clones tables from a template drawing into the
 * active drawing, positioned at the format's inner corners.
 */
using System;

using System.Windows.Forms;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

using Telrarex.Entities;
using Telrarex.Styles;

using System.Reflection;

#pragma warning disable 1700
namespace Telrarex.Commands
{
    public partial class SibCommands
    {
        [CommandMethod("TELRAREX","sibLevelMark", "sibLevelMark_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Level Mark")]
        public static void CreateLevelMark()
        {
            Document document 	= Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor editor 		= document.Editor;
            Database database 	= document.Database;
            Plane ucsPlane = new Plane(database.Ucsorg, database.Ucsxdir, database.Ucsydir);

            double overallScale = GetOverallScale(database);

            bool mode_create = true;

            // Measurement scale defaults to 0.001 for any unit other than meters (1) or
            // centimeters (0.01), so a drawing in centimeters passes 0.01 to the jig.
            double scale = 0.001;
            if (database.Insunits == UnitsValue.Meters) scale = 1;
            if (database.Insunits == UnitsValue.Centimeters) scale = 0.01;
            // `loop` is never cleared; the command ends only through the break and return
            // statements below.
            bool loop = true;
            while (loop)
            {
                if (mode_create)
                {
                    // AllowNone lets Enter return PromptStatus.None, which matches no branch
                    // below, so the loop simply prompts again; the "Select" keyword switches to
                    // picking an existing mark.
                    PromptPointOptions ppo = new PromptPointOptions(Telrarex.Properties.Resources.EnterBasePointOrSelect, "Select");
                    ppo.AllowNone = true;
                    PromptPointResult ppr = editor.GetPoint(ppo);

   
                    if (ppr.Status == PromptStatus.Cancel)
                    {
                        break;
                    }

                    // Runs for both a picked point and a keyword, so template text styles and the
                    // default level-mark layer are prepared before any jig draws an entity.
                    DWGTemplateManager.Instance.UseTemplateStyles(database, DWGStyleType.TextStyle, "*");
                    EntityWrapper.InitLayer(document.Database, StyleManager.GetDefaultStyle(typeof(LevelMark)));

                    if (ppr.Status == PromptStatus.OK)
                    {
                        // Projects the picked X and Y onto the UCS plane, so the resulting point
                        // lies on that plane; the picked Z is not used.
                        Point3d curPoint = new Point3d(ucsPlane, new Point2d(ppr.Value.X, ppr.Value.Y));
                        LevelMarkJig jig = new LevelMarkJig(ucsPlane, curPoint, scale, overallScale);
                        // Step 0 and Step 1 are two consecutive drags of the same jig; cancelling
                        // either one ends the whole command.
                        jig.Step = 0;
                        PromptResult result = editor.Drag(jig);
                        if (result.Status != PromptStatus.OK)
                        {
                            return;
                        }
                        jig.Step = 1;
                        result = editor.Drag(jig);
                        if (result.Status != PromptStatus.OK)
                        {
                            return;
                        }

                        // The jig's entity is not yet in the database; it becomes
                        // database-resident only after AppendEntity and AddNewlyCreatedDBObject
                        // below.
                        Entity entity = jig.BaseEntity;
                        LevelMark mark = jig.GetLevelMark(entity);

                        mark.SaveXProp();
 
                        using (Transaction transaction = document.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord blockTableRecord = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                        
                            blockTableRecord.AppendEntity(entity);
                            transaction.AddNewlyCreatedDBObject(entity, true);
                            transaction.Commit();
                            // Queues a redraw so the new mark shows immediately; `continue` then
                            // returns to the base-point prompt for the next mark.
                            document.TransactionManager.QueueForGraphicsFlush();
                        }

                        continue;
                    }
                    if(ppr.Status == PromptStatus.Keyword)
                    {
                        mode_create = false;
                    }
                }
                else
                {
                
                    // The "Enter" keyword switches back to point-picking mode.
                    PromptEntityOptions peo = new PromptEntityOptions(Telrarex.Properties.Resources.SelectLevelMarkOrEnterBasePoint, "Enter");
                    peo.AllowNone = false;
                    peo.SetRejectMessage(Telrarex.Properties.Resources.EntityIsNotLevelMark);
                    // With `true`, only exact MLeader objects pass the filter; other entities are
                    // rejected with the message set above.
                    peo.AddAllowedClass(typeof(MLeader), true);
                    
                    PromptEntityResult per = editor.GetEntity(peo);
                  
                    if (per.Status == PromptStatus.Cancel)
                    {
                        break;
                    }
                    
                    DWGTemplateManager.Instance.UseTemplateStyles(database, DWGStyleType.TextStyle, "*");
                    EntityWrapper.InitLayer(document.Database, StyleManager.GetDefaultStyle(typeof(LevelMark)));
                    
                    if (per.Status == PromptStatus.OK)
                    {
                        using (Transaction transaction = document.TransactionManager.StartTransaction())
                        {
                            // The selected leader is opened for read only; the code below appends
                            // a new entity built from its base point and scale rather than writing
                            // to this one.
                            MLeader mLeader = per.ObjectId.GetObject(OpenMode.ForRead) as MLeader;
                            ResultBuffer buffer = mLeader.GetXDataForApplication(TelrarexApp.AppName);
                            // A leader without this application's xdata is skipped silently, and
                            // the loop prompts again.
                            if (buffer != null)
                            {
                                try
                                {
                                    ResultBufferEnumerator xdataEnum = buffer.GetEnumerator();
                                    // The first xdata item is the registered application name, so
                                    // two MoveNext calls put Current on the second item, the type
                                    // identifier; fewer than two items throws into the empty
                                    // catch, which abandons this selection.
                                    if (!xdataEnum.MoveNext() || !xdataEnum.MoveNext()) throw new System.Exception();

                                    string id = xdataEnum.Current.Value as string;
                                    if (id != "LevelMark")
                                    {
                                        editor.WriteMessage(Telrarex.Properties.Resources.EntityIsNotLevelMark);

                                        // `continue` leaves the using block, so the uncommitted
                                        // transaction is disposed before the next prompt.
                                        continue;
                                    }
                                    LevelMark existing = new LevelMark(mLeader);
                                    Point3d curPoint = existing.BasePoint;
                                    // Reuses the existing mark's base point and measurement scale
                                    // rather than the unit-derived scale computed at the start.
                                    LevelMarkJig jig = new LevelMarkJig(ucsPlane, curPoint, existing.MeasurementScale, overallScale);
                                    jig.Step = 0;
                                    PromptResult result = editor.Drag(jig);
                                    if (result.Status != PromptStatus.OK)
                                    {
                                        // `break` here, inside the try and the using block, exits
                                        // the while loop and ends the command.
                                        break;
                                    }
                                    jig.Step = 1;
                                    result = editor.Drag(jig);
                                    if (result.Status != PromptStatus.OK)
                                    {
                                        break;
                                    }

                                    Entity entity = jig.BaseEntity;
                                    LevelMark mark = jig.GetLevelMark(entity);
                                    BlockTableRecord blockTableRecord = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;

                                    blockTableRecord.AppendEntity(entity);
                                    transaction.AddNewlyCreatedDBObject(entity, true);

                                    // Unlike create mode, the xdata is saved after the entity is
                                    // appended, within the same transaction that commits it.
                                    mark.SaveXProp();
                                    transaction.Commit();
                                    document.TransactionManager.QueueForGraphicsFlush();
                                }
                                catch
                                {
                                }
                            }
                        }

                        continue;
                    }
                    if ( per.Status == PromptStatus.Keyword)
                    {
                        mode_create = true;
                    }
                }
            }
        }

        [CommandMethod("TELRAREX", "sibHelp", "sibHelp_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Introduction")]
        public static void ShowHelp()
        {
            try
            {
                // The help file is expected in the resource-defined HelpPath folder beside the
                // plug-in assembly; any failure is only written to the trace output.
                Help.ShowHelp(null, System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + Telrarex.Properties.Resources.HelpPath + "\\SPDSExtension.chm", @"Html\Introduction.htm");
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Error during help invocation\n");
            }
        }

        [CommandMethod("TELRAREX", "sibFormat", "sibFormat_id", CommandFlags.Modal, null, "SPDSExtension.chm", @"Html\Format")]
        public static void CreateFormat()
        {
            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.EditorInput.Editor editor = document.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database database = document.Database;

			// The layer for the default format style is initialised before the transaction starts.
			EntityWrapper.InitLayer(document.Database, StyleManager.GetDefaultStyle(typeof(Format)));

            Autodesk.AutoCAD.DatabaseServices.TransactionManager transactionManager = database.TransactionManager;

			using (Autodesk.AutoCAD.DatabaseServices.Transaction transaction = transactionManager.StartTransaction())
			{
                // Refreshes Format's layout information so that the Format.Layout check below sees
                // the current state.
                Format.UpdateLayoutInfo();

				DWGTemplateManager.Instance.UseTemplateStyles(database, DWGStyleType.TextStyle, "*");

				var style = (FormatStyle)StyleManager.GetDefaultStyle(typeof(Format));

				int number = style.Number;
				bool isLandscape = style.IsLandscape;
				int multiplicity = style.Multiplicity;
				bool byShortSide = style.ByShortSide;

				PromptPointResult posResult = null;

                if (Format.Layout != null)
                {
                    // When a layout is available, the paper-space limits may replace the style's
                    // sheet number and orientation through the ref arguments; multiplicity and
                    // side stay as the style sets them.
                    Format.GetDefaultParams(database.Plimmin, database.Plimmax, ref number, ref isLandscape);
                }

				PromptResult result;
				while (true)
				{
					string format = "A" + number;
					char[] separators = new[] { ';' };
					// The resource holds two texts separated by ';': landscape first, portrait
					// second.
					string[] orientationParts = Telrarex.Properties.Resources.E_FormatOrientation.Split(separators);
					string orientation = isLandscape ? orientationParts[0] : orientationParts[1];
					string side = byShortSide ? Telrarex.Properties.Resources.ByShortSide : Telrarex.Properties.Resources.ByLongSide;

					string prompt = Telrarex.Properties.Resources.CreateFormat + format + " " + orientation;
					// The default multiplicity of 1 omits the multiplicity and side text from the
					// prompt.
					if (multiplicity != 1)
					{
						prompt += Telrarex.Properties.Resources.WithMultiplicity + multiplicity + side;
					}
					prompt += Telrarex.Properties.Resources.OrSpecifyParameters;

					PromptKeywordOptions pro = new PromptKeywordOptions(prompt, "Format Orientation Multiplicity Side Position") { AllowNone = true };

					result = editor.GetKeywords(pro);

					// Only a chosen keyword keeps the loop going; Enter (None) or Cancel leaves it
					// with `result` holding that status for the check after the loop.
					if (result.Status != PromptStatus.OK)
						break;

					if (result.StringResult == "Format")
					{
						prompt = Telrarex.Properties.Resources.Format + " " + format + Telrarex.Properties.Resources.FormatA0A1A2A3A4A5;
						PromptKeywordOptions pko = new PromptKeywordOptions(prompt, "0 1 2 3 4 5") { AllowNone = true };
						var res = editor.GetKeywords(pko);
						if (res.Status == PromptStatus.OK)
						{
							// Keywords "0" to "5" parse directly, for example "3" gives number 3
							// and format "A3".
							number = int.Parse(res.StringResult);
							format = "A" + number;
						}
					}
					else if (result.StringResult == "Orientation")
					{
						PromptKeywordOptions pko = new PromptKeywordOptions(orientation + Telrarex.Properties.Resources.OrientationLandscapePortrait, "Landscape Portrait") { AllowNone = true };

						var res = editor.GetKeywords(pko);
						if (res.Status == PromptStatus.OK)
						{
							isLandscape = (res.StringResult == "Landscape");
							orientation = isLandscape ? orientationParts[0] : orientationParts[1];
						}
					}
					else if (result.StringResult == "Multiplicity")
					{
						// The two calls format the same valid multiplicities for `number`: one as
						// a slash-separated list for the prompt text, the other as a
						// space-separated keyword list.
						string keys = Format.GetValidMultiplicityString(number, "", "/", false);
						string keywordList = Format.GetValidMultiplicityString(number, " ", false);
						prompt = multiplicity + Telrarex.Properties.Resources.OrSpecify + keys + "]:";
						PromptKeywordOptions pko = new PromptKeywordOptions(prompt, keywordList) { AllowNone = true };
						var res = editor.GetKeywords(pko);
						if (res.Status == PromptStatus.OK)
						{
							multiplicity = int.Parse(res.StringResult);
						}
					}
					else if (result.StringResult == "Side")
					{
						PromptKeywordOptions pko = new PromptKeywordOptions(Telrarex.Properties.Resources.Multiplicity + side + Telrarex.Properties.Resources.OrSpecifyShortLong, "Short Long")
																			{ AllowNone = true };

						PromptResult res = editor.GetKeywords(pko);
						if (res.Status == PromptStatus.OK)
						{
							byShortSide = (res.StringResult == "Short");
							side = byShortSide ? Telrarex.Properties.Resources.ByShortSide : Telrarex.Properties.Resources.ByLongSide;
						}
					}
					else if (result.StringResult == "Position")
					{
						var ppo = new PromptPointOptions(Telrarex.Properties.Resources.SpecifyInsertionPoint) { AllowNone = true };
						// The point is only stored here; it is applied after the Format is
						// created, and choosing Position again replaces it.
						posResult = editor.GetPoint(ppo);
					}
				}

				// Only Enter (None) confirms the parameters; Cancel or any other status aborts the
				// transaction, and nothing is created.
				if (result.Status != PromptStatus.None)
				{
					transaction.Abort();
					return;
				}

				var values = new FormatData(number, isLandscape, multiplicity, byShortSide)
				{
					Surname = style.Surname
				};

				Format format1 = Format.Create(values);
		        
				// Without a successful Position pick, the Format keeps whatever origin
				// Format.Create gave it.
				if(posResult != null && posResult.Status == PromptStatus.OK)
				{
					format1.Origin = posResult.Value;
				}

				{
                    // Each "Add" answer inserts one table; Enter or Cancel skips insertion, and
                    // the outer transaction still commits the format.
                    var pko = new PromptKeywordOptions(Telrarex.Properties.Resources.FinishOrAddBasicInscription, "Add") { AllowNone = true };
					var res = editor.GetKeywords(pko);

					if (res.Status == PromptStatus.OK)
					{
						// Opens the template drawing as a side database with no default objects
						// and not tied to a document, so it never appears in the editor.
						Database db = new Database(false, true);
						string pathToDll = Assembly.GetExecutingAssembly().Location;
						string pathToTemplateDir = System.IO.Path.GetDirectoryName(pathToDll);
						string pathToTemplate = pathToTemplateDir + "\\Template\\BasicNotes.dwg";

						db.ReadDwgFile(pathToTemplate, System.IO.FileShare.Read, true, "");
		                
						Autodesk.AutoCAD.DatabaseServices.TransactionManager transactionManager1 = db.TransactionManager;
						Transaction transaction1 = transactionManager1.StartTransaction();

		                
						try
						{
							BlockTable blockTable = (BlockTable)transaction1.GetObject(db.BlockTableId, OpenMode.ForRead, false);
							BlockTableRecord blockTableRecord = (BlockTableRecord)transaction1.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead, false);
		                    
							// Holds the height of the most recent bottom-left inscription; until
							// one is inserted it is 0, so BottomLeftShifted falls back to the
							// plain inner bottom-left corner.
							double titleHeight = 0;
							while (res.Status == PromptStatus.OK)
							{
								string tableParams;
								// A null id ends the insertion loop without error, and both the
								// side transaction and the side database are still disposed in the
								// finally block.
								ObjectId selectedTableId = GetSelectedTable(editor, blockTableRecord, out tableParams);
								
								if (selectedTableId.IsNull)
									break;
		                        
								// The parameter string has at least three ';'-separated fields:
								// inscription type, base-point anchor, and attachment anchor; the
								// switch uses the attachment anchor.
								string[] param = tableParams.Split(new char[] { ';' });
		                        
								var position = Point3d.Origin;

								switch ((BasicInscriptionAnchorType)int.Parse(param[2]))
								{
									case BasicInscriptionAnchorType.BottomLeft:
										position = format1.InnerBottomLeft;
										break;
									case BasicInscriptionAnchorType.BottomRight:
										position = format1.InnerBottomRight;
										break;
									case BasicInscriptionAnchorType.TopLeft:
										position = format1.InnerTopLeft;
										break;
									case BasicInscriptionAnchorType.TopRight:
										position = format1.InnerTopRight;
										break;
									case BasicInscriptionAnchorType.BottomLeftShifted:
										// Stacks this table above the last bottom-left
										// inscription; for example, a previous height of 55 places
										// it 55 units above the inner bottom-left corner.
										position = format1.InnerBottomLeft + new Vector3d(0, titleHeight, 0);
										break;
									case BasicInscriptionAnchorType.TopLeftShifted:
										// Offset upward from the inner bottom-left corner by 287
										// units times the overall scale, for example 574 when the
										// scale is 2.
										position = format1.InnerBottomLeft + new Vector3d(0, 287 * GetOverallScale(database), 0);
										break;
								}

								IdMapping mapping = new IdMapping();
								ObjectIdCollection collection = new ObjectIdCollection();
								collection.Add(selectedTableId);
								// Copies the template table into the active drawing's current
								// space; the mapping gives the new object's id, which is then
								// opened through the outer transaction because it belongs to
								// `database`, not to `db`.
								db.WblockCloneObjects(collection, database.CurrentSpaceId, mapping,
													  DuplicateRecordCloning.Ignore, false);
								IdPair pair = mapping.Lookup(selectedTableId);

								ObjectId newTableId = pair.Value;
								Entity newTable = (Entity)transaction.GetObject(newTableId, OpenMode.ForWrite, false);
								newTable.LayerId = database.Clayer;
								// Scales the table about the anchor point, so the chosen corner
								// stays fixed while the table grows or shrinks with the overall
								// scale.
								newTable.TransformBy(Matrix3d.Scaling(GetOverallScale(database), position));

								BasicInscription inscription = new BasicInscription(newTable);

								inscription.SetToDefault();
								inscription.LoadDefaultsFromStyle();

								inscription.InscriptionType = param[0];
								inscription.BasePoint = (BasicInscriptionAnchorType)int.Parse(param[1]);
								inscription.AttachmentPoint = (BasicInscriptionAnchorType)int.Parse(param[2]);

								inscription.Position = position;
								inscription.SaveXProp();

								if (inscription.AttachmentPoint == BasicInscriptionAnchorType.BottomLeft)
								{
									// Only a bottom-left attachment updates the stacking height
									// used by later BottomLeftShifted tables.
									titleHeight = inscription.GetHeight();
								}

								// Asks again with the same options, so each "Add" answer inserts
								// one more table.
								res = editor.GetKeywords(pko);
							}
		                    
							// The side transaction only reads the template, and committing it
							// leaves the side database unchanged; the clones belong to the outer
							// transaction, which commits below.
							transaction1.Commit();
						}
						finally
						{
							if(transaction1 != null)
							  transaction1.Dispose();
							db.Dispose();
						}
					}
					transaction.Commit();
				}
			}
        }
    }
}
