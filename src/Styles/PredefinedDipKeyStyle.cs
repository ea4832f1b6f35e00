/*
 * Subclass of DipKeyStyle adding no members. It carries a fixed PredefinedStyle id and is marked
 * ReadOnly(true).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, PredefinedStyle("356519F2-CFBA-4032-A8C4-9191084579E5"), ReadOnly(true)]
	internal class PredefinedDipKeyStyle : DipKeyStyle
	{
	}
}
