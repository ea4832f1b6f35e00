/*
 * Dialog for application settings held in UserOptions.Instance: the user-profile file path and
 * three switches. Fields are refilled from the options each time the form becomes visible, so a
 * reused instance shows no leftover edits. OK writes every field back, saves, and reloads the user
 * profile into StyleManager.Default only when the path changed; Cancel leaves the options
 * untouched. F1 and the title-bar help button open the same topic of the compiled help file beside
 * the assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Telrarex.Common;
using Telrarex.Styles;

namespace Telrarex.UI
{
    /// <summary>
    /// Настройки приложения (UserOptions)
    /// </summary>
    internal class OptionsForm : Form
    {
        public OptionsForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// При каждом показе окна значения берутся из текущих настроек
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible)
            {
                // Loading runs before base.OnVisibleChanged, so VisibleChanged subscribers already
                // see the loaded values.
                LoadOptions();
            }
            base.OnVisibleChanged(e);
        }

        private void LoadOptions()
        {
            UserOptions options = UserOptions.Instance;
            textBox_UserProfilePath.Text = options.UserProfilePath;
            checkBox_ApplyToAllDrawings.Checked = options.ApplyToAllDrawings;
            checkBox_AddStylesImmediately.Checked = options.AddStylesImmediately;
            checkBox_SaveProxyGraphics.Checked = options.SaveProxyGraphics;
        }

        private void button_OK_Click(object sender, EventArgs e)
        {
            try
            {
                UserOptions options = UserOptions.Instance;
                string path = textBox_UserProfilePath.Text.Trim();
                // Blank or whitespace-only input stands for the default profile path, so an empty
                // path is never stored from here.
                if (path.Length == 0)
                {
                    path = UserProfile.DefaultPath;
                }
                // Compared case-insensitively, as Windows file paths are, so changing only letter
                // case does not trigger a reload.
                bool pathChanged = !string.Equals(path, options.UserProfilePath,
                                                  StringComparison.OrdinalIgnoreCase);

                options.UserProfilePath = path;
                options.ApplyToAllDrawings = checkBox_ApplyToAllDrawings.Checked;
                options.AddStylesImmediately = checkBox_AddStylesImmediately.Checked;
                options.SaveProxyGraphics = checkBox_SaveProxyGraphics.Checked;
                // Options are saved before the reload, so a failing profile load does not undo the
                // saved settings.
                options.Save();

                if (pathChanged)
                {
                    UserProfile.Default.LoadByCurrentPath(StyleManager.Default);
                }
            }
            catch (Exception exc)
            {
                // button_OK's DialogResult is OK and the handler does not reset it, so after the
                // message a modally shown form still closes.
                MessageBox.Show(exc.Message,
                                Telrarex.Properties.Resources.Error,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
        }

        private void button_Browse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "XML (*.xml)|*.xml|*.*|*.*";
                dlg.DefaultExt = "xml";
                // Lets the user name a profile file that does not exist yet.
                dlg.CheckFileExists = false;
                // Path.GetDirectoryName and GetFileName can throw on illegal path characters; the
                // empty catch then opens the dialog without a preset location.
                try
                {
                    string path = textBox_UserProfilePath.Text.Trim();
                    if (path.Length > 0)
                    {
                        dlg.InitialDirectory = Path.GetDirectoryName(path);
                        dlg.FileName = Path.GetFileName(path);
                    }
                }
                catch (Exception)
                {
                }

                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    textBox_UserProfilePath.Text = dlg.FileName;
                }
            }
        }

        private void ShowHelp()
        {
            // The .chm is looked up in the HelpPath resource folder next to the executing assembly
            // and opened at the options topic.
            Help.ShowHelp(this, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + Properties.Resources.HelpPath + "\\SPDSExtension.chm", "Html\\Options System.htm");
        }

        private void OptionsForm_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            // Handled keeps the request from reaching parent controls' handlers.
            hlpevent.Handled = true;
            ShowHelp();
        }

        private void OptionsForm_HelpButtonClicked(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel stops the form from entering what's-this help mode, so the button opens the
            // help file instead.
            e.Cancel = true;
            ShowHelp();
        }

        #region Designer code

        private Label label_UserProfilePath;
        private TextBox textBox_UserProfilePath;
        private Button button_Browse;
        private CheckBox checkBox_ApplyToAllDrawings;
        private CheckBox checkBox_AddStylesImmediately;
        private CheckBox checkBox_SaveProxyGraphics;
        private Button button_OK;
        private Button button_Cancel;

        /// <summary>
        /// Path row on top, three check boxes below, OK and Cancel anchored bottom right;
        /// AcceptButton and CancelButton bind Enter and Esc to them.
        /// </summary>
        private void InitializeComponent()
        {
            this.label_UserProfilePath = new System.Windows.Forms.Label();
            this.textBox_UserProfilePath = new System.Windows.Forms.TextBox();
            this.button_Browse = new System.Windows.Forms.Button();
            this.checkBox_ApplyToAllDrawings = new System.Windows.Forms.CheckBox();
            this.checkBox_AddStylesImmediately = new System.Windows.Forms.CheckBox();
            this.checkBox_SaveProxyGraphics = new System.Windows.Forms.CheckBox();
            this.button_OK = new System.Windows.Forms.Button();
            this.button_Cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.label_UserProfilePath.AutoSize = true;
            this.label_UserProfilePath.Location = new System.Drawing.Point(12, 15);
            this.label_UserProfilePath.Name = "label_UserProfilePath";
            this.label_UserProfilePath.Text = "User profile:";
            this.textBox_UserProfilePath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox_UserProfilePath.Location = new System.Drawing.Point(12, 33);
            this.textBox_UserProfilePath.Name = "textBox_UserProfilePath";
            this.textBox_UserProfilePath.Size = new System.Drawing.Size(325, 20);
            this.textBox_UserProfilePath.TabIndex = 0;
            this.button_Browse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button_Browse.Location = new System.Drawing.Point(343, 31);
            this.button_Browse.Name = "button_Browse";
            this.button_Browse.Size = new System.Drawing.Size(29, 23);
            this.button_Browse.TabIndex = 1;
            this.button_Browse.Text = "...";
            this.button_Browse.Click += new System.EventHandler(this.button_Browse_Click);
            this.checkBox_ApplyToAllDrawings.AutoSize = true;
            this.checkBox_ApplyToAllDrawings.Location = new System.Drawing.Point(12, 68);
            this.checkBox_ApplyToAllDrawings.Name = "checkBox_ApplyToAllDrawings";
            this.checkBox_ApplyToAllDrawings.TabIndex = 2;
            this.checkBox_ApplyToAllDrawings.Text = "Apply style changes to all drawings";
            this.checkBox_AddStylesImmediately.AutoSize = true;
            this.checkBox_AddStylesImmediately.Location = new System.Drawing.Point(12, 91);
            this.checkBox_AddStylesImmediately.Name = "checkBox_AddStylesImmediately";
            this.checkBox_AddStylesImmediately.TabIndex = 3;
            this.checkBox_AddStylesImmediately.Text = "Add styles to the drawing immediately";
            this.checkBox_SaveProxyGraphics.AutoSize = true;
            this.checkBox_SaveProxyGraphics.Location = new System.Drawing.Point(12, 114);
            this.checkBox_SaveProxyGraphics.Name = "checkBox_SaveProxyGraphics";
            this.checkBox_SaveProxyGraphics.TabIndex = 4;
            this.checkBox_SaveProxyGraphics.Text = "Save proxy graphics";
            this.button_OK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button_OK.Location = new System.Drawing.Point(216, 148);
            this.button_OK.Name = "button_OK";
            this.button_OK.Size = new System.Drawing.Size(75, 23);
            this.button_OK.TabIndex = 5;
            this.button_OK.Text = "OK";
            this.button_OK.Click += new System.EventHandler(this.button_OK_Click);
            this.button_Cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Cancel.Location = new System.Drawing.Point(297, 148);
            this.button_Cancel.Name = "button_Cancel";
            this.button_Cancel.Size = new System.Drawing.Size(75, 23);
            this.button_Cancel.TabIndex = 6;
            this.button_Cancel.Text = "Cancel";
            this.AcceptButton = this.button_OK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button_Cancel;
            this.ClientSize = new System.Drawing.Size(384, 183);
            this.Controls.Add(this.label_UserProfilePath);
            this.Controls.Add(this.textBox_UserProfilePath);
            this.Controls.Add(this.button_Browse);
            this.Controls.Add(this.checkBox_ApplyToAllDrawings);
            this.Controls.Add(this.checkBox_AddStylesImmediately);
            this.Controls.Add(this.checkBox_SaveProxyGraphics);
            this.Controls.Add(this.button_OK);
            this.Controls.Add(this.button_Cancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.HelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Options";
            this.HelpButtonClicked += new System.ComponentModel.CancelEventHandler(this.OptionsForm_HelpButtonClicked);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.OptionsForm_HelpRequested);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
