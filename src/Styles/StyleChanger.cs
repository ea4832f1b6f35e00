/*
 * Tracks one style under edit in a tree view: the working style, a snapshot from Clone(false), and
 * the name, default flag and group default id it started with. The Changed properties compare the
 * working style against that baseline, and Restore rolls back to it. Replace and AddChanged push
 * changes into the StyleManager and then re-base the baseline. Delete removes the snapshot's id
 * from the manager and detaches the tree node.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Telrarex.Styles
{
    internal class StyleChanger
    {

        private TreeNode m_treeNode;
        private StyleManager m_manager;
        
        private Style m_style;
        /// <summary>
        /// The baseline for Restore; its Id is what Replace and Delete remove from the manager, so
        /// it is refreshed after each apply.
        /// </summary>
        private Style m_initialCopy;
        
        /// <summary>
        /// Saved so that RestoreDefaultStyle can return the group's default to the style that held
        /// it; it stays the default Guid when the style has no group.
        /// </summary>
        private Guid m_defaultId;
        private bool m_isDefault;
        private string m_name;
        
        public Style Style
        {
            get
            {
                return m_style;
            }
        }

        public TreeNode TreeNode
        {
            get { return m_treeNode; }
            set { m_treeNode = value; }
        }

        /// <summary>
        /// Adds name and default-flag changes to IsChanged through HasNonHashChanges.
        /// </summary>
        public bool IsPropertyChanged
        {
            get
            {
                if (m_style.IsChanged)
                {
                    return true;
                }
                else
                {
                    if (HasNonHashChanges)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public bool IsDefaultChanged
        {
            get
            {
                if(m_style.IsDefault != m_isDefault)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsNameChanged
        {
            get
            {
                if(m_style.Name != m_name)
                {
                    return true;
                }
                return false;
            }
        }

        public bool HasNonHashChanges
        {
            get
            {
                if (m_style.Name != m_name)
                {
                    return true;
                }
                else
                {
                    if (m_style.IsDefault != m_isDefault)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public StyleChanger(Style style, StyleManager owner)
        {
            m_style = style;
            m_initialCopy = style.Clone(false);
            if(style.Group != null)
            {
                m_defaultId = style.Group.DefaultStyleId;
            }
            m_isDefault = style.IsDefault;
            m_name = style.Name;
            m_manager = owner;
        }

        public StyleChanger(Style style):this(style, StyleManager.Default)
        {
        }

        /// <summary>
        /// Переписать все параметры в исходное состояние
        /// </summary>
        public void Reset(Style style, bool makeClone)
        {
            // With makeClone false, the changer edits the given style in place; in both cases the
            // snapshot and baseline come from the given style.
            if(makeClone)
            {
                m_style = style.Clone();
            }
            else
            {
                m_style = style;
            }
            m_initialCopy = style.Clone(false);
            if(style.Group != null)
            {
                m_defaultId = style.Group.DefaultStyleId;
            }
            m_isDefault = style.IsDefault;
            m_name = style.Name;
        }

        /// <summary>
        /// Произвести замену несвязанных свойств без создания копии
        /// </summary>
        public void ResetNonHashProperties()
        {
            // Accepts the current values as the baseline, so IsNameChanged and IsDefaultChanged
            // become false.
            m_isDefault = m_style.IsDefault;
            m_name = m_style.Name;
        }

        /// <summary>
        /// Восстановить исходное состояние
        /// </summary>
        public void Restore()
        {
            if(m_style.IsChanged)
            {
                m_style.CopyFrom(m_initialCopy);
            }
            m_style.Name = m_name;
            RestoreDefaultStyle();
        }

        /// <summary>
        /// If the style started as the default, setting the flag again is enough; otherwise the
        /// group's saved default id is written back instead.
        /// </summary>
        private void RestoreDefaultStyle()
        {
            if (m_isDefault != m_style.IsDefault)
            {
                if (m_isDefault)
                {
                    m_style.IsDefault = m_isDefault;
                }
                else
                {
                    if (m_style.Group != null)
                    {
                        m_style.Group.DefaultStyleId = m_defaultId;
                    }
                }
            }
        }

        /// <summary>
        /// Вставить изменения для себя и отменить для всех остальных
        /// </summary>
        public void Replace()
        {
            if (m_style.IsChanged)
            {
                // The flag is read before ApplyChanges and Add and set again afterwards, so the
                // working style keeps the flag it had before the apply.
                bool isDef = m_style.IsDefault;
                // The snapshot's id is removed unless the manager holds a predefined style under
                // it, so predefined entries stay registered.
                if (m_manager[m_initialCopy.Id] == null || !m_manager[m_initialCopy.Id].IsPredefined)
                {
                    m_manager.Remove(m_initialCopy.Id, false);
                }
                m_style.ApplyChanges();
                m_initialCopy = m_style.Clone(false);
                m_manager.Add(m_style);
                if (!m_style.IsPredefined)
                {
                    m_style = m_style.Clone(false, true);
                }
                m_style.IsDefault = isDef;
            }
            m_name = m_style.Name;
            m_isDefault = m_style.IsDefault;
        }

        /// <summary>
        /// Works like Replace, but the old entry stays in the manager; the flag is restored on the
        /// added style before the working style becomes a clone marked IsEditableCopy.
        /// </summary>
        public void AddChanged()
        {
            if (m_style.IsChanged)
            {
                bool isDef = m_style.IsDefault;
                m_style.ApplyChanges();
                m_initialCopy = m_style.Clone(false);
                m_manager.Add(m_style);
                m_style.IsDefault = isDef;
                m_style = m_style.Clone(false, true);
                m_style.IsEditableCopy = true;
            }
            m_name = m_style.Name;
            m_isDefault = m_style.IsDefault;
        }

        /// <summary>
        /// Удалить стайл
        /// </summary>
        public void Delete()
        {
            // Predefined styles are never removed, and their tree node stays in place.
            if(m_initialCopy.IsPredefined)
            {
                return;
            }
            m_manager.Remove(m_initialCopy.Id, false);
            // A child node is removed through its parent's collection, and a root node through
            // Remove.
            if (m_treeNode != null)
            {
                if (m_treeNode.Parent != null)
                {
                    m_treeNode.Parent.Nodes.Remove(m_treeNode);
                }
                else
                {
                    m_treeNode.Remove();
                }
            }
        }
    }
}
