/*
 * Records which parent styles refer to each child style, keyed by the child's Guid, so callers can
 * ask whether a child is still used by a style from the user profile. Add and Remove keep each
 * child's parent list free of duplicates, Update moves one reference from an old child to a new
 * one, and HasParentInUserProfile checks the parents against the default StyleManager.
 */
using System;
using System.Collections.Generic;

namespace Telrarex.Styles
{
    class StyleRefTable
    {
        Dictionary<Guid, List<Guid>> m_childToParent = new Dictionary<Guid, List<Guid>>();

        public void Add(Guid parentId, Guid childId)
        {
            List<Guid> parentIds;

            // The first reference to a child creates its list, and later references add a parent
            // only if it is not already there.
            if (!m_childToParent.TryGetValue(childId, out parentIds))
            {
                parentIds = new List<Guid>();
                parentIds.Add(parentId);
                m_childToParent.Add(childId, parentIds);
            }
            else
            {
                if (!parentIds.Contains(parentId))
                {
                    parentIds.Add(parentId);
                }
            }
        }

        public void Remove(Guid parentId, Guid childId)
        {
            List<Guid> parentIds;

            if (!m_childToParent.TryGetValue(childId, out parentIds))
            {
                return;
            }

            // The child's entry stays in place even when its list becomes empty.
            parentIds.Remove(parentId);
        }

        public void Update(Guid parentId, Guid oldChildId, Guid newChildId)
        {
            Remove(parentId, oldChildId);
            Add(parentId, newChildId);
        }

        public bool HasParentInUserProfile(Guid childId)
        {
            List<Guid> parents;
            if (!m_childToParent.TryGetValue(childId, out parents))
            {
                return false;
            }

            StyleManager manager = StyleManager.Default;

            // Walks backwards so parents no longer found in the manager can be removed in place
            // without shifting indexes still to be visited; it returns at the first user-profile
            // parent and leaves lower entries unchecked.
            for (int i = parents.Count - 1; i >= 0; --i)
            {
                Guid parentId = parents[i];
                Style parentStyle = manager[parentId];
                if (parentStyle == null)
                {
                    parents.RemoveAt(i);
                }
                else
                {
                    if (parentStyle.FromUserProfile)
                        return true;
                }

            }

            return false;
        }

        public void Clear()
        {
            m_childToParent.Clear();
        }

        public Guid[] GetParentStyles(Guid childId)
        {
            List<Guid> res;
            if (m_childToParent.TryGetValue(childId, out res))
            {
                return res.ToArray();
            }
            return new Guid[0];
        }
    }
}
