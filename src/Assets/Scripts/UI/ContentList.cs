/*
 * Owns a list of popup objects that share one parent transform, and shows, hides, reparents and
 * destroys them as a group. Adding an item attaches it to the stored parent. Removing or clearing
 * destroys the items rather than just dropping them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Client.UI.Popups;
using UnityEngine;

namespace Client.UI
{
    internal class ContentList<T> : IEnumerable<T> where T : PopupObject
    {
        /// <summary>
        /// Parent for added items. It stays null until SetContentParent, which also reparents the
        /// items already held.
        /// </summary>
        private Transform parent;
        private List<T> content = new List<T>();

        public void ShowContent()
        {
            foreach(var item in content)
                item.Show();
        }
        public void HideContent()
        {
            foreach(var item in content)
                item.Hide();
        }

        public virtual IEnumerator<T> GetEnumerator()
        {
            return content.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return content.GetEnumerator();
        }

        internal void SetContentParent(Transform obj)
        {
            parent = obj;
            foreach(var item in content)
                item.SetParent(obj);
        }

        internal void Add(T item)
        {
            // Null items are ignored and duplicates are only logged, so each item appears once.
            if(item == null)
                return;
            if(content.Contains(item))
            {
                Debug.LogWarning("This item is in the content list already!");
                return;
            }

            content.Add(item);
            item.SetParent(parent);
        }
        internal void Remove(T item)
        {
            // Items that aren't in the list are left alone; a held item is destroyed before its
            // entry is removed.
            if(item == null)
                return;
            int index = content.IndexOf(item);
            if(index < 0)
                return;

            item.Destroy();
            content.RemoveAt(index);
        }

        internal void Clear()
        {
            foreach(var item in content)
                item.Destroy();
            content.Clear();
        }

        public int GetCount()
        {
            return content.Count;
        }
        public T Find(Func<T, bool> predicate)
        {
            // Returns the first match in insertion order, or null when nothing matches or the
            // predicate is null.
            if(predicate == null)
                return null;
            for(int i = 0; i<content.Count; i++)
                if(predicate(content[i]))
                    return content[i];
            return null;
        }
    }
}
