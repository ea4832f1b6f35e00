/*
 * Subclass of HoleFillingStyle with no members of its own. It carries a fixed PredefinedStyle id
 * and is marked ReadOnly(true).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, PredefinedStyle("F194437C-CAA4-4721-B995-A6141F2D77B4"), ReadOnly(true)]
	internal class PredefinedHoleFillingStyle : HoleFillingStyle
	{
	}
}
