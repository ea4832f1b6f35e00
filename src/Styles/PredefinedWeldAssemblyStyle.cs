/*
 * Subclass of WeldAssemblyStyle with no members of its own. It carries a fixed PredefinedStyle id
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
	[Serializable, PredefinedStyle("75D76445-F475-439c-9540-B863906A0AD3"), ReadOnly(true)]
	internal class PredefinedWeldAssemblyStyle : WeldAssemblyStyle
	{
	}
}
