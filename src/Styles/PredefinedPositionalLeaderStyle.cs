/*
 * Subclass of PositionalLeaderStyle with no members of its own. It carries a fixed PredefinedStyle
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
	[Serializable()]
	[ReadOnly(true)]
	[PredefinedStyle("16F0907F-AA8E-41b8-BEC8-DEDCCCB9E81A")]
	internal class PredefinedPositionalLeaderStyle : PositionalLeaderStyle
	{
	}
}
