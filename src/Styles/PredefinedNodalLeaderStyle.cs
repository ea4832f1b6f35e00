/*
 * Subclass of NodalLeaderStyle with no members of its own. It carries a fixed PredefinedStyle id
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
	[Serializable, PredefinedStyle("CB39AE83-ED0D-4ee4-9485-608277DB59BE"), ReadOnly(true)]
	internal class PredefinedNodalLeaderStyle : NodalLeaderStyle
	{
	}
}
