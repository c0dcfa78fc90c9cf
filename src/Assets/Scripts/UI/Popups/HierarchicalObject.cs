/*
 * Wraps a Transform for reparenting, sibling ordering and destruction. The parameterless
 * constructor leaves the transform null. In that case SetParent only remembers the parent, and
 * SetAsLastSibling and Destroy do nothing until a transform is assigned.
 */
namespace Client.UI.Popups
{
    class HierarchicalObject : IHierarchicalObject
    {
        protected UnityEngine.Transform parent;
        protected UnityEngine.Transform transform;

        public HierarchicalObject()
        {

        }

        public HierarchicalObject(UnityEngine.Transform transform)
        {
            this.transform = transform;
        }

        public void SetAsLastSibling()
        {
            // Uses the remembered parent rather than the transform's actual parent; with 4
            // children the index becomes 3.
            if (transform == null || parent == null)
                return;
            transform.SetSiblingIndex(parent.childCount - 1);
        }

        public virtual int GetSiblingIndex()
        {
            return transform.GetSiblingIndex();
        }

        public virtual void SetParent(UnityEngine.Transform parent)
        {
            this.parent = parent;
            if (transform == null)
                return;
            // Passing false keeps local position, rotation and scale, so UI layout values are not
            // changed to preserve the world position.
            transform.SetParent(parent, false);
        }

        public virtual void SetSiblingIndex(int index)
        {
            transform.SetSiblingIndex(index);
        }

        public virtual void Destroy(float time = 0.0f)
        {
            if (transform == null)
                return;
            // The GameObject is destroyed after the given delay in seconds, and 0 destroys it at
            // the end of the current frame.
            UnityEngine.Object.Destroy(transform.gameObject, time);
        }
    }
}
