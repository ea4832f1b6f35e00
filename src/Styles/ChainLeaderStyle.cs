/*
 * Declares the chain leader style, which takes every setting from TextualAlignedArrowCommonStyle
 * and adds nothing. Its attributes name it and attach the properties-subgroup converter.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("ChainLeader"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class ChainLeaderStyle : TextualAlignedArrowCommonStyle, IChainLeaderStyle
	{
		public ChainLeaderStyle()
		{
		}
	}
}
