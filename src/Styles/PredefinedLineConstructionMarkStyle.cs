/*
 * Subclass of LineConstructionMarkStyle with no members of its own. It carries a fixed
 * PredefinedStyle id and is marked ReadOnly(true).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, PredefinedStyle("BEE42973-6D2A-4169-8E2F-B90335B98939"), ReadOnly(true)]
	internal class PredefinedLineConstructionMarkStyle : LineConstructionMarkStyle
	{
	}
}
