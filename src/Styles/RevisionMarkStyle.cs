/*
 * Extends TextualStyle with a second, smaller text height for revision marks, 2.5 by default.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("RevisionMark"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class RevisionMarkStyle : TextualStyle, IRevisionMarkStyle
	{
		private double _textHeightSmall = 2.5;

		[SibDisplayName("TextHeightSmall"), SibCategory("Overridable")]
		public double TextHeightSmall
		{
			get
			{
				return this._textHeightSmall;
			}
			set
			{
				// Zero and negative heights are dropped and the previous value kept; only values
				// above double.Epsilon are stored.
				if (value > double.Epsilon)
				{
					this._textHeightSmall = value;
				}
			}
		}

		public RevisionMarkStyle()
		{
		}
	}
}
