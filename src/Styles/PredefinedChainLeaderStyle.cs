/*
 * Subclass of ChainLeaderStyle with no members of its own. It carries a fixed PredefinedStyle id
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
	[Serializable, ReadOnly(true), PredefinedStyle("4C9FF6B1-A3F5-4765-8C1E-A8ACCA0BCAB5")]
	internal class PredefinedChainLeaderStyle : ChainLeaderStyle
	{
	}
}
