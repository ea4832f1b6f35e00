/*
 * Holds editable clones of a set of styles for the property control, each clone paired with a
 * StyleChanger that tracks its edits. The constructor clones the incoming styles and creates one
 * changer per clone, and the property grid then edits those clones through Objects or Styles.
 * ApplyChanges runs under a document lock inside one transaction. For each changed style it takes
 * the result of StylesMerger, updates the typed style table and retargets entities to the new
 * style. CancelChanges restores every changer, and ToString builds the combo box caption, using a
 * Russian plural that depends on the count.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Telrarex.Styles;
using Telrarex.Entities;

namespace Telrarex.UI
{
    /// <summary>
    /// Implements IComboItem so an instance can sit in the PropertyCtrl combo box. m_styles and
    /// m_changers are parallel arrays: slot i of one always belongs to slot i of the other.
    /// </summary>
    internal class EditedStyles : PropertyCtrl.IComboItem
    {
        /// <summary>
        /// Имя
        /// </summary>
        public string Name;

        /// <summary>
        /// Количество редактируемых стилей
        /// </summary>
        public int Count
        {
            get 
            {
                // m_styles stays null when the constructor received a null array, so the count is
                // 0 in that case.
                if (m_styles == null)
                {
                    return 0;
                }

                return m_styles.Length;
            }
        }


        /// <summary>
        /// Редактируемые стили
        /// </summary>
        public Style[] Styles
        {
            get { return m_styles; }
        }

        /// <summary>
        /// Были ли внесены изменения
        /// </summary>
        public bool IsChanged
        {
            get
            {
                try
                {
                    // Returns true as soon as any changer reports a changed property. When
                    // m_changers is null the foreach throws, and the catch turns that into false.
                    foreach (var changer in m_changers)
                    {
                        if (changer.IsPropertyChanged)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                catch (Exception exc)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Создание объекта
        /// </summary>
        /// <param name="name">Имя</param>
        /// <param name="styles">Стили</param>
        /// <param name="table">Таблица типизированных стилей</param>
        internal EditedStyles(string name, Style[] styles,
            StyleManager.TypedStyleTable table)
        {
            Name = name;

            // With a null array the constructor returns early, so m_styles, m_changers and m_table
            // all stay null and Count is 0.
            if (styles == null)
            {
                m_changers = null;
                return;
            }

            var styleCount = styles.Length;
            m_styles = new Style[styleCount];
            m_changers = new StyleChanger[styleCount];

            //Создаем клоны стилей и сменщики
            for (int i = 0; i < styleCount; ++i)
            {
                // The grid is given clones flagged as editable copies, not the styles passed in.
                var style = styles[i].Clone(false);
                style.IsEditableCopy = true;

                m_styles[i] = style;
                // Each changer wraps the clone at the same index, which keeps the two arrays in
                // step.
                m_changers[i] = new StyleChanger(style);
            }

            m_table = table;
        }

        /// <summary>
        /// Применение изменений
        /// </summary>
        /// <param name="applyToAll">Признак применения ко всем</param>
        public Dictionary<Guid, Style> ApplyChanges(bool applyToAll)
        {
            // Maps the Id each edited style had before applying to the style that replaces it. It
            // is returned even when a later step throws, holding whatever was added up to that
            // point.
            var oldToNewMap = new Dictionary<Guid, Style>();

            try
            {
                var styleMerger = new StylesMerger();
                var doc = Application.DocumentManager.MdiActiveDocument;
                // The document stays locked for the whole run. The transaction is committed only
                // at its end, so an exception before Commit leaves it uncommitted and it is rolled
                // back on dispose.
                using (doc.LockDocument())
                {
                    var ed = doc.Editor;
                    var db = doc.Database;
                    var tm = db.TransactionManager;

                    //Транзакция чтбы в случае ошибки/отмены все откатывалось назад
                    using (var trns = tm.StartTransaction())
                    {
                        for (int i = 0; i < m_changers.Length; ++i)
                        {
                            var changer = m_changers[i];
                            try
                            {
                                //Если был изменен сам стиль
                                if (changer.Style.IsChanged)
                                {
                                    var prevId = changer.Style.Id;

                                    // Get returns either the edited style itself or another style.
                                    // In the first case the changer records the edit; otherwise
                                    // the changer is reset onto the returned style.
                                    var res = styleMerger.Get(changer.Style);
                                    if (res == changer.Style)
                                    {
                                        changer.AddChanged();
                                    }
                                    else
                                    {
                                        changer.Reset(res, true);
                                    }

                                    // Dictionary.Add throws on a repeated Id. The catch below then
                                    // restores this changer and refreshes its slot in m_styles.
                                    oldToNewMap.Add(prevId, res);
                                    
                                    m_styles[i] = changer.Style;

                                    // The table entry under the old Id is removed before the
                                    // resulting style is passed to AddIfAbsent.
                                    m_table.Remove(prevId);
                                    m_table.AddIfAbsent(res);

                                    //В случае применения ко всем необходимо 
                                    //заменить стили всех объектов, которые 
                                    //относятся к тому же типу, к которому
                                    //данный стиль
                                    if (applyToAll)
                                    {
                                        // With applyToAll, the database-wide update retargets
                                        // entities from the old Id to the new style. Without it,
                                        // only the implied selection is retargeted after the loop.
                                        StyleDBManager.Instance.UpdateEntityStyle(db, prevId, res);
                                    }
                                }
                                else
                                {
                                    // A style with no property change is not merged. A changed
                                    // name is reset, and a changed default flag is written to its
                                    // group, either making this style the group default or
                                    // clearing that default.
                                    if (changer.Style.IsNameChanged)
                                    {
                                        changer.Style.ResetName();
                                    }

                                    if (changer.Style.IsDefaultChanged)
                                    {
                                        bool isDefault = changer.Style.IsDefault;
                                        changer.Style.Group.DefaultStyle =
                                            isDefault ? changer.Style : null;
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // A failure for one style restores its changer and refreshes the
                                // slot from it, and the loop goes on with the next style.
                                changer.Restore();
                                m_styles[i] = changer.Style;
                            }

                        }

                        if (!applyToAll)
                        {
                            // SelectImplied reads the pickfirst selection. Each selected entity
                            // whose style Id is a key of the map is switched to the replacement
                            // and saved.
                            var sset = ed.SelectImplied();
                            if (sset.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                            {
                                var ids = sset.Value.GetObjectIds();
                                foreach (var id in ids)
                                {
                                    var wrapper = StyleSelector.Open(tm, id, OpenMode.ForWrite);
                                    if (wrapper != null
                                        && wrapper.Style != null)
                                    {
                                        Style replacement;
                                        if (oldToNewMap.TryGetValue(wrapper.Style.Id, out replacement))
                                        {
                                            wrapper.Style = replacement;
                                            wrapper.SaveXProp();
                                        }
                                    }
                                }
                            }
                        }

                        // The purge runs before Commit, so it is part of the same transaction.
                        StyleDBManager.Instance.PurgeUnusedStyles(db);
                        trns.Commit();
                    }
                }
            }
            catch (Exception exc)
            { }

            // An exception outside the per-style catch lands in the empty catch above, so Commit
            // is skipped, but the partly filled map is still returned.
            return oldToNewMap;
        }

        /// <summary>
        /// Отмена изменений
        /// </summary>
        public void CancelChanges()
        {
            try
            {
                // Each changer is restored inside its own try, so one failure does not stop the
                // rest. A null m_changers is absorbed by the outer catch.
                foreach (var changer in this.m_changers)
                {
                    try
                    {
                        changer.Restore();
                    }
                    catch (Exception exc)
                    { }
                }
            }
            catch (Exception exc)
            {
            }
        }


        /// <summary>
        /// Вывод строки
        /// </summary>
        public override string ToString()
        {
            int styleCount = Count;

            //Окончание "стилей" как зависит от количества
            string objstr = "styles";
            // The Russian plural is used only when the Yes resource equals the Russian word,
            // meaning Russian resources are loaded; otherwise the word stays "styles". Examples:
            // 5, 20 or 12 give стилей (12 % 100 lies in 11..19); 21 gives стиль (21 % 10 is 1 and
            // 21 % 100 is 21); 3 or 24 give стиля.
            if (Properties.Resources.Yes == "Да")
            {
                int count = styleCount % 10;
                int count2 = styleCount % 100;
                if (count > 4 || count == 0 || (count2 > 10 && count2 < 20))
                {
                    objstr = "стилей";
                }
                else if (count == 1)
                {
                    objstr = "стиль";
                }
                else
                {
                    objstr = "стиля";
                }
            }

            // A single style shows only the name. Every other count, 0 included, adds the count
            // and the word in parentheses, for example "Name (3 стиля)".
            if (styleCount == 1)
            {
                return Name;
            }

            return Name + " ("
                    + styleCount.ToString() + ' '
                    + objstr + ')';
        }


        /// <summary>
        /// Объекты, входящие в группу
        /// </summary>
        public object[] Objects
        {
            // Hands m_styles to the grid as object[] through array covariance, so the grid edits
            // the same instances held in m_styles.
            get { return m_styles; }
        }

        #region Fields

        /// <summary>
        /// Редактируемые стили
        /// </summary>
        private Style[] m_styles;

        /// <summary>
        /// Обработчики связанные с каждым стилем
        /// </summary>
        Telrarex.Styles.StyleChanger[] m_changers;

        /// <summary>
        /// Таблица типизированных стилей
        /// </summary>
        Telrarex.Styles.StyleManager.TypedStyleTable m_table;
        #endregion
    }
}
