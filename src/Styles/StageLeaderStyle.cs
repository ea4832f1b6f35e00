/*
 * Declares the stage leader style, which takes its settings from TextualAlignedArrowCommonStyle
 * but changes the default text alignment.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("StageLeaderStyle"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class StageLeaderStyle : TextualAlignedArrowCommonStyle, IStageLeaderStyle
	{
		public StageLeaderStyle()
		{
			// The base constructor runs first, so this replaces whatever alignment it set with
			// center alignment.
			this._textAlignment = TextAlignmentType.CenterAlignment;
		}
	}
}
