/*
 * Holds node mark text settings directly on Style rather than through TextualStyle. It stores a
 * text style name, chosen through TextStyleNameConverter, and two text heights, 3.5 and 2.5 by
 * default.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("NodeMark"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class NodeMarkStyle : Style, INodeMarkStyle
	{
		private string _textStyleName = "GOST-2.304_Type-B";

		private double _textHeight = 3.5;

		private double _textHeightSmall = 2.5;

		[SibCategory("Overridable"), SibDisplayName("TextStyleName"), TypeConverter(typeof(TextStyleNameConverter))]
		public string TextStyleName
		{
			get
			{
				return this._textStyleName;
			}
			set
			{
				// The name is stored as given, with no check that such a text style exists.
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
				// Both height setters need a value strictly above double.Epsilon. Zero and
				// negatives are dropped and the previous height kept, so setting 0 after 3.5
				// leaves 3.5.
				if (value > double.Epsilon)
				{
					this._textHeight = value;
				}
			}
		}

		[SibCategory("Overridable"), SibDisplayName("TextHeightSmall")]
		public double TextHeightSmall
		{
			get
			{
				return this._textHeightSmall;
			}
			set
			{
				if (value > double.Epsilon)
				{
					this._textHeightSmall = value;
				}
			}
		}

		public NodeMarkStyle()
		{
		}
	}
}
