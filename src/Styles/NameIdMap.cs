using System;
using System.Collections.Generic;

namespace Telrarex.Styles
{
    /// <summary>
    /// Взаимно однозначное соответствие идентификаторов и имен стилей одной группы.
    /// Имена сравниваются порядково (как "==" в StyleGroup).
    /// </summary>
    [Serializable]
    internal class NameIdMap
    {
        private Dictionary<Guid, string> m_idToName = new Dictionary<Guid, string>();
        private Dictionary<string, Guid> m_nameToId = new Dictionary<string, Guid>(StringComparer.Ordinal);

        /// <summary>
        /// Имя стиля по идентификатору (null, если идентификатор не зарегистрирован).
        /// </summary>
        public string this[Guid id]
        {
            get
            {
                string name;
                return m_idToName.TryGetValue(id, out name) ? name : null;
            }
        }

        /// <summary>
        /// Идентификатор стиля по имени (Guid.Empty, если имя не занято).
        /// </summary>
        public Guid this[string name]
        {
            get
            {
                Guid id;
                if (name != null && m_nameToId.TryGetValue(name, out id))
                    return id;
                return Guid.Empty;
            }
        }

        public bool IsUnusedName(string name)
        {
            return name != null && !m_nameToId.ContainsKey(name);
        }

        public ICollection<string> GetNames()
        {
            return new List<string>(m_nameToId.Keys);
        }

        /// <summary>
        /// Переименовывает зарегистрированный стиль. false, если идентификатор неизвестен или имя занято другим стилем.
        /// </summary>
        public bool ResetName(Guid id, string name)
        {
            string oldName;
            if (name == null || !m_idToName.TryGetValue(id, out oldName))
                return false;
            if (oldName == name)
                return true;
            if (!IsUnusedName(name))
                return false;

            m_nameToId.Remove(oldName);
            m_idToName[id] = name;
            m_nameToId.Add(name, id);
            return true;
        }

        /// <summary>
        /// Заново регистрирует имя стиля (стиль с тем же Id заменен новым).
        /// </summary>
        public void ResetName(Style style)
        {
            Remove(style.Id);
            // Имя читается после удаления: иначе Style.Name вернет старое имя из группы
            AddName(style);
        }

        /// <summary>
        /// Регистрирует стиль под его текущим именем, если идентификатор еще не зарегистрирован, а имя свободно.
        /// </summary>
        public void AddName(Style style)
        {
            Guid id = style.Id;
            if (m_idToName.ContainsKey(id))
                return;
            string name = style.Name;
            if (!IsUnusedName(name))
                return;

            m_idToName.Add(id, name);
            m_nameToId.Add(name, id);
        }

        public void RemoveName(Style style)
        {
            Remove(style.Id);
        }

        private void Remove(Guid id)
        {
            string name;
            if (m_idToName.TryGetValue(id, out name))
            {
                m_idToName.Remove(id);
                m_nameToId.Remove(name);
            }
        }
    }
}
