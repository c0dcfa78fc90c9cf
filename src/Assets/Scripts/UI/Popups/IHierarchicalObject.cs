/*
 * Abstracts sibling order, parenting and delayed destroy of an object, the delay defaulting to
 * zero.
 */
using UnityEngine;

namespace Client.UI.Popups
{
    internal interface IHierarchicalObject
    {
        int GetSiblingIndex();
        void SetSiblingIndex(int index);
        void SetParent(Transform parent);
        void Destroy(float time = 0);
    }
}
