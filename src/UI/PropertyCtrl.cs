/*
 * Wraps a PropertyGrid with a combo box of IComboItem groups, Save and Cancel buttons and an
 * "apply to all" check box. At construction the control's own tool strip items are moved into the
 * grid's built-in tool strip and the own strip is removed, so the combo shows on the grid's
 * toolbar. Choosing a combo item loads that item's Objects into the grid. Save and Cancel only
 * raise OnSave and OnCancel; Save then sends a regen to the active document. On resize the combo
 * is re-widened, and the button panel switches between one row and two rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Telrarex.Styles;
using Telrarex.Entities;

namespace Telrarex.UI
{
    /// <summary>
    /// Представление стилей - вывод сгруппированных стилей
    /// </summary>
    internal partial class PropertyCtrl : UserControl
    {
        //Первоначальное расположение кнопок сохранения и отмены 
        Point m_buttonsLocation;
        //Первоначальное расположение чекбокса "Применить ко всем"
        Point m_checkBoxLocation;
        //Первоначальная высота панели с кнопками
        int m_buttonPanelHeight;
        //Предельное положение кнопок 
        int m_xBound;
        //Признак того, что панель была сужена
        bool m_smallSize = false;

        /// <summary>
        /// Признак того, что после сохранения будет выполняться команда регена
        /// </summary>
        private bool m_regenOnSave = true;


        /// <summary>
        /// Регенерировать после сохранения стиля
        /// </summary>
        public bool RegenOnSave
        {
            get { return m_regenOnSave; }
            set { m_regenOnSave = value; }
        }

        /// <summary>
        /// Доступность кнопки "Сохранить"
        /// </summary>
        public bool SaveButtonEnabled
        {
            get { return button_Save.Enabled; }
            set { button_Save.Enabled = value; }
        }

        /// <summary>
        /// Доступность кнопки "Отмена"
        /// </summary>
        public bool CancelButtonEnabled
        {
            get { return button_Cancel.Enabled; }
            set { button_Cancel.Enabled = value; }
        }

        /// <summary>
        /// Доступность переключателя "Применить ко всем"
        /// </summary>
        public bool ApplyToAllEnabled
        {
            get { return checkBox_ApplyToAll.Enabled; }
            set { checkBox_ApplyToAll.Enabled = value; }
        }

        /// <summary>
        /// Видимость переключателя "Применить ко всем"
        /// </summary>
        public bool ApplyToAllVisible
        {
            get { return checkBox_ApplyToAll.Visible; }
            set { checkBox_ApplyToAll.Visible = value; }
        }

        public bool ApplyToAllChecked
        {
            get { return checkBox_ApplyToAll.Checked; }
            set { checkBox_ApplyToAll.Checked = value; }
        }

        /// <summary>
        /// PropertyGrid
        /// </summary>
        public PropertyGrid Grid
        {
            // Exposes the inner grid so callers can set SelectedObject or SelectedObjects
            // directly, bypassing the combo.
            get { return propertyGrid; }
        }

        /// <summary>
        /// Текст в панели ниспадающего списка
        /// </summary>
        public string ComboText
        {
            set { toolStripComboBox_Entity.Text = value; }
            get { return toolStripComboBox_Entity.Text; }
        }

        /// <summary>
        /// Ниспадающий список групп отображаемых объектов
        /// </summary>
        public ToolStripComboBox ComboBox
        {
            get { return toolStripComboBox_Entity; }
        }


        /// <summary>
        /// Событие изменения значения свойства в PropertyGrid
        /// </summary>
        public event PropertyValueChangedEventHandler PropertyValueChanged
        {
            // Subscriptions are forwarded to the inner grid, so handlers receive the grid as
            // sender, not this control.
            add { propertyGrid.PropertyValueChanged += value; }
            remove { propertyGrid.PropertyValueChanged -= value; }
        }



        /// <summary>
        /// Событие, происходящее при нажатии кнопки "Сохранить"
        /// </summary>
        public event EventHandler OnSave;

        /// <summary>
        /// Событие, происходящее при нажатии кнопки "Отмена"
        /// </summary>
        public event EventHandler OnCancel;

        /// <summary>
        /// Событие, происходящее при проверке PropertyGrid
        /// </summary>
        public event CancelEventHandler OnChangeValidating;

        /// <summary>
        /// Видимость группы, относящейся к комбоборксу со стилями
        /// </summary>
        [System.ComponentModel.Category("Design")]
        public bool ShowComboGroup
        {
            get 
            {
                return toolStripComboBox_Entity.Visible;
            }
            set
            {
                // Besides the combo, SetComboGroupVisible shows or hides every item of the grid's
                // toolbar from index 4 onward.
                toolStripComboBox_Entity.Visible = value;
                SetComboGroupVisible(value);
            }
        }



        /// <summary>
        /// Элемент, представляющий объекты, которые
        /// можно просмотреть с помощью PropertyGrid
        /// </summary>
        public interface IComboItem
        {
            /// <summary>
            /// Objects is what the grid shows for this item; ToString supplies the text the combo
            /// box displays for it.
            /// </summary>
            object[] Objects { get; }
            string ToString();
        }


        /// <summary>
        /// Группа объектов, отображаемых в комбобоксе
        /// </summary>
        public PropertyCtrl.IComboItem SelectedComboItem
        {
            set
            {
                // Setting SelectedItem can raise SelectedIndexChanged, which also loads the grid.
                // The grid is set again below so it matches value even when the index does not
                // change.
                ComboBox.SelectedItem = value;

                if (value == null)
                {
                    propertyGrid.SelectedObject = null;
                    return;
                }

                propertyGrid.SelectedObjects = value.Objects;
            }
            get
            {
                return ComboBox.SelectedItem as IComboItem;
            }
        }


        /// <summary>
        /// Создание элемента управления
        /// </summary>
        public PropertyCtrl()
        {
            // InitToolbar runs before the layout values are captured, so they are read after the
            // own tool strip is removed and the grid has moved up.
            InitializeComponent();
            SetMinSize();
            InitToolbar();
            m_buttonsLocation = button_Save.Location;
            m_checkBoxLocation = checkBox_ApplyToAll.Location;
            m_buttonPanelHeight = panel_Buttons.Height;
            // The bound is the check box's right edge less 10. A check box at X 8 and width 150
            // gives 148; Save at or left of that triggers the two-row layout.
            m_xBound = checkBox_ApplyToAll.Location.X 
                       + checkBox_ApplyToAll.Width 
                       - 10;
        }


        /// <summary>
        /// Очистить содержимое выпадающего меню
        /// </summary>
        public void Clear()
        {
            ComboBox.Items.Clear();
            ComboBox.Text = "";
            Grid.SelectedObject = null;
        }


        /// <summary>
        /// Добавить объект в выпадающее меню
        /// </summary>
        public void Add(PropertyCtrl.IComboItem item)
        {
            ComboBox.Items.Add(item);
        }


        /// <summary>
        /// Инициализация панели инструментов
        /// </summary>
        bool InitToolbar()
        {
            try
            {
                // The grid's child at index 3 is cast to ToolStrip. If the cast fails, nothing has
                // changed yet, the catch returns false, and the separate tool strip stays.
                var toolStripProp = (ToolStrip)propertyGrid.Controls[3];

                // Removing index 4 before index 3 keeps index 4 pointing at the intended item; in
                // the other order the second removal would hit an item that had shifted down.
                toolStripProp.Items.RemoveAt(4);
                toolStripProp.Items.RemoveAt(3);

                // Items are copied to a list first because adding a ToolStripItem to another strip
                // takes it out of its current one, which would change this.toolStrip.Items while
                // it is being enumerated.
                List<ToolStripItem> prev = new List<ToolStripItem>();
                foreach (ToolStripItem item in this.toolStrip.Items)
                {
                    prev.Add(item);
                }

                foreach (ToolStripItem item in prev)
                {
                    toolStripProp.Items.Add(item);
                }

                this.Controls.Remove(this.toolStrip);
                // This is the grid's bottom edge. Moving Top to 0 and setting Height to it keeps
                // the bottom in place; for example, Top 25 and Height 200 become Top 0 and Height
                // 225.
                int prevGridHeight = propertyGrid.Top + propertyGrid.Height;
                propertyGrid.Top = 0;
                propertyGrid.Height = prevGridHeight;
                this.toolStripButton_Select.Visible = false;
                return true;
            }
            catch (Exception exc)
            {
                return false;
            }
        }


        /// <summary>
        /// Минимальный размер окна
        /// </summary>
        void SetMinSize()
        {
            try
            {
                // Only under a ru-RU UI culture is the minimum width raised to 300; other cultures
                // keep the designer's minimum of width 0 and height 100.
                if (System.Threading.Thread.CurrentThread.CurrentUICulture.Name == "ru-RU")
                {
                    this.MinimumSize = new Size(300, 100);
                }
            }
            catch (Exception exc)
            {
            }
        }


        /// <summary>
        /// Показ сообщения об ошибки
        /// </summary>
        void ShowError(string message)
        {
            MessageBox.Show(message,
                            Telrarex.Properties.Resources.Error,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
        }


        /// <summary>
        /// Показать/скрыть группу, с помощью которой выбирается стиль
        /// </summary>
        void SetComboGroupVisible(bool visible)
        {
            try
            {
                var toolStripProp = (ToolStrip)propertyGrid.Controls[3];

                int count = toolStripProp.Items.Count;
                // Index 4 onward is changed; earlier items of the grid's toolbar keep their
                // visibility.
                for (int i = 4; i < count; ++i)
                {
                    var item = toolStripProp.Items[i];
                    item.Visible = visible;
                }

                // The select button stays hidden whichever way visibility is switched.
                this.toolStripButton_Select.Visible = false;
            }
            catch (Exception exc)
            {
            }
        }


    #region DEBUG

        private void manyStylesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Shows a style and a clone whose TextHeight is 2.0 larger side by side, so the
                // grid shows a multi-object selection in which one property differs. The combo
                // text is set by hand because no IComboItem is selected.
                var style = StyleManager.StageLeader;
                var clone = (StageLeaderStyle)style.Clone();
                clone.TextHeight = style.TextHeight + 2.0;
                var objs = new object[] { style, clone };
                this.propertyGrid.SelectedObjects = objs;
                ComboText = "StageLeader (various)";
            }
            catch (Exception exc)
            { }
        }


        private void differentTypeStylesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Puts two styles of different types in the grid at once, so only the properties
                // they share are listed.
                var style1 = StyleManager.StageLeader;
                var style2 = StyleManager.PositionalLeader;
                var objs = new object[] { style1, style2 };
                this.propertyGrid.SelectedObjects = objs;

                ComboText = "StageLeader & PositionalLeader";
            }
            catch (Exception exc)
            { }
        }

    #endregion



        private void button_Save_Click(object sender, EventArgs e)
        {
            // OnSave handlers run first; the regen below is queued only after they return.
            if (OnSave != null)
            {
                OnSave(this, e);
            }

            if (m_regenOnSave)
            {
                try
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    // Queues the underscore-prefixed regen command with a newline on the active
                    // document; the flags activate it, skip wrapping up inactive documents and
                    // echo the command. Any failure, including a missing active document, is shown
                    // in a message box.
                    doc.SendStringToExecute("_regen\n", true, false, true);
                }
                catch (Exception exc)
                {
                    MessageBox.Show(
                        exc.Message,
                        Telrarex.Properties.Resources.Error,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }


        private void button_Cancel_Click(object sender, EventArgs e)
        {
            if (OnCancel != null)
            {
                OnCancel(this, e);
            }
        }


        private void toolStripButton_ShowHelpPanel_Click(object sender, System.EventArgs e)
        {
            // CheckOnClick has already flipped Checked by the time Click fires, so the help panel
            // follows the button's new state.
            this.propertyGrid.HelpVisible = this.toolStripButton_ShowHelpPanel.Checked;
        }


        private void propertyGrid_Validating(object sender, CancelEventArgs e)
        {
            if (OnChangeValidating != null)
            {
                // Handlers may set e.Cancel, which WinForms uses to keep the focus in the grid.
                OnChangeValidating(this, e);
                if (e.Cancel)
                {
                    return;
                }
            }
        }





        private void propertyGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
        }

        private void toolStripComboBox_Entity_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // A null selection, or one that is not an IComboItem, clears the grid. Any error
                // while loading objects is shown to the user.
                var item = ComboBox.SelectedItem as IComboItem;

                if (item == null)
                {
                    Grid.SelectedObject = null;
                }
                else
                {
                    Grid.SelectedObjects = item.Objects;
                }
            }
            catch (Exception exc)
            {
                ShowError(exc.Message);
            }
        }


        private void PropertyCtrl_Resize(object sender, EventArgs e)
        {
            try 
            {
                int comboHeight = this.toolStripComboBox_Entity.Size.Height;
                // The combo is 110 pixels narrower than the control, with 50 as the floor: a width
                // of 300 gives 190, and a width of 120 gives 50.
                int newWidth = Math.Max(this.Width - 110, 50);
                this.toolStripComboBox_Entity.DropDownWidth = newWidth;
                this.toolStripComboBox_Entity.Size = 
                    new Size(newWidth, comboHeight);

                //Если активен режим сузенного окна свойств
                if (m_smallSize)
                {
                    //В этот момент кнопки разъезжаются
                    if (button_Save.Location.X > m_xBound
                        && panel_Buttons.Height != m_buttonPanelHeight)
                    {
                        // Back to one row: once Save is right of m_xBound and the panel is still
                        // taller than at start, the check box moves down one original panel height
                        // and the panel shrinks back.
                        int h = m_buttonPanelHeight;
                        var cl = checkBox_ApplyToAll.Location;
                        checkBox_ApplyToAll.Location = new Point(cl.X, cl.Y + h);
                        panel_Buttons.Height = h;
                        m_smallSize = false;
                    }
                }
                else
                {
                    // Switching to two rows: when Save reaches m_xBound or further left while the
                    // panel is one row high, the panel doubles in height and the check box moves
                    // up one row. m_smallSize keeps each switch from repeating.
                    if (button_Save.Location.X <= m_xBound
                       && panel_Buttons.Height == m_buttonPanelHeight)
                    {
                        int h = m_buttonPanelHeight;
                        panel_Buttons.Height = h * 2;
                        var cl = checkBox_ApplyToAll.Location;
                        checkBox_ApplyToAll.Location = new Point(cl.X, cl.Y - h);
                        m_smallSize = true;
                    }
                }
            }
            catch (Exception exc)
            {
            }
        }
    }
}
