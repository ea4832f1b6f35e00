/*
 * Declares the weld assembly style, which adds no settings to Style. Its attributes name it and
 * attach the properties-subgroup converter.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("WeldAssembly"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class WeldAssemblyStyle : Style, IWeldAssemblyStyle
	{
		public WeldAssemblyStyle()
		{
		}
	}
}
