/*
 * Subclass of FragmentMarkStyle with no members of its own. It carries a fixed PredefinedStyle id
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
	[Serializable, ReadOnly(true), PredefinedStyle("61AF810A-3106-416e-836A-E09BF44E90D6")]
	internal class PredefinedFragmentMarkStyle : FragmentMarkStyle
	{
	}
}
