/*
 * Provides property-editing helpers for the application's UI. MultiplicityConverter gives the
 * property grid a fixed drop-down of the multiplicities allowed for the FormatStyle being edited.
 * LineWeightCtrl hosts AutoCAD's line weight picker in a zero-height control that keeps the picker
 * above its visible area. It opens the picker's drop-down list on double-click, or shortly after
 * gaining focus, by sending a combo box message through the picker's non-public WndProc, which it
 * finds by reflection. Picking an entry raises the Return dialog key, and the LineWeight property
 * converts between the picker text and LineWeight values.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;

namespace Telrarex.UI
{
    class MultiplicityConverter : Int32Converter
    {
        public override TypeConverter.StandardValuesCollection
            GetStandardValues(ITypeDescriptorContext context)
        {
            // Values come from Format.GetValidMultiplicity for the style's Number; for any other
            // edited instance the list is empty, and with exclusive values this leaves nothing to
            // choose.
            if(context.Instance is Telrarex.Styles.FormatStyle)
            {
                Telrarex.Styles.FormatStyle style = 
                    context.Instance as Telrarex.Styles.FormatStyle;                
                int[] val = Format.GetValidMultiplicity(style.Number, false);
                return new TypeConverter.StandardValuesCollection(val);
            }
            return new TypeConverter.StandardValuesCollection(new int[0]);
        }
        
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Set the return value to true if you do not want the user to
            // enter their own values that do not fit into the standard value
            // set here.
            // Return false if you permit the user to enter their own value.

            return true;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // We are setting this to true to indicate that we do want to have
            // a list of available values for the property to choose from.

            return true;
        }
    }

    class LineWeightCtrl : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer
            // 
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // LineWeightCtrl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Name = "LineWeightCtrl";
            this.Size = new System.Drawing.Size(48, 24);
            this.DoubleClick += new System.EventHandler(this.LineWeightCtrl_DoubleClick);
            this.Enter += new System.EventHandler(this.LineWeightCtrl_Enter);
            this.ResumeLayout(false);

        }
        
        /// <summary>
        /// Win32 combo box message that shows the drop-down list when wParam is 1 and hides it when
        /// it is 0.
        /// </summary>
        private const int CB_SHOWDROPDOWN = 0x14f;
        private const int CB_GETCURSEL = 0x147;
        private const int CB_GETLBTEXT = 0x148;
        private const int CB_ERR = -1;


        /// <summary>
        /// A read parses the picker text with LineWeightConverter, and any conversion failure falls
        /// back to ByLayer. A write formats the value as text and puts it in the picker.
        /// </summary>
        public LineWeight LineWeight
        {
            get
            {
                try
                {
                    return (LineWeight)m_converter.ConvertFrom(m_picker.Text);
                }
                catch (System.Exception e)
                {
                    string s = e.Message;
                }                
                return LineWeight.ByLayer;
            }
            set
            {                
                m_picker.Text = (string)m_converter.ConvertTo(value, typeof(string));
            }
        }

        private LineWeightConverter m_converter = new LineWeightConverter();
        private Autodesk.AutoCAD.Internal.LineWeightPicker m_picker = new Autodesk.AutoCAD.Internal.LineWeightPicker();
        private object m_lineWeight = 1;
        System.Reflection.MethodInfo m_wndProc;
        
        /// <summary>
        /// Height 0 and a negative Top keep the picker outside the control's visible area. The
        /// WndProc method is looked up once here and reused for every later message.
        /// </summary>
        public LineWeightCtrl()
        {
            InitializeComponent();
            this.Height = 0;
            m_picker.Top = -m_picker.Height;
            m_picker.Left = 0;
            m_picker.SelectionChanged += ProcessSelectChanged;
            Type t = typeof(Autodesk.AutoCAD.Internal.LineWeightPicker);
            m_wndProc = t.GetMethod("WndProc",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic);
            Controls.Add(m_picker);
        }

        /// <summary>
        /// Calls the picker's non-public WndProc by reflection, as if Windows had delivered the
        /// message.
        /// </summary>
        protected void CBWndProc(ref Message msg)
        {
            m_wndProc.Invoke(m_picker, new Object[] { msg });
        }

        /// <summary>
        /// Builds a message addressed to the picker's window; reading Handle creates that window if
        /// it does not exist yet.
        /// </summary>
        protected int CBWndProc(int msgCode, int wParam, int lParam)
        {
            Message msg = new Message();
            msg.HWnd = m_picker.Handle;
            msg.Msg = msgCode;
            msg.WParam = new IntPtr(wParam);
            msg.LParam = new IntPtr(lParam);
            CBWndProc(ref msg);
            return msg.Result.ToInt32();
        }

        protected IntPtr CBWndProc(int msgCode, IntPtr wParam, IntPtr lParam)
        {
            Message msg = new Message();
            msg.HWnd = m_picker.Handle;
            msg.Msg = msgCode;
            msg.WParam = wParam;
            msg.LParam = lParam;
            CBWndProc(ref msg);
            return msg.Result;
        }

        /// <summary>
        /// Any failure, such as WndProc not being found by reflection, is ignored, and the list
        /// simply does not open.
        /// </summary>
        public void DropDown(bool bDrop)
        {
            try
            {
                int wp = (bDrop == true) ? 1 : 0;
                CBWndProc(CB_SHOWDROPDOWN, wp, 0);
            }
            catch (System.Exception)
            {
            }
        }

        private void ShowControl()
        {
            m_picker.Top = -m_picker.Height;
            m_picker.Left = 0;
            // The picker is at least 100 pixels wide: on the designer's 48-wide control it becomes
            // 100, while a 150-wide control gives 150.
            m_picker.Width = Math.Max(100, this.Width);
            DropDown(true);
        }

        private void LineWeightCtrl_DoubleClick(object sender, EventArgs e)
        {
            ShowControl();        
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer first makes each Enter event open the list only once.
            timer.Enabled = false;
            ShowControl();
        }

        private void LineWeightCtrl_Enter(object sender, EventArgs e)
        {
            // Opening waits for the timer's first tick instead of happening inside the Enter
            // event; the interval is not set, so the Windows Forms default of 100 ms applies.
            timer.Start();
        }

        private void ProcessSelectChanged(object sender, EventArgs e)
        {
            // Choosing an entry is handled as if Return were pressed, which passes the key up
            // through the parent controls.
            ProcessDialogKey(Keys.Return);
        }
    }
}
