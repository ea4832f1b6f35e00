/*
 * Holds hole filling style settings directly on Style: an axis overhang and a screw angle. The
 * angle is shown through DegreeConverter.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("HoleFilling"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class HoleFillingStyle : Style, IHoleFillingStyle
	{
		private double _axisOverhang = 2;

		/// <summary>
		/// Kept in radians: 1.0 * π / 18 ≈ 0.1745, which is 10 degrees.
		/// </summary>
		private double _screwAngle = 1.0 * Math.PI / 18.0;

		[SibCategory("Global"), SibDisplayName("S_HoleFillingAxisOverhang")]
		public double AxisOverhang
		{
			get
			{
				return this._axisOverhang;
			}
			set
			{
				// Neither setter validates, so any double, including negative values, is stored.
				this._axisOverhang = value;
			}
		}

		[SibDisplayName("S_HoleFillingScrewAngle"), SibCategory("Global"), TypeConverter(typeof(DegreeConverter))]
		public double ScrewAngle
		{
			get
			{
				return this._screwAngle;
			}
			set
			{
				this._screwAngle = value;
			}
		}

		public HoleFillingStyle()
		{
		}
	}
}
