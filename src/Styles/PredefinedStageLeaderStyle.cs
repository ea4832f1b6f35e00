/*
 * Subclass of StageLeaderStyle with no members of its own. It carries a fixed PredefinedStyle id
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
	[Serializable, PredefinedStyle("014D64F8-4EE7-4660-87AF-D0E6E7EC15E4"), ReadOnly(true)]
	internal class PredefinedStageLeaderStyle : StageLeaderStyle
	{
	}
}
