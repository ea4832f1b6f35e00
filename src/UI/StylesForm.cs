/*
 * Dialog that hosts a StylesCtrl filling its client area. On closing it asks the control about
 * unsaved style changes, and it either stays open on Cancel or saves StyleManager.Default to the
 * current user-profile path.
 */
using System;
using System.Windows.Forms;
using Telrarex.Styles;
using Telrarex.Common;
using Telrarex.Properties;

namespace Telrarex.UI
{
    class StylesForm : Form
    {
        #region Properties

        internal StylesCtrl Control {
            get {
                return _stylesCtrl;
            }
        }
        #endregion

        #region Attributes
        private StylesCtrl _stylesCtrl;
        private System.ComponentModel.IContainer components = null;
        private Button button_Cancel;
        #endregion

        public StylesForm()
        {
            InitializeComponent();

            try {
                // Added after InitializeComponent and brought to the front so it covers the cancel
                // button, which still closes the form through CancelButton. If creation fails, the
                // error is ignored and _stylesCtrl stays null.
                _stylesCtrl = new StylesCtrl();
                _stylesCtrl.Dock = DockStyle.Fill;
                Controls.Add(_stylesCtrl);
                _stylesCtrl.BringToFront();
            }
            catch (Exception) { }
        }

        private void StylesForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try {
                // Cancel keeps the form open. If an exception is raised, a message is shown and
                // closing goes ahead without saving.
                DialogResult res = _stylesCtrl.CheckForStyleChanged2(true);
                if (res == DialogResult.Cancel) {
                    e.Cancel = true;
                } else {
                    UserProfile.Default.SaveByCurrentPath(StyleManager.Default);
                }
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void button_Cancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void StylesForm_VisibleChanged(object sender, EventArgs e) {
            // The tree is refreshed only when the form becomes visible and the control reports
            // that it reset properties not covered by the hash.
            if (Visible && Control.ResetCurrentNonHashProperties()) {
                Control.UpdateTree();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StylesForm));
            this.button_Cancel = new Button();
            this.SuspendLayout();
            // 
            // button_Cancel
            // 
            this.button_Cancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(this.button_Cancel, "button_Cancel");
            this.button_Cancel.Name = "button_Cancel";
            this.button_Cancel.TabStop = false;
            this.button_Cancel.UseVisualStyleBackColor = true;
            this.button_Cancel.Click += new EventHandler(this.button_Cancel_Click);
            // 
            // StylesForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.button_Cancel;
            this.Controls.Add(this.button_Cancel);
            this.KeyPreview = true;
            this.MinimizeBox = false;
            this.Name = "StylesForm";
            this.VisibleChanged += new EventHandler(this.StylesForm_VisibleChanged);
            this.FormClosing += new FormClosingEventHandler(this.StylesForm_FormClosing);
            this.ResumeLayout(false);
        }
    }
}
