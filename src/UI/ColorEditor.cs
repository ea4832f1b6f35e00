/*
 * Property-grid editor that opens a modal ColorDialog for an AutoCAD Color: the current value
 * presets the dialog through its Red, Green and Blue components, and an accepted choice is
 * returned as a new RGB color.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Security.Permissions;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace Telrarex.UI
{
    /// <summary>
    /// Выбор цвета (Autodesk.AutoCAD.Colors.Color) в модальном диалоге
    /// </summary>
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    class ColorEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(
            ITypeDescriptorContext context,
            IServiceProvider provider,
            object value)
        {
            IWindowsFormsEditorService edSvc =
                (IWindowsFormsEditorService)provider.GetService(
                typeof(IWindowsFormsEditorService));

            // Without the editor service the value is returned unchanged.
            if (edSvc != null)
            {
                using (ColorDialog dlg = new ColorDialog())
                {
                    dlg.FullOpen = true;
                    AcColor color = value as AcColor;
                    if (color != null)
                    {
                        // Only Red, Green and Blue are copied into the dialog; anything else about
                        // how the color was defined is not shown.
                        dlg.Color = System.Drawing.Color.FromArgb(color.Red, color.Green, color.Blue);
                    }
                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        // The result is always an RGB color, whatever the original was; Cancel
                        // returns the original object.
                        return AcColor.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B);
                    }
                }
            }

            return value;
        }
    }
}
