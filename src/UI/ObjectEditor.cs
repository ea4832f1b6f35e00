/*
 * Lets a property grid edit an object-valued property in a modal PropertyForm whose own grid shows
 * that same object. EditValue returns the value it received, so any changes come from the form's
 * grid editing that object directly, and no form is shown when the host offers no editor service.
 */
using System;
using System.Drawing.Design;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Security.Permissions;

namespace Telrarex.UI
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    class ObjectEditor : UITypeEditor
    {
        public ObjectEditor()
        {
        }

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

            if (edSvc != null)
            {
                PropertyForm frm = new PropertyForm();
                frm.Grid.SelectedObject = value;
                edSvc.ShowDialog(frm);
            }

            return value;
        }
    }
}
