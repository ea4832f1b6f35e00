/*
 * Holds the styles bound to one entity type. To the inherited style table it adds a name-to-id map
 * and the id of the default style. Every add and remove goes through the base table first and then
 * updates the map, so name lookups, uniqueness checks and GetUnusedName follow the table's
 * contents. When the owning table asks for it, each added style gets a unique name and is bound to
 * this group before its name is recorded. Whenever the stored default id does not resolve, the
 * default style falls back to the entity type's predefined style.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Telrarex.Styles
{
    using StyleTable = StyleManager.StyleTable;
    using TypedStyleTable = StyleManager.TypedStyleTable;

    /// <summary>
    /// Группа стилей, т.е. набор стилей, привязанных к одному и тому же типу данных.
    /// </summary>
    [Serializable]
    class StyleGroup : StyleTable, IStyleGroup
    {
        private Type m_entityType, m_styleType;
        private NameIdMap m_map = new NameIdMap(); //идентификаторы и названия стилей
        private Guid m_defaultId = Guid.Empty; //id стиля по умолчанию (пусть живет в группе стилей, а не в хранилище - так правильнее)
        /// <summary>
        /// The owning typed table decides ResetStyleGroup; with a null owner that flag stays false.
        /// </summary>
        private TypedStyleTable m_owner; //коллекция, где хранится этот набор стилей

        /// <summary>
        /// Сбрасывать ли имена и привязыватль стили к этой группе в случае вызова методов Add и AddIfAbsent.
        /// </summary>
        public bool ResetStyleGroup
        {
            get { return m_owner != null && m_owner.ResetStyleGroup; }
        }

        internal StyleGroup(TypedStyleTable owner, Type entityType)
        {
            m_owner = owner;
            m_entityType = entityType;
            // The style type is derived once from the entity type through StyleManager.
            m_styleType = StyleManager.GetStyleType(entityType);
        }
        public bool IsUnusedName(string name)
        {
            return m_map.IsUnusedName(name);
        }
        /// <summary>
        /// Возвращает уникальное имя для нового стиля.
        /// </summary>
        /// <param name="baseName">Базовое имя стиля.</param>
        public string GetUnusedName(string baseName)
        {
            // Worked example: if "Base" is taken and the matching styles carry suffixes up to 2,
            // the result is "Base(3)". If no suffix is above 0 and every style with that base name
            // is predefined, or no style has it, baseName is returned unchanged.
            if (m_map.IsUnusedName(baseName))
                return baseName;
            int maxSuffix = 0;
            bool predefined = true;
            string bname;
            foreach (Style style in this)
            {
                int suffix = Style.GetNameSuffix(style.Name, out bname);
                if (bname == baseName)
                {
                    if (suffix > maxSuffix)
                        maxSuffix = suffix;
                    if (predefined && !style.IsPredefined)
                        predefined = false;
                }
            }
            maxSuffix++;
            if (maxSuffix == 1 && predefined)
                return baseName;
            return baseName + '(' + maxSuffix.ToString() + ')';
        }
        public bool HasUniqueName(Style style)
        {
            // A name counts as unique when the map already holds it for this style's own id, or
            // when no style uses it.
            string name = style.Name;
            string sname = m_map[style.Id];
            if (sname == name)
                return true;
            if (m_map.IsUnusedName(name))
                return true;
            return false;
        }
        public bool IsUniqueName(Guid id, string name)
        {
            string sname = m_map[id];
            if (sname == name)
                return true;
            if (m_map.IsUnusedName(name))
                return true;
            return false;
        }
        /// <summary>
        /// Поиск идентификатора стиля по имени.
        /// </summary>
        /// <param name="name">Имя стиля.</param>
        public Guid GetStyleIdByName(string name)
        {
            return m_map[name];
        }
        public Style GetStyleByName(string name)
        {
            Guid id = m_map[name];
            // An empty Guid from the map means the name is unknown, so null is returned.
            if (id == Guid.Empty)
                return null;
            return Get(id);
        }
        public string GetStyleName(Guid id)
        {
            return m_map[id];
        }
        /// <summary>
        /// Возвращает коллекцию имен всех стилей этой группы.
        /// </summary>
        public System.Collections.Generic.ICollection<string> GetStyleNames()
        {
            return m_map.GetNames();
        }
        /// <summary>
        /// Изменяет ассоциацию идентификатора и имени стиля. Таблица получает владение переданным строковым значением. Не меняет само имя стиля (см. Style.Name).
        /// </summary>
        public bool ResetStyleName(Guid id, string name)
        {
            return m_map.ResetName(id, name);
        }
        public override void Add(Style style)
        {
            // Renaming and binding happen before the map is updated, so the map records the
            // adjusted name.
            base.Add(style);
            if (ResetStyleGroup)
            {
                style.ForceUniqueName(this);
                style.SetGroup(this);
            }
            m_map.AddName(style);
        }
        public override void Add(Style style, bool overwrite)
        {
            base.Add(style, overwrite);
            if (ResetStyleGroup)
            {
                style.ForceUniqueName(this);
                style.SetGroup(this);
            }
            // When overwriting, the existing map entry is re-associated rather than a second name
            // being added.
            if (overwrite)
            {
                m_map.ResetName(style);
            }
            else
            {
                m_map.AddName(style);
            }
        }
        public override bool AddIfAbsent(Style style)
        {
            if (base.AddIfAbsent(style))
            {
                if (ResetStyleGroup)
                {
                    style.ForceUniqueName(this);
                    style.SetGroup(this);
                }
                // Only an unused name is recorded, so an existing mapping is never replaced here.
                if (m_map.IsUnusedName(style.Name))
                    m_map.AddName(style);
                return true;
            }
            // Even when the style was already present, it is still renamed and bound if the owner
            // asks for it.
            if (ResetStyleGroup)
            {
                style.ForceUniqueName(this);
                style.SetGroup(this);
            }
            return false;
        }
        public override bool Remove(Style style)
        {
            // The name leaves the map whatever the base removal returns.
            bool res = base.Remove(style);
            m_map.RemoveName(style);
            return res;
        }
        public bool Remove(Guid id)
        {
            bool res = false;
            // The style is fetched first because its map entry is removed through the style object
            // before the base table drops the id. An unknown id returns false and changes nothing.
            Style style = Get(id);
            if (style != null)
            {
                m_map.RemoveName(style);
                res = base.Remove(id);
            }
            return res;
        }
        public Type StyleType { get { return this.m_styleType; } }
        public Type EntityType { get { return this.m_entityType; } }
        public Style DefaultStyle
        {
            get
            {
                // Reading this property can change state: an id that does not resolve, including
                // the initial empty Guid, is replaced by the id of the predefined style.
                Style style = Get(m_defaultId);
                if (style == null)
                {
                    style = StyleManager.GetPredefinedStyle(m_entityType);
                    m_defaultId = style.Id;
                }
                return style;
            }
            set
            {
                // Null resets the default to the predefined style, while a non-null style that
                // belongs to another group is silently ignored.
                if (value != null) //Только для добавленных в память стилей и только из их группы! Ибо не обладают уникальным идентификатором.
                {
                    if (value.Group == this)
                        m_defaultId = value.Id;
                }
                else
                {
                    Style style = StyleManager.GetPredefinedStyle(m_entityType);
                    m_defaultId = style.Id;
                }
            }
        }
        public Guid DefaultStyleId
        {
            get { return m_defaultId; }
            set
            {
                // Only an id already in this table is accepted; any other value leaves the default
                // unchanged.
                if (value != m_defaultId && ContainsKey(value))
                    m_defaultId = value;
            }
        }
        private int _Hash { get { return GetHashCode(); } }
    }
}
