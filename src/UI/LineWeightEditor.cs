/*
 * Drop-down property-grid editor for LineWeight values: a LineWeightCtrl is hosted in the grid's
 * drop-down area and its selection becomes the new value.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Security.Permissions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Telrarex.UI
{
    /// <summary>
    /// Выбор веса линии из выпадающего списка
    /// </summary>
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    class LineWeightEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(
            ITypeDescriptorContext context,
            IServiceProvider provider,
            object value)
        {
            IWindowsFormsEditorService edSvc =
                (IWindowsFormsEditorService)provider.GetService(
                typeof(IWindowsFormsEditorService));

            // A value that is not a LineWeight, null included, or a missing editor service returns
            // the value untouched.
            if (edSvc != null && value is LineWeight)
            {
                using (LineWeightCtrl ctrl = new LineWeightCtrl())
                {
                    ctrl.LineWeight = (LineWeight)value;
                    // DropDownControl blocks until the drop-down closes, so the LineWeight read
                    // next is the final pick; the control is disposed right after.
                    edSvc.DropDownControl(ctrl);
                    return ctrl.LineWeight;
                }
            }

            return value;
        }
    }
}
