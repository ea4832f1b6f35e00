/*
 * Subclass of FormatStyle adding no members. It carries a fixed PredefinedStyle id and is marked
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
	[Serializable, ReadOnly(true), PredefinedStyle("CC6E3882-6D51-4e09-AB4F-1F9565DD327A")]
	internal class PredefinedFormatStyle : FormatStyle
	{
	}
}
