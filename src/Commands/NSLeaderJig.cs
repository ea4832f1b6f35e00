/*
 * Drives the interactive placement of a nodal secant leader. The constructor seeds all three
 * points with the first line position. Sampler fills in the second line point on step 0 and the
 * contents point on step 1. WorldDraw rebuilds the preview leader from those points on every
 * redraw. The preview NodalSecantLeader is created on the first draw where the two line points
 * differ and is reused afterwards. Step, NodeName, SheetNumber, NodeAddress, Mleader and _scale
 * are read here but not declared in this class.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Telrarex.Entities;
using Telrarex.Properties;

namespace Telrarex.Commands
{
    public partial class SibCommands
    {
        /// <summary>
        /// Класс, описывающий интерфейс (Jig), в котором отображается динамическое построение команды "Узловая секущая выноска"
        /// </summary>
        /// Выноска, имена и шаги - те же, что у NLeaderJig; шаг 0 - положение второй линии,
        /// шаг 1 - положение полки с ключевыми словами "Nodename Sheetnumber nOdeaddress".
        private class NSLeaderJig : NLeaderJig
        {
            private Point3d _ptFirst;
            private Point3d _ptSecond;
            private Point3d _ptLocation;
            private NodalSecantLeader _leader;

            /// <summary>
            /// Создание конструктора класса
            /// </summary>
            /// <param name="db">База чертежа (масштаб аннотаций)</param>
            /// <param name="loc">Положение первой линии</param>
            public NSLeaderJig(Database db, Point3d loc)
                : base(loc)
            {
                _ptFirst = loc;
                _ptSecond = loc;
                _ptLocation = loc;
                // The overall scale is taken from the drawing only when the multileader is
                // annotative; otherwise _scale keeps the value it already had.
                if (Mleader.Annotative != AnnotativeStates.False)
                {
                    _scale = GetOverallScale(db);
                }
            }

            /// <summary>
            /// Переопределенный метод отбражения результата 
            /// </summary>
            protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
            {
                // While the second point still equals the first, the direction between them is a
                // zero vector, so no preview is drawn.
                if (_ptSecond.IsEqualTo(_ptFirst))
                    return true;

                if (_leader == null)
                {
                    // линии выноски добавляются после Validate, иначе вторая будет удалена
                    _leader = new NodalSecantLeader(Mleader);
                    _leader.SetToDefault();
                    _leader.LoadDefaultsFromStyle();
                }
                NodalSecantLeader leader = _leader;
                leader.EndPoint = _ptFirst;
                leader.StartPoint = _ptSecond;
                // полка за второй линией, затем по указанной точке
                leader.ContentsPosition = _ptSecond + (_ptSecond - _ptFirst).GetNormal();
                // On step 0 the contents follow the second point and attach along the vector back
                // to the end point; on step 1 they follow the picked location.
                if (Step == 0)
                {
                    leader.CorrectContentsPosition(_ptSecond);
                    leader.AdjustContentsAttachment(leader.EndPoint - leader.ContentsPosition, new Vector3d());
                }
                else
                {
                    leader.CorrectContentsPosition(_ptLocation);
                    leader.AdjustContentsAttachment(_ptLocation);
                }
                leader.NodeName = NodeName;
                leader.SheetNumber = SheetNumber;
                leader.NodeAddress = NodeAddress;
                leader.OverallScale = _scale;

                // The node name, sheet number, address and scale are written to the entity here,
                // after they are assigned and before BaseEntity is drawn.
                leader.SaveXProp();
                draw.Geometry.Draw(leader.BaseEntity);
                return true;
            }

            /// <summary>
            /// Переопределенный метод, сбора выходных данных
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                PromptPointResult ppr;
                if (Step == 0)
                {
                    ppr = prompts.AcquirePoint(new JigPromptPointOptions(Resources.SpecifySecondLinePosition)
                    {
                        UserInputControls = UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates,
                        BasePoint = _ptFirst,
                        UseBasePoint = true
                    });
                }
                else
                {
                    ppr = prompts.AcquirePoint(new JigPromptPointOptions(Resources.EnterContentsPositionOrNodenameSheetnumbernOdeaddress, "Nodename Sheetnumber nOdeaddress")
                    {
                        UserInputControls = UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates,
                        BasePoint = _ptSecond,
                        UseBasePoint = true
                    });
                }

                // Cancel aborts the jig.
                if (ppr.Status == PromptStatus.Cancel)
                {
                    return SamplerStatus.Cancel;
                }
                // Any other non-OK status, such as an accepted Enter or a keyword, returns OK
                // without moving a point.
                if (ppr.Status != PromptStatus.OK)
                {
                    return SamplerStatus.OK;
                }

                if (Step == 0)
                {
                    // A repeated point returns NoChange, so the preview is not rebuilt for an
                    // unchanged position.
                    if (ppr.Value.IsEqualTo(_ptSecond))
                        return SamplerStatus.NoChange;
                    _ptSecond = ppr.Value;
                }
                else
                {
                    if (ppr.Value.IsEqualTo(_ptLocation))
                        return SamplerStatus.NoChange;
                    _ptLocation = ppr.Value;
                }
                return SamplerStatus.OK;
            }
        }
    }
}
