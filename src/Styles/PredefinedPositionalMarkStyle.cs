/*
 * Subclass of PositionalMarkStyle with no members of its own. It carries a fixed PredefinedStyle
 * id and is marked ReadOnly(true).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, PredefinedStyle("C32571ED-288E-427c-8B03-A6277EC61281"), ReadOnly(true)]
	internal class PredefinedPositionalMarkStyle : PositionalMarkStyle
	{
	}
}
