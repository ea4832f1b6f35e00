/*
 * Declares a line construction mark style that adds nothing to TextualStyle.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, SibClassName("LineConstructionMarkStyle")]
	internal class LineConstructionMarkStyle : TextualStyle
	{
		public LineConstructionMarkStyle()
		{
		}
	}
}
