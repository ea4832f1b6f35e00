/*
 * Holds positional mark text settings directly on Style: a text style name, picked through
 * TextStyleNameConverter, and a main text height.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("PositionalMark"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class PositionalMarkStyle : Style, IPositionalMarkStyle
	{
		private string _textStyleName = "GOST-2.304_Type-B";

		private double _textHeight = 3.5;

		[SibDisplayName("TextStyleName"), SibCategory("Overridable"), TypeConverter(typeof(TextStyleNameConverter))]
		public string TextStyleName
		{
			get
			{
				return this._textStyleName;
			}
			set
			{
				// Any string is accepted, including null.
				this._textStyleName = value;
			}
		}

		[SibCategory("Overridable"), SibDisplayName("TextHeight")]
		public double TextHeight
		{
			get
			{
				return this._textHeight;
			}
			set
			{
				// Heights not above double.Epsilon, such as 0 or -1, are ignored, and the height
				// stays at its previous value.
				if (value > double.Epsilon)
				{
					this._textHeight = value;
				}
			}
		}

		public PositionalMarkStyle()
		{
		}
	}
}
