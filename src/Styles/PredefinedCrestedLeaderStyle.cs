/*
 * Subclass of CrestedLeaderStyle with no members of its own. It carries a fixed PredefinedStyle id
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
	[Serializable, ReadOnly(true), PredefinedStyle("05A48DBD-31FD-49a8-BDDC-6097F0391645")]
	internal class PredefinedCrestedLeaderStyle : CrestedLeaderStyle
	{
	}
}
