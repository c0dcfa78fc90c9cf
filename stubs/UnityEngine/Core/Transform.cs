// Stand-in for the Unity engine (UnityEngine): Transform and RectTransform (hierarchy, local and world position, rotation and scale).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps position, rotation and scale relative to the parent and works out world values by
    /// walking up the parent chain. On a blank object, Find and GetChild create the missing
    /// children instead of failing; Unity's Find gives null, and GetChild throws for an index out
    /// of range.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        private const int MaxNumberedBlankChildren = 32;
        internal Transform parentValue;
        internal List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        internal override void ResetForClone()
        {
            parentValue = null;
            children = new List<Transform>();
        }

        public Transform parent
        {
            get { return parentValue; }
            set { SetParent(value, true); }
        }

        internal Transform root { get { return parentValue == null ? this : parentValue.root; } }
        public int childCount { get { return children.Count; } }

        public Vector3 localPosition { get { return localPositionValue; } set { localPositionValue = value; } }
        public Quaternion localRotation { get { return localRotationValue; } set { localRotationValue = value; } }
        public Vector3 localScale { get { return localScaleValue; } set { localScaleValue = value; } }

        public Vector3 position
        {
            get { return parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue); }
            set { localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue; }
            set { localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value; }
        }

        internal Vector3 lossyScale
        {
            get
            {
                if (parentValue == null)
                    return localScaleValue;
                var p = parentValue.lossyScale;
                return new Vector3(p.x * localScaleValue.x, p.y * localScaleValue.y, p.z * localScaleValue.z);
            }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            if (parentValue != null)
                parentValue.children.Remove(this);
            parentValue = newParent;
            if (newParent != null)
                newParent.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var p = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(Divide(worldScale.x, p.x), Divide(worldScale.y, p.y), Divide(worldScale.z, p.z));
            }
        }

        private static float Divide(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = parentValue == null ? point : parentValue.InverseTransformPoint(point);
            var local = Quaternion.Inverse(localRotationValue) * (inParent - localPositionValue);
            return new Vector3(Divide(local.x, localScaleValue.x), Divide(local.y, localScaleValue.y), Divide(local.z, localScaleValue.z));
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var scaled = new Vector3(point.x * localScaleValue.x, point.y * localScaleValue.y, point.z * localScaleValue.z);
            var inParent = localPositionValue + localRotationValue * scaled;
            return parentValue == null ? inParent : parentValue.TransformPoint(inParent);
        }

        internal Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public void Translate(Vector3 translation)
        {
            position += TransformDirection(translation);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            localRotation = localRotationValue * Quaternion.Euler(new Vector3(xAngle, yAngle, zAngle));
        }

        public void Rotate(Vector3 axis, float angle)
        {
            var half = angle * Mathf.Deg2Rad * 0.5f;
            var n = axis.normalized * Mathf.Sin(half);
            localRotation = localRotationValue * new Quaternion(n.x, n.y, n.z, Mathf.Cos(half));
        }

        public void LookAt(Transform target)
        {
            LookAt(target.position);
        }

        public void LookAt(Vector3 worldPosition)
        {
            var direction = worldPosition - position;
            if (direction != Vector3.zero)
                rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        public Transform GetChild(int index)
        {
            // For a blank object an index of 5 with two children makes children "2" to "5" and
            // returns the last.
            while (gameObject.blank && index >= children.Count)
                MakeBlankChild(children.Count.ToString());
            return children[index];
        }

        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                var next = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (next == null)
                {
                    // A blank object makes up what is looked up on it; of numbered names (Seat1, Seat2...) a few, so that a loop probing for them ends.
                    if (!gameObject.blank || NumberedLookups(current, part) >= MaxNumberedBlankChildren)
                        return null;
                    next = current.MakeBlankChild(part);
                }
                current = next;
            }
            return current;
        }

        private static int NumberedLookups(Transform parent, string name)
        {
            var prefix = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            if (prefix.Length == name.Length)
                return 0;
            return parent.children.Count(c => c.gameObject.name.StartsWith(prefix) && c.gameObject.name.Length > prefix.Length && c.gameObject.name.Substring(prefix.Length).All(char.IsDigit));
        }

        private Transform MakeBlankChild(string name)
        {
            var go = new GameObject(name, gameObject.isAsset);
            go.blank = true;
            go.transform.parentValue = this;
            children.Add(go.transform);
            if (!gameObject.isAsset)
                go.ActivateTree();
            return go.transform;
        }

        public void DetachChildren()
        {
            foreach (var child in children.ToArray())
                child.SetParent(null, true);
        }

        public int GetSiblingIndex()
        {
            return parentValue == null ? EngineLoop.RootIndex(gameObject) : parentValue.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            // Unlike Unity, which reorders root objects in the scene, this stub does nothing for a
            // root transform.
            if (parentValue == null)
                return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Mathf.Clamp(index, 0, parentValue.children.Count), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToList().GetEnumerator();
        }
    }
}
