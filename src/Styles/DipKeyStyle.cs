/*
 * Holds the dip key style settings on top of TextualStyle: an arrowhead size, and the decimal
 * separator string used with this style.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("DipMark"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class DipKeyStyle : TextualStyle, IDipKeyStyle
	{
		private double _arrowheadSize = 3;

		private string _decimalSeparator = ",";

		[SibDisplayName("ArrowHeadSize"), SibCategory("Overridable")]
		public double ArrowHeadSize
		{
			get
			{
				return this._arrowheadSize;
			}
			set
			{
				// Negative sizes are ignored and the previous value kept; zero is stored.
				if (value >= 0)
				{
					this._arrowheadSize = value;
				}
			}
		}

		[SibDisplayName("DecimalSeparator"), SibCategory("Global")]
		public string DecimalSeparator
		{
			get
			{
				return this._decimalSeparator;
			}
			set
			{
				// No check is made here, so an empty or null separator is stored as given.
				this._decimalSeparator = value;
			}
		}

		public DipKeyStyle()
		{
		}
	}
}
