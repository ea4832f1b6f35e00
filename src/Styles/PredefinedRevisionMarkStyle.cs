/*
 * Subclass of RevisionMarkStyle with no members of its own. It carries a fixed PredefinedStyle id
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
	[Serializable, PredefinedStyle("FEAFDD12-1FEA-496a-88E5-A59BFD77AA11"), ReadOnly(true)]
	internal class PredefinedRevisionMarkStyle : RevisionMarkStyle
	{
	}
}
