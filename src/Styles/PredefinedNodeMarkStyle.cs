/*
 * Subclass of NodeMarkStyle adding no members. It carries a fixed PredefinedStyle id and is marked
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
	[Serializable, ReadOnly(true), PredefinedStyle("7D1FA3D8-4FD6-4dc5-8401-9F27DB61B13A")]
	internal class PredefinedNodeMarkStyle : NodeMarkStyle
	{
	}
}
