/*
 * Subclass of DeadJointStyle adding no members. It carries a fixed PredefinedStyle id and is
 * marked ReadOnly(true).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;
using System;
using System.ComponentModel;
using System.Drawing.Design;

namespace Telrarex.Styles
{
	[Serializable, PredefinedStyle("658702D2-43DB-410a-BDFF-88B0BCF5EE26"), ReadOnly(true)]
	internal class PredefinedDeadJointStyle : DeadJointStyle
	{
	}
}
