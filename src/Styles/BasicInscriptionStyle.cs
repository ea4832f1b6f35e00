/*
 * Declares the basic inscription style type, which adds no fields or properties to Style. Its
 * attributes name it and attach the properties-subgroup type converter.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("BasicInscription"), TypeConverter(typeof(PropertiesSubgroupConverter))]
	internal class BasicInscriptionStyle : Style, IBasicInscriptionStyle
	{
		public BasicInscriptionStyle()
		{
		}
	}
}
