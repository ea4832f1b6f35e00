/*
 * Interactive AutoCAD drag sessions (jigs) that build multileader annotations, a bulged polyline
 * contour and a separate axis line while the user picks points. In the EntityJig classes, Sampler
 * reads a cursor point and returns NoChange when it has not moved, and Update then writes that
 * point into the wrapped MLeader and persists the wrapper's state through SaveXProp. The calling
 * command switches phases through Step or Stage properties between Drag calls. BoundingFormJig
 * edits the form's polyline directly and redraws it in WorldDraw. SeparateAxisJig also holds
 * static axis numbering that each label build reads and advances, so numbering carries over from
 * one jig instance to the next.
 */
using System;
using System.Linq;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Runtime.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Helpers;
using Telrarex.Properties;
using Telrarex.Entities;

namespace Telrarex.Commands
{
		public partial class SibCommands
		{
			private partial class PositionalLeaderJig : EntityJig
			{
				/// <summary>
				/// Cursor point from the latest sample; Update reads it to place the pending leader
				/// line or the contents.
				/// </summary>
				public Point3d LastPoint
				{
					get 
					{
						return m_lastPoint;
					}
					set
					{
						m_lastPoint = value;
					}
				}
				
				/// <summary>
				/// Reads the pending leader line index and resets it to -1, so the next Update
				/// starts a new leader line instead of moving this one. The MLeader plane is then
				/// re-anchored at that line's first vertex with its axes unchanged. The vertex and
				/// text location are captured before SetPlane and written back afterwards, so they
				/// stay where they were.
				/// </summary>
				public void CommitLastLeader()
				{
					int lastLlIndex = m_lastLlIndex;
					m_lastLlIndex = -1;
					if (lastLlIndex >= 0)
					{
						// здесь происходит фиксация выноски
						MLeader mleader = (MLeader)Entity;
						// это служит для сбрасывания контрола
						CoordinateSystem3d cs = mleader.GetPlane().GetCoordinateSystem();
						Point3d firstLlPoint = mleader.GetFirstVertex(lastLlIndex);
                        Point3d textLocation = mleader.TextLocation;
						mleader.SetPlane(new Plane(firstLlPoint, cs.Xaxis, cs.Yaxis));
						mleader.SetFirstVertex(lastLlIndex, firstLlPoint);
                        mleader.TextLocation = textLocation;
					}
                }

                /// <summary>
                /// Must be set before dragging, because Sampler passes it straight to AcquirePoint.
                /// </summary>
                public Autodesk.AutoCAD.EditorInput.JigPromptPointOptions PromptOptions
                {
                    get;
                    set;
                }
				
				/// <summary>
				/// Committed lines are counted without the one still following the cursor. While no
				/// committed line exists, the pending line's arrow follows the cursor and the
				/// contents sit diagonally off it. Once one exists, the contents themselves follow
				/// the cursor. Example: with an arrowhead size of 2 the padding is 3, applied along
				/// the normalized plane direction (1,1), which gives about (2.12, 2.12) in plane
				/// units.
				/// </summary>
				protected override bool Update()
				{
					PositionalLeader pl = GetEntity();
					int llCount = pl.BaseEntity.LeaderLineCount;
					if (m_lastLlIndex >= 0)
						--llCount;
					double padding = pl.ArrowHeadSize * 1.5;
					if (llCount <= 0)
					{
						if (m_lastLlIndex < 0)
						{
							// здесь происходит добавление выноски
							m_lastLlIndex = pl.BaseEntity.AddLeaderLine(LastPoint);
						}
						else
						{
							// здесь происходит изменение выноски
							pl.BaseEntity.SetFirstVertex(m_lastLlIndex, LastPoint);
						}
						// здесь происходит переопределение конечной точки выноски
						Vector3d normal = new Vector3d(pl.BaseEntity.GetPlane(), new Vector2d(1, 1)).GetNormal();
						pl.ContentsPosition = LastPoint + normal * padding;
					}
					else
					{
						pl.ContentsPosition = LastPoint;
						pl.AdjustContentsRotation();
					}
					pl.SaveXProp();
					return true;
				}
				
				/// <summary>
				/// A point equal to LastPoint yields NoChange, so Update is not run again for the
				/// same position. A result whose status is not OK leaves LastPoint as it was.
				/// </summary>
				protected override Autodesk.AutoCAD.EditorInput.SamplerStatus Sampler(Autodesk.AutoCAD.EditorInput.JigPrompts prompts)
				{
                    PromptPointResult res = prompts.AcquirePoint( PromptOptions );
					if (res.Status == PromptStatus.OK)
					{
						if (LastPoint == res.Value)
							return SamplerStatus.NoChange;
						LastPoint = res.Value;
					}
					return SamplerStatus.OK;
				}
			}
			
			/// <summary>
			/// Two-phase drag of a revision mark. Step 0 picks the arrow point, and any other Step
			/// value moves the text along the leader.
			/// </summary>
			private class RevisionMarkJig : EntityJig
			{
				public int Step
				{
					get;
					set;    // message selection
				}
                /// <summary>
                /// Stores the Step 0 and Step 1 samples separately, so switching Step does not lose
                /// the other phase's point.
                /// </summary>
                Point3d m_insertion;
				Point3d m_contentPosition;                
                Plane m_plane;
				RevisionMark mark;

				/// <summary>
				/// Builds an annotative MLeader with the given text and a single leader line that
				/// starts at the text location. Landing and dogleg are turned off, and text is
				/// attached top-of-top on both sides. The whole entity is moved from plane
				/// coordinates into world coordinates. The wrapper then takes its scale from the
				/// database and its defaults from the style, and is saved once, so the entity
				/// carries its properties before the first sample.
				/// </summary>
				public RevisionMarkJig(Database db, string strName, Plane plane)
				: base(new MLeader())
				{
                    m_plane = plane;
				    MLeader mLeader = (MLeader)Entity;
					mLeader.SetDatabaseDefaults();
					mLeader.Annotative = AnnotativeStates.True;
				    using (MText mText = new MText())
				    {
				        mText.SetDatabaseDefaults();
				        mText.Contents = strName;
				        mLeader.MText = mText;
				    }
                    mLeader.AddLeaderLine(mLeader.TextLocation);
                    mLeader.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
					mLeader.EnableDogleg = false;
					mLeader.EnableLanding = false;
					mLeader.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.LeftLeader);
					mLeader.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.RightLeader);
					mLeader.TransformBy( Matrix3d.PlaneToWorld(plane) );
					mark = new RevisionMark(mLeader);
					if (mLeader.Annotative != AnnotativeStates.False)
						mark.OverallScale = SibCommands.GetOverallScale(db);
					mark.LoadDefaultsFromStyle();
					mark.SaveXProp();
					Step = 0;
				}
				
				protected override SamplerStatus Sampler(JigPrompts prompts)
				{
					// Empty input is accepted, and the prompt text depends on the current Step.
					JigPromptPointOptions options = new JigPromptPointOptions();
					options.UserInputControls = (UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted);
					if (Step == 0)
					{
						options.Message = Properties.Resources.EnterInsertionPoint;
					}
					else
					{
						options.Message = Telrarex.Properties.Resources.SpecifyMarkPosition;
					}
                    PromptPointResult res = prompts.AcquirePoint(options);
					if (Step == 0)
					{
                        if (res.Status == PromptStatus.Cancel)
							return SamplerStatus.Cancel;
						// IsEqualTo compares within the default tolerance, so tiny cursor jitter
						// does not trigger a redraw.
						if (m_insertion.IsEqualTo(res.Value))
							return SamplerStatus.NoChange;
						m_insertion = res.Value;
						
					}
					else
					{
                        if (res.Status == PromptStatus.Cancel)
							return SamplerStatus.Cancel;
						if (m_contentPosition.IsEqualTo(res.Value))
							return SamplerStatus.NoChange;
						m_contentPosition = res.Value;
					}
					return SamplerStatus.OK;
				}
				
				/// <summary>
				/// Step 0 puts the arrow at the insertion point and offsets the text by twice the
				/// text height, along the fourth entry of RevisionMark.directions taken in the jig
				/// plane. Example: a text height of 2.5 gives an offset of 5 units. In later steps
				/// the picked position is projected onto the first leader direction, so the text
				/// can only slide along that line. Any exception returns false, which reports that
				/// this sample changed nothing.
				/// </summary>
				protected override bool Update()
				{
					try
					{
						if (Step == 0)
						{
                            mark.BaseEntity.SetFirstVertex(0, m_insertion);
							mark.ContentsPosition = m_insertion + 2d * mark.BaseEntity.TextHeight * new Vector3d(m_plane, RevisionMark.directions[3]);
						}
						else
						{
							mark.ContentsPosition = m_contentPosition;
							mark.ContentsPosition = mark.ProjectPointOnFirstLeaderDirection( mark.ContentsPosition );
						}
						mark.SaveXProp();
                    }
					catch (System.Exception)
					{
						return false;
					}
					return true;
				}
				
				public RevisionMark GetEntity()
				{
					return mark;
				}
			}
			
			/// <summary>
			/// Multi-stage drag of a fragment mark. The caller advances Stage after each accepted
			/// point.
			/// </summary>
			private class FragmentMarkJig : EntityJig
			{
				public enum FKJStage
				{
					eStartPoint, eEndPoint, eText, eDone
				};
				FKJStage _stage;
				JigPromptPointOptions _promptOptions;
                Point3d _lastPoint = Point3d.Origin;

				public FragmentMarkJig(MLeader ml)
					: base(ml)
				{
				}

				/// <summary>
				/// Returns a new wrapper on every call, so state that must last between samples has
				/// to be stored on the entity through SaveXProp.
				/// </summary>
				public FragmentMark GetEntity()
				{
					return new FragmentMark(Entity);
				}

				public FKJStage Stage
				{
					get { return _stage; }
					set { _stage = value; }
				}

				public Point3d LastPoint
				{
					get { return _lastPoint; }
					set { _lastPoint = value; }
				}

				public JigPromptPointOptions PromptOptions
				{
					get { return _promptOptions; }
					set { _promptOptions = value; }
				}

				/// <summary>
				/// eStartPoint moves the whole leader by the offset from its current start to the
				/// cursor, so the mark travels with the cursor before the first pick. eEndPoint
				/// sets the end only when it differs from the start, which avoids a zero-length
				/// span, and then centres the contents on the brace midpoint. eText lets the
				/// contents follow the cursor. eDone changes nothing.
				/// </summary>
				protected override bool Update()
				{
					FragmentMark fMark = GetEntity();
					switch (Stage)
					{
						case FKJStage.eStartPoint:
							Vector3d moveVector = LastPoint - fMark.StartPoint;
							if (!moveVector.IsZeroLength())
								fMark.BaseEntity.TransformBy( Matrix3d.Displacement(moveVector) );
							fMark.StartPoint = LastPoint;
							fMark.SaveXProp();
							break;

						case FKJStage.eEndPoint:
							if (LastPoint != fMark.StartPoint)
							{
								fMark.EndPoint = LastPoint;
								fMark.MoveContentsSmart(fMark.BraceMiddlePoint);
								fMark.SaveXProp();
							}
							break;

						case FKJStage.eText:
							fMark.MoveContentsSmart(LastPoint);
							fMark.SaveXProp();
							break;
					}
					return true;
				}

				/// <summary>
				/// Same sampling rule as the positional leader jig: an unchanged point yields
				/// NoChange, and a result that is not OK keeps the previous point.
				/// </summary>
				protected override SamplerStatus Sampler(JigPrompts prompts)
				{
					PromptPointResult res = prompts.AcquirePoint( PromptOptions );
					if (res.Status == PromptStatus.OK)
					{
						if (LastPoint == res.Value)
							return SamplerStatus.NoChange;
						LastPoint = res.Value;
					}
					return SamplerStatus.OK;
				}
			}

			/// <summary>
			/// Draws a polyline contour point by point. The polyline's last vertex is always a
			/// rubber-band vertex that follows the cursor, and the vertices before it are fixed.
			/// </summary>
			private class BoundingFormJig : DrawJig
			{
				private Point3d m_currentPoint;
				private Point3d m_candidatePoint;
				/// <summary>
				/// Bulge of the segment leading into the rubber-band vertex, reused when that
				/// vertex is fixed by AddLastVertex.
				/// </summary>
				private double m_lastBulge;
				private BoundingForm boundingForm;
                public bool IsArc
                {
                    get;
                    set;
                }

				/// <summary>
				/// Adds two vertices at the start point: the first is fixed and the second becomes
				/// the rubber-band vertex.
				/// </summary>
				public BoundingFormJig(Point3d start, BoundingForm bForm)
				{
					boundingForm = bForm;
					m_currentPoint = start;
					m_lastBulge = 0;
					AddLastVertex();
					AddLastVertex();
				}
				
				protected override SamplerStatus Sampler(JigPrompts prompts)
				{
					JigPromptPointOptions options = new JigPromptPointOptions();
					options.UserInputControls = (UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted);
					// The base point is the last fixed vertex, which is the one before the
					// rubber-band vertex. With the two constructor vertices that is index 0.
					options.UseBasePoint = boundingForm.BaseEntity.NumberOfVertices >= 2;
					options.BasePoint = boundingForm.BaseEntity.GetPoint3dAt(boundingForm.BaseEntity.NumberOfVertices - 2);

                    // The keyword offered is the segment mode the user can switch to, plus Close.
                    if (IsArc)
					    options.SetMessageAndKeywords(Telrarex.Properties.Resources.SpecifyNextPointOnContourOrLineClose, "Line Close");
                    else
                        options.SetMessageAndKeywords(Telrarex.Properties.Resources.SpecifyNextPointOnContourOrArcClose, "Arc Close");
					PromptPointResult res = prompts.AcquirePoint( options );
					// The point is compared before the status is checked. Any status other than
					// OK, including keyword input, makes the sample return Cancel.
					if (res.Value.IsEqualTo(m_candidatePoint))
						return SamplerStatus.NoChange;
					if (res.Status == PromptStatus.OK)
					{
						m_candidatePoint = res.Value;
						// try to calculate the bulge of a new vertex
                        double bulge = PolylineHelper.GetBulgeToPoint(boundingForm.BaseEntity, boundingForm.BaseEntity.NumberOfVertices - 2, m_candidatePoint, IsArc);
						if (!double.IsNaN(bulge))
						{
							m_lastBulge = bulge;
							m_currentPoint = m_candidatePoint;
							SetLastVertex();
						}
						return SamplerStatus.OK;
					}
					return SamplerStatus.Cancel;
				}
				
				/// <summary>
				/// The bulge is stored on the current last vertex because a polyline keeps each
				/// segment's bulge on the segment's start vertex. The new vertex is appended with
				/// bulge 0 and widths 0.
				/// </summary>
				private void AddBulgeVertex(Point3d point, double bulge)
				{
					// преобразуем 3D-точку в 2D-точку
					Polyline pl = boundingForm.BaseEntity;
					if (pl.NumberOfVertices > 0)
					{
						// установили предыдущую вершину для 2D-точки к этой, что рисуем сейчас
						pl.SetBulgeAt(pl.NumberOfVertices - 1, bulge);
					}
					Point2d pt = PolylineHelper.Convert3dPoint(pl, point);
					pl.AddVertexAt(pl.NumberOfVertices, pt, 0, 0, 0);
				}
				
				/// <summary>
				/// Fixes the rubber-band vertex by appending a new one at the same point, carrying
				/// over the last computed bulge.
				/// </summary>
				public void AddLastVertex()
				{
					AddBulgeVertex(m_currentPoint, m_lastBulge);
				}
				
				/// <summary>
				/// Rewrites the segment into the rubber-band vertex without adding a vertex: the
				/// bulge goes on the vertex before it and the point on the last vertex. This relies
				/// on the two vertices that the constructor guarantees.
				/// </summary>
				private void SetLastVertex()
				{
					// преобразуем 3D-точку в 2D-точку
					Polyline pl = boundingForm.BaseEntity;
					if (pl.NumberOfVertices > 0)
					{
						// установили предыдущую вершину для 2D-точки к этой, что рисуем сейчас
						pl.SetBulgeAt(pl.NumberOfVertices - 2, m_lastBulge);
					}
					Point2d pt = PolylineHelper.Convert3dPoint(pl, m_currentPoint);
					pl.SetPointAt(pl.NumberOfVertices - 1, pt);
				}
				
				/// <summary>
				/// Drops the rubber-band vertex, for example before closing or finishing the
				/// contour.
				/// </summary>
				public void RemoveLastVertex()
				{
					Polyline pl = boundingForm.BaseEntity;
					pl.RemoveVertexAt(pl.NumberOfVertices - 1);
				}
				
				/// <summary>
				/// Sets Closed first, so that the last vertex starts the closing segment. That
				/// segment's bulge is then computed back to the polyline start point.
				/// </summary>
				public void ClosePolyline()
				{
					Polyline pl = boundingForm.BaseEntity;
					pl.Closed = true;
                    m_lastBulge = PolylineHelper.GetBulgeToPoint(boundingForm.BaseEntity, boundingForm.BaseEntity.NumberOfVertices - 1, pl.StartPoint, IsArc);
					pl.SetBulgeAt(pl.NumberOfVertices - 1, m_lastBulge);
				}
				
				protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
				{
					boundingForm.WorldDraw(draw);
					return true;
				}
			}
	
			/// <summary>
			/// Drags an axis line from a fixed start point. When the line is finished, BaseEntity
			/// turns it into an MLeader labelled with the next axis value.
			/// </summary>
			internal class SeparateAxisJig : DrawJig
			{
				private Point3d _startPoint;
                private Point3d _endPoint;
				ObjectId dashDotStyle;
                private ISeparateAxisStyle _style;
				private double _scale;
				private Plane _plane;

				/// <summary>
				/// Cyrillic and Latin letters that axis labels may not use. GetNextSym skips over
				/// them and IsStringAcceptable rejects them.
				/// </summary>
				private const string NotAcceptAxisSymbols = "ЁЗЙОХЦЧЩЪЫЬёзйохцчщъыьIOZoiz";

				/// <summary>
				/// Static, so every instance shares it and axis numbering continues between
				/// commands in the same session.
				/// </summary>
				private static string _nextAxisValue = "1";
                public static string AxisPrefix = "";
                public static string AxisSuffix = "";

                /// <summary>
                /// The single leader line runs from start to end and then on to the marker point,
                /// so its last segment extends the axis to where the label sits. The content MText
                /// is anchored at the marker point, and the linetype is applied to the leader line.
                /// </summary>
                public static MLeader GetBaseMLeader(Point3d startPoint, Point3d endPoint,
                    Point3d markerPoint, string content, ObjectId lineStyle, Plane pl)
                {
                    MLeader mLeader = new MLeader();
                    mLeader.SetDatabaseDefaults();
                    mLeader.Annotative = AnnotativeStates.True;
                    mLeader.ContentType = ContentType.MTextContent;
                    mLeader.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
                    mLeader.EnableDogleg = false;
                    mLeader.EnableLanding = false;
                    mLeader.DoglegLength = 0;
                    mLeader.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.LeftLeader);
                    mLeader.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.RightLeader);
                    using (MText mtxt = new MText())
                    {
                        mtxt.SetDatabaseDefaults();
                        mtxt.Location = markerPoint;
                        mtxt.Contents = content;
                        mLeader.MText = mtxt;
                    }
                    mLeader.SetPlane(pl);
                    int index = mLeader.AddLeader();
                    int index1 = mLeader.AddLeaderLine(index);
                    mLeader.AddFirstVertex(index1, startPoint);
                    mLeader.AddLastVertex(index1, endPoint);
                    mLeader.AddLastVertex(index1, markerPoint);
                    mLeader.LeaderLineTypeId = lineStyle;
                    return mLeader;
                }

                /// <summary>
                /// First and last character codes of the Latin and Cyrillic alphabets in both
                /// cases, used to check which alphabet a label letter belongs to.
                /// </summary>
                const int _sym_en_A = (int)'A';
                const int _sym_en_Z = (int)'Z';
                const int _sym_en_a = (int)'a';
                const int _sym_en_z = (int)'z';
                const int _sym_ru_A = (int)'А';
                const int _sym_ru_Ya = (int)'Я';
                const int _sym_ru_a = (int)'а';
                const int _sym_ru_ya = (int)'я';

                /// <summary>
                /// For a letter before the last one in its alphabet, the function steps to the next
                /// code and skips any forbidden letters. Example: 'H' gives 'J' and 'Ш' gives 'Э'.
                /// If skipping runs past 'Z' or 'z', it recurses on that last letter: 'Y' leads to
                /// 'Z', which is skipped, and the result is "AA". The last letters Я, я, Z and z
                /// return their alphabet's first letter doubled. Any other character is returned
                /// unchanged.
                /// </summary>
                private static string GetNextSym(char symbol)
                {
                    char nextSym = (char)((int)symbol + 1);

                    int symbolCode = (int)symbol;
                    int small_ru_a = _sym_ru_a;
                    int small_ru_ya = _sym_ru_ya;
                    int small_en_a = _sym_en_a;
                    int small_en_z = _sym_en_z;
                    int big_en_a = _sym_en_A;
                    int big_en_z = _sym_en_Z;
                    int big_ru_a = _sym_ru_A;
                    int big_ru_ya = _sym_ru_Ya;
                    if (((symbolCode >= small_ru_a) && (symbolCode < small_ru_ya)) ||
                        ((symbolCode >= big_ru_a) && (symbolCode < big_ru_ya)) ||
                        ((symbolCode >= small_en_a) && (symbolCode < small_en_z)) ||
                        ((symbolCode >= big_en_a) && (symbolCode < big_en_z)))
                    {
                        while (NotAcceptAxisSymbols.Contains(nextSym.ToString()))
                            nextSym = (char)((int)nextSym + 1);
                        if ((int)nextSym == small_en_z + 1)
                            return GetNextSym((char)small_en_z);
                        if ((int)nextSym == big_en_z + 1)
                            return GetNextSym((char)big_en_z);
                    }
                    else
                        if (symbolCode == small_ru_ya)
                        {
                            char ch = (char)small_ru_a;
                            return ch.ToString() + ((char)small_ru_a).ToString();
                        }
                        else
                            if (symbolCode == big_ru_ya)
                            {
                                char ch = (char)big_ru_a;
                                return ch.ToString() + ((char)big_ru_a).ToString();
                            }
                            else
                                if (symbolCode == small_en_z)
                                {
                                    char ch = (char)small_en_a;
                                    return ch.ToString() + ((char)small_en_a).ToString();
                                }
                                else
                                    if (symbolCode == big_en_z)
                                    {
                                        char ch = (char)big_en_a;
                                        return ch.ToString() + ((char)big_en_a).ToString();
                                    }
                                    else
                                    {
                                        return symbol.ToString();
                                    }

                    return nextSym.ToString();
                }

                /// <summary>
                /// Accepts null as false, and empty strings and integers as true. Any other string
                /// must repeat a single in-range letter that is not forbidden. Examples: "BB" is
                /// true, "AB" is false because the letters differ, and "OO" is false because O is
                /// forbidden.
                /// </summary>
                public static bool IsStringAcceptable(string s)
                {
                    if (s == null) return false;
                    int nbr = 0;
                    if (!string.IsNullOrEmpty(s) && !int.TryParse(s, out nbr))
                    {
                        if (IsStringGomo(s))
                        {
                            int small_en_a = _sym_en_a;
                            int small_en_z = _sym_en_z;
                            int small_ru_a = _sym_ru_a;
                            int small_ru_ya = _sym_ru_ya;
                            int big_en_a = _sym_en_A;
                            int big_en_z = _sym_en_Z;
                            int big_ru_a = _sym_ru_A;
                            int big_ru_ya = _sym_ru_Ya;

                            int firstCharCode = s[0];
                            if (((firstCharCode >= small_ru_a) && (firstCharCode <= small_ru_ya)) ||
                            ((firstCharCode >= big_ru_a) && (firstCharCode <= big_ru_ya)) ||
                            ((firstCharCode >= small_en_a) && (firstCharCode <= small_en_z)) ||
                            ((firstCharCode >= big_en_a) && (firstCharCode <= big_en_z)))
                            {
                                if (NotAcceptAxisSymbols.Contains(((char)(firstCharCode)).ToString()))
                                    return false;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                    return true;
                }

                /// <summary>
                /// True only when the string is non-empty and every character equals the first one,
                /// so "A" and "BBB" qualify.
                /// </summary>
                private static bool IsStringGomo(string s)
                {
                    if (string.IsNullOrEmpty(s)) return false;
                    foreach (char ch in s)
                    {
                        if (ch != s[0])
                            return false;
                    }
                    return true;
                }

                /// <summary>
                /// Reading this property returns the current value and advances the stored one, so
                /// every read uses up a label. Numbers increment: "9" returns "9" and leaves "10".
                /// Repeated letters advance together, so "BB" leaves "CC". A two-character result
                /// from GetNextSym grows the string by one: "Z" leaves "AA" and "ZZ" leaves "AAA".
                /// Mixed strings such as "A1" are left unchanged.
                /// </summary>
                public static string AxisNextValue
                {
                    get
                    {
                        string tmpValue = _nextAxisValue;
                        int axValue = 0;
                        if (int.TryParse(_nextAxisValue, out axValue))
                        {
                            _nextAxisValue = (axValue + 1).ToString();
                        }
                        else
                            if (IsStringGomo(_nextAxisValue))
                            {
                                string nextSym0 = GetNextSym(_nextAxisValue[0]);
                                string symbols = string.Empty;

                                if (!string.IsNullOrEmpty(nextSym0))
                                {
                                    if (nextSym0.Length == 1)//просто увеличение всех значений в строке до следующего
                                        for (int i = 0; i < _nextAxisValue.Length; ++i)
                                            symbols += nextSym0;
                                    else
                                        for (int i = 0; i < _nextAxisValue.Length + 1; ++i)
                                            symbols += nextSym0[0];
                                }

                                _nextAxisValue = symbols;
                            }
                        return tmpValue;
                    }
                    set
                    {
                        _nextAxisValue = value;
                    }
                }

                /// <summary>
                /// Builds a new MLeader on every read and advances AxisNextValue each time. The
                /// prefix, value and suffix are separated by MText paragraph breaks.
                /// </summary>
                public Entity BaseEntity
                {
                    get
                    {
                        Point3d markerPoint = GetMarkerPoint();
                        return GetBaseMLeader(_startPoint, _endPoint,
                            markerPoint, AxisPrefix + @"\P" + AxisNextValue + @"\P" + AxisSuffix, dashDotStyle, _plane);
                    }
                }

                public SeparateAxis GetSeparateAxis(Entity baseEntity)
                {
                    return new SeparateAxis(baseEntity){OverallScale = _scale};
                }

                /// <summary>
                /// A temporary Line is drawn with the axis linetype. The previous linetype trait is
                /// restored afterwards so later drawing in the same pass does not inherit the
                /// dash-dot pattern.
                /// </summary>
                protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
                {
                    ObjectId oldLinetypeId = draw.SubEntityTraits.LineType;
                    using (Line linetypeLine = new Line(_startPoint, _endPoint))
                    {
                        draw.SubEntityTraits.LineType = dashDotStyle;
                        linetypeLine.WorldDraw( draw );
                    }
                    draw.SubEntityTraits.LineType = oldLinetypeId;
                    return true;
                }
				
				/// <summary>
				/// Looks the linetype up in the drawing first and loads it from the .lin file only
				/// when it is absent. The transaction is committed only after such a load adds the
				/// linetype. If the linetype is not found or the load throws, ObjectId.Null is
				/// returned.
				/// </summary>
				public static ObjectId GetDashDotStyle()
				{
					ObjectId lineId = ObjectId.Null;
					Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
					Database db = doc.Database;
					using (Transaction tr = doc.TransactionManager.StartTransaction())
					{
						LinetypeTable lttb = (LinetypeTable)db.LinetypeTableId.GetObject(OpenMode.ForRead);
						string linFile = "Russia-GOST_Topo.lin";

						string linetypeName = "DASHDOT_axis";
						if (lttb.Has(linetypeName))
							lineId = lttb[linetypeName];

						if (lineId.IsNull)
						{
							try
							{
								db.LoadLineTypeFile(linetypeName, linFile);
								if (lttb.Has(linetypeName))
								{
									lineId = lttb[linetypeName];
									tr.Commit();
								}
							}
							catch (Autodesk.AutoCAD.Runtime.Exception)
							{
								return lineId;
							}
						}
					}
					return lineId;
				}
    
                /// <summary>
                /// The end point stays at its default value until the first sample sets it.
                /// </summary>
                public SeparateAxisJig(Point3d startPoint, ISeparateAxisStyle style, double scale, Plane plane)
				{              	
                    _startPoint = startPoint;
                    _style = style;
                    _scale = scale;
                    _plane = plane;
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                    Editor ed = doc.Editor;
                    Database db = doc.Database;                    
					dashDotStyle = GetDashDotStyle();					
				}				
				
				/// <summary>
				/// Places the label centre beyond the end point, along the axis direction, at the
				/// marker offset plus the marker radius. Example: start (0,0), end (0,100), offset
				/// 5 and radius 4 give (0,109).
				/// </summary>
				public Point3d GetMarkerPoint()
				{
					Vector3d normal = _startPoint.GetVectorTo( _endPoint ).GetNormal();
					return _endPoint + normal * (_style.MarkerOffset + _style.MarkerRadius);
				}
				
				/// <summary>
				/// Rubber-bands from the start point. Every sample overwrites the end point, which
				/// both WorldDraw and GetMarkerPoint read.
				/// </summary>
				protected override SamplerStatus Sampler(JigPrompts prompts)
				{
					JigPromptPointOptions options = new JigPromptPointOptions();
					options.UserInputControls = UserInputControls.Accept3dCoordinates;
					options.BasePoint = _startPoint;
                    options.UseBasePoint = true;
					options.Message = Properties.Resources.EnterSecondPoint;
					PromptPointResult res = prompts.AcquirePoint(options);
					Point3d endPoint = _endPoint;
					_endPoint = res.Value;
					if (endPoint.IsEqualTo(_endPoint))
						return SamplerStatus.NoChange;
					if (res.Status == PromptStatus.Cancel)
						return SamplerStatus.Cancel;
					return SamplerStatus.OK;
				}
			}

			private partial class DeadJointJig : EntityJig
			{
                DeadJoint m_joint;
				MLeader m_mleader;
				int m_step;
				Point3d m_pt = default(Point3d);
				/// <summary>
				/// Lays the MLeader in a plane through the world origin spanned by the drawing's
				/// current UCS X and Y directions.
				/// </summary>
				public DeadJointJig(DeadJoint joint)
					: base(joint.BaseEntity)
				{
					m_joint = joint;
					m_mleader = joint.BaseEntity;
					Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
					Database db = doc.Database;
					Plane pl = new Plane(Point3d.Origin, db.Ucsxdir, db.Ucsydir);
					m_mleader.SetPlane(pl);
				}

				public DeadJoint DeadJoint
				{
					get { return m_joint; }
				}
			}
		}
}
