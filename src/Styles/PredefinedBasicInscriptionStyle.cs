/*
 * Subclass of BasicInscriptionStyle with no members of its own. It carries a fixed PredefinedStyle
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
	[Serializable, PredefinedStyle("F3980F83-CA26-465d-94D0-C8D3EC192221"), ReadOnly(true)]
	internal class PredefinedBasicInscriptionStyle : BasicInscriptionStyle
	{
	}
}
