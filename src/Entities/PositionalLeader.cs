using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Telrarex.Entities
{
	/// <summary>
	/// Позиционная выноска: выноска-цепочка с номером позиции на полке.
	/// </summary>
	/// Геометрия, ручки, текст (MainText/SecondaryText) и стрелка те же, что у ChainLeader;
	/// стиль - PositionalLeaderStyle (стиль ищется по имени типа объекта).
	public class PositionalLeader : ChainLeader
	{
		#region constructors

		public PositionalLeader(Entity acadEnt)
			: base(acadEnt)
		{
		}

		internal PositionalLeader(Entity acadEnt, Overrule overrule)
			: base(acadEnt, overrule)
		{
		}

		#endregion

		public override Guid GetClassID()
		{
			return new Guid("6C1D2B8E-4A57-4F0B-9E3D-5B7A2C9F41D6");
		}

		/// <summary>
		/// Развернуть полку в сторону от выноски: вправо (0) или влево (PI).
		/// </summary>
		public void AdjustContentsRotation()
		{
			Vector3d vArrowDir = GetDirection(true);
			if (vArrowDir.IsZeroLength())
				return;

			Vector2d v2 = (-vArrowDir).Convert2d(BaseEntity.GetPlane());
			this.ContentsRotation = v2.X > 0 ? 0 : Math.PI;
		}
	}
}
