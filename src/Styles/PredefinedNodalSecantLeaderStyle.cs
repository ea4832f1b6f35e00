/*
 * Subclass of NodalSecantLeaderStyle with no members of its own. It carries a fixed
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
	[Serializable, PredefinedStyle("9E27BE5C-16D4-44b6-9C5D-A81EE7F6503F"), ReadOnly(true)]
	internal class PredefinedNodalSecantLeaderStyle : NodalSecantLeaderStyle
	{
	}
}
