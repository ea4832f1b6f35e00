/*
 * Extends NodalCommonStyle with four lengths for the secant line: outdent, length, thickness and
 * text location indent. Each is a plain field wrapper with no validation.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("NodalSecantLeader"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class NodalSecantLeaderStyle : NodalCommonStyle, INodalSecantLeaderStyle
	{
		/// <summary>
		/// Defaults are 3, 10, 1 and 5. The setters store any value, so zero or negative lengths
		/// reach whatever code reads them.
		/// </summary>
		private double _lineOutdent = 3;

		private double _lineLength = 10;

		private double _lineThickness = 1;

		private double _textLocationIndent = 5;

		[SibCategory("Global"), SibDisplayName("LineOutdent")]
		public double LineOutdent
		{
			get
			{
				return this._lineOutdent;
			}
			set
			{
				this._lineOutdent = value;
			}
		}

		[SibCategory("Global"), SibDisplayName("LineLength")]
		public double LineLength
		{
			get
			{
				return this._lineLength;
			}
			set
			{
				this._lineLength = value;
			}
		}

		[SibCategory("Global"), SibDisplayName("LineThickness")]
		public double LineThickness
		{
			get
			{
				return this._lineThickness;
			}
			set
			{
				this._lineThickness = value;
			}
		}

		[SibDisplayName("TextLocationIndent"), SibCategory("Global")]
		public double TextLocationIndent
		{
			get
			{
				return this._textLocationIndent;
			}
			set
			{
				this._textLocationIndent = value;
			}
		}

		public NodalSecantLeaderStyle()
		{
		}
	}
}
