using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Telrarex.Entities;
using Telrarex.Properties;
using Telrarex.Styles;

namespace Telrarex.UI
{
    /// <summary>
    /// Палитра стилей: стили выбранных объектов, сгруппированные по типу объектов
    /// </summary>
    internal class EntityStyleCtrl : UserControl
    {
        /// <summary>
        /// Элемент списка при пустом выборе
        /// </summary>
        private class NoSelectedStylesItem : PropertyCtrl.IComboItem
        {
            public object[] Objects
            {
                // An empty array leaves the grid blank. Because this item is not EditedStyles,
                // UpdateButtons disables every button.
                get { return new object[0]; }
            }

            public override string ToString()
            {
                return Resources.NoSelectedStyles;
            }
        }

        private PropertyCtrl propertyCtrl;

        /// <summary>
        /// Набор выбранных объектов изменился с момента последнего обновления
        /// </summary>
        private bool m_needUpdate = true;

        /// <summary>
        /// Обновление уже запланировано
        /// </summary>
        private bool m_updatePending = false;

        /// <summary>
        /// Идёт сохранение изменений
        /// </summary>
        private bool m_saving = false;

        public EntityStyleCtrl()
        {
            InitializeComponent();
            ShowNoSelectedStyles();
            StyleSelector.SelectionSetUpdated += StyleSelector_SelectionSetUpdated;
        }

        /// <summary>
        /// Разместить палитру в наборе палитр
        /// </summary>
        public void PlaceTo(Autodesk.AutoCAD.Windows.PaletteSet ps)
        {
            ps.Add(Resources.StylesPalette, this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StyleSelector.SelectionSetUpdated -= StyleSelector_SelectionSetUpdated;
            }
            base.Dispose(disposing);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && m_needUpdate)
            {
                UpdateStyles();
            }
        }

        /// <summary>
        /// Набор выбранных объектов изменился: обновление откладывается
        /// до обработки сообщений, чтобы не замедлять команды
        /// </summary>
        private void StyleSelector_SelectionSetUpdated(object sender, EventArgs e)
        {
            // Applying changes can modify the selected objects and raise this event. The refresh
            // is skipped here because propertyCtrl_OnSave calls UpdateStyles itself once saving
            // finishes.
            if (m_saving)
            {
                return;
            }

            m_needUpdate = true;
            // Only the flag is set when no update can run yet. BeginInvoke needs a window handle,
            // and a hidden palette is refreshed later by OnVisibleChanged. m_updatePending merges
            // a burst of events into one queued update.
            if (m_updatePending || !IsHandleCreated || !Visible)
            {
                return;
            }

            try
            {
                m_updatePending = true;
                BeginInvoke(new MethodInvoker(DelayedUpdate));
            }
            catch (Exception)
            {
                // The pending flag is cleared when queuing fails, so the next event can try again.
                m_updatePending = false;
            }
        }

        private void DelayedUpdate()
        {
            // The flag is cleared before updating, so an event raised during the update queues a
            // fresh one.
            m_updatePending = false;
            if (m_needUpdate && Visible)
            {
                UpdateStyles();
            }
        }

        /// <summary>
        /// Заполнить палитру стилями выбранных объектов
        /// (несохранённые изменения отбрасываются)
        /// </summary>
        private void UpdateStyles()
        {
            // The flag is cleared first, so a selection change during the rebuild marks the
            // palette stale again.
            m_needUpdate = false;

            PropertyCtrl.IComboItem prevItem = propertyCtrl.SelectedComboItem;
            // The group's name is remembered so the same group stays selected after the list is
            // rebuilt.
            string prevName = (prevItem is EditedStyles) ? ((EditedStyles)prevItem).Name : null;

            List<EditedStyles> items = new List<EditedStyles>();
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    PromptSelectionResult sset = doc.Editor.SelectImplied();
                    if (sset.Status == PromptStatus.OK && sset.Value != null)
                    {
                        Database db = doc.Database;
                        // Groups are listed in the order their type is first met in the selection.
                        // The dictionary is used only for lookup.
                        List<Type> types = new List<Type>();
                        Dictionary<Type, List<Style>> groups = new Dictionary<Type, List<Style>>();

                        // The palette runs outside a command, so the document is locked before the
                        // transaction opens.
                        using (doc.LockDocument())
                        {
                            var tm = db.TransactionManager;
                            using (var trns = tm.StartTransaction())
                            {
                                foreach (ObjectId id in sset.Value.GetObjectIds())
                                {
                                    EntityWrapper wrapper = StyleSelector.Open(tm, id, OpenMode.ForRead);
                                    if (wrapper == null || wrapper.Style == null)
                                    {
                                        continue;
                                    }

                                    Style style = wrapper.Style;
                                    Type type = wrapper.GetType();
                                    List<Style> styles;
                                    if (!groups.TryGetValue(type, out styles))
                                    {
                                        styles = new List<Style>();
                                        groups.Add(type, styles);
                                        types.Add(type);
                                    }
                                    // Objects that share a style add it only once, compared by Id.
                                    if (!styles.Exists(s => s.Id == style.Id))
                                    {
                                        styles.Add(style);
                                    }
                                }
                                trns.Commit();
                            }
                        }

                        // Отдельная таблица редактируемых стилей: их группы не меняются
                        var table = new StyleManager.TypedStyleTable(StyleManager.Default, db, true);
                        foreach (Type type in types)
                        {
                            Style[] styles = groups[type].ToArray();
                            // styles[0] always exists, because a group is created only when its
                            // first style is added.
                            string name = Style.GetLocalizedClassName(styles[0].StyleGroupType);
                            EditedStyles item = new EditedStyles(name, styles, table);
                            foreach (Style style in item.Styles)
                            {
                                table.AddIfAbsent(style);
                            }
                            items.Add(item);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            propertyCtrl.Clear();
            if (items.Count == 0)
            {
                ShowNoSelectedStyles();
                return;
            }

            EditedStyles selected = items[0];
            foreach (EditedStyles item in items)
            {
                propertyCtrl.Add(item);
                // If several groups share a name, the last one matching prevName is selected.
                if (item.Name == prevName)
                {
                    selected = item;
                }
            }
            propertyCtrl.SelectedComboItem = selected;
            UpdateButtons();
        }

        /// <summary>
        /// Пустое состояние: нет выбранных стилей
        /// </summary>
        private void ShowNoSelectedStyles()
        {
            propertyCtrl.Clear();
            PropertyCtrl.IComboItem empty = new NoSelectedStylesItem();
            propertyCtrl.Add(empty);
            propertyCtrl.SelectedComboItem = empty;
            UpdateButtons();
        }

        /// <summary>
        /// Доступность кнопок в зависимости от наличия изменений
        /// </summary>
        private void UpdateButtons()
        {
            EditedStyles item = propertyCtrl.SelectedComboItem as EditedStyles;
            // Save and Cancel are enabled only while the selected group has changes. Apply to all
            // needs any real group, and the empty item never counts as one.
            bool changed = item != null && item.IsChanged;
            propertyCtrl.SaveButtonEnabled = changed;
            propertyCtrl.CancelButtonEnabled = changed;
            propertyCtrl.ApplyToAllEnabled = item != null;
        }

        private void propertyCtrl_OnSave(object sender, EventArgs e)
        {
            EditedStyles item = propertyCtrl.SelectedComboItem as EditedStyles;
            if (item == null)
            {
                return;
            }

            // m_saving stays set for the whole apply so selection events from it are ignored. The
            // finally block clears it even when applying fails.
            m_saving = true;
            try
            {
                item.ApplyChanges(propertyCtrl.ApplyToAllChecked);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message,
                                Resources.Error,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
            }
            finally
            {
                m_saving = false;
            }

            // The palette is rebuilt from the document after every save attempt, including a
            // failed one. This handler runs before PropertyCtrl queues its regen.
            UpdateStyles();
        }

        private void propertyCtrl_OnCancel(object sender, EventArgs e)
        {
            EditedStyles item = propertyCtrl.SelectedComboItem as EditedStyles;
            if (item == null)
            {
                return;
            }

            item.CancelChanges();
            // The values are restored inside the objects, and the grid does not notice. Refresh
            // redraws the restored values.
            propertyCtrl.Grid.Refresh();
            UpdateButtons();
        }

        private void propertyCtrl_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void ComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateButtons();
        }

        private void EntityStyleCtrl_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            // Marking the request handled keeps the help request from reaching parent controls.
            hlpevent.Handled = true;
            Help.ShowHelp(this, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + Resources.HelpPath + "\\SPDSExtension.chm", "Html\\Style Palette.htm");
        }

        private void InitializeComponent()
        {
            this.propertyCtrl = new Telrarex.UI.PropertyCtrl();
            this.SuspendLayout();
            this.propertyCtrl.ApplyToAllChecked = false;
            this.propertyCtrl.ApplyToAllVisible = true;
            this.propertyCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.propertyCtrl.Name = "propertyCtrl";
            this.propertyCtrl.RegenOnSave = true;
            this.propertyCtrl.ShowComboGroup = true;
            this.propertyCtrl.OnSave += new System.EventHandler(this.propertyCtrl_OnSave);
            this.propertyCtrl.OnCancel += new System.EventHandler(this.propertyCtrl_OnCancel);
            this.propertyCtrl.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.propertyCtrl_PropertyValueChanged);
            this.propertyCtrl.ComboBox.SelectedIndexChanged += new System.EventHandler(this.ComboBox_SelectedIndexChanged);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.propertyCtrl);
            this.MinimumSize = this.propertyCtrl.MinimumSize;
            this.Name = "EntityStyleCtrl";
            this.Size = new System.Drawing.Size(300, 400);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.EntityStyleCtrl_HelpRequested);
            this.ResumeLayout(false);
        }
    }
}
