/*
 * A fixed-size modal dialog in which a PropertyGrid, reached through Grid, fills the area above a
 * bottom strip holding OK and Cancel, and each button closes the dialog with its own DialogResult.
 */
using System.Windows.Forms;

namespace Telrarex.UI
{
    /// <summary>
    /// Окно с таблицей свойств объекта (см. ObjectEditor)
    /// </summary>
    class PropertyForm : Form
    {
        private PropertyGrid propertyGrid;

        public PropertyGrid Grid
        {
            get { return propertyGrid; }
        }

        public PropertyForm()
        {
            propertyGrid = new PropertyGrid();
            propertyGrid.Dock = DockStyle.Fill;

            Button buttonOk = new Button();
            buttonOk.Text = "OK";
            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.Dock = DockStyle.Right;

            Button buttonCancel = new Button();
            buttonCancel.Text = "Cancel";
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Dock = DockStyle.Right;

            Panel panelButtons = new Panel();
            panelButtons.Dock = DockStyle.Bottom;
            panelButtons.Height = 29;
            panelButtons.Padding = new Padding(3);
            // Both buttons dock Right, and the one added later is docked first, so Cancel ends up
            // at the right edge with OK to its left.
            panelButtons.Controls.Add(buttonOk);
            panelButtons.Controls.Add(buttonCancel);

            // The grid is added before the panel so that the panel docks to the bottom first and
            // the Fill grid gets only the space left above it.
            Controls.Add(propertyGrid);
            Controls.Add(panelButtons);

            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            ClientSize = new System.Drawing.Size(350, 450);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
