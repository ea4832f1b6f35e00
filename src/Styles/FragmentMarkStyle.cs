/*
 * Holds the fragment mark style settings on top of TextualStyle: a minimum leader offset, default
 * 4, and a brace radius, default 5.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("FragmentMark"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class FragmentMarkStyle : TextualStyle, IFragmentMarkStyle
	{
		private double _minimalLeaderOffset = 4;

		private double _braceRadius = 5;

		[SibDisplayName("MinimalLeaderOffset"), SibCategory("Global")]
		public double MinimalLeaderOffset
		{
			get
			{
				return this._minimalLeaderOffset;
			}
			set
			{
				// Neither setter here validates, so negative or zero offsets and radii are stored
				// as given.
				this._minimalLeaderOffset = value;
			}
		}

		[SibDisplayName("BraceRadius"), SibCategory("Global")]
		public double BraceRadius
		{
			get
			{
				return this._braceRadius;
			}
			set
			{
				this._braceRadius = value;
			}
		}

		public FragmentMarkStyle()
		{
		}
	}
}
