using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Telrarex.Entities
{
	/// <summary>
	/// Текстовая метка без выноски (NodeMark, PositionalMark): MLeader с невидимой выноской,
	/// "носитель" и текст которого рисует сама метка в точке MarkPosition.
	/// </summary>
	public abstract class TextualMark : MLeaderWrapper, ITextualMark
	{
		private double _markSize;
		protected internal TextualMark(Entity acadEnt)
			: base(acadEnt)
		{
		}
		protected internal TextualMark(Entity acadEnt, Overrule overrule)
			: base(acadEnt, overrule)
		{
		}

		/// <summary>
		/// Плановая точка расположения метки
		/// </summary>
		public Point3d MarkPosition
		{
			get
			{
				// Stored directly as the MLeader's TextLocation, with no OnProperty call.
				return BaseEntity.TextLocation;
			}
			set
			{
				BaseEntity.TextLocation = value;
			}
		}

		/// <summary>
		/// Размер "носителя" метки
		/// </summary>
		[XProperty(1040, 10.0)]
		public double MarkSize
		{
			get
			{
				OnProperty();
				return _markSize;
			}
			set
			{
				OnProperty();
				// Zero and negative sizes throw, so ScaledMarkSize stays positive whenever
				// _overallScale is positive.
				if (value <= double.Epsilon)
				{
					throw new global::Autodesk.AutoCAD.Runtime.Exception((ErrorStatus)151);
				}
				_markSize = value;
			}
		}

		/// <summary>
		/// Размер "носителя" метки в единицах чертежа
		/// </summary>
		protected double ScaledMarkSize
		{
			get
			{
				// Example: MarkSize 10 with _overallScale 0.5 gives 5 drawing units.
				return MarkSize * _overallScale;
			}
		}
	}
}
