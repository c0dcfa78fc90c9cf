/*
 * Helpers for scene objects and vectors: mapping a collider to the object it stands for, squared
 * and horizontal distances, typed child lookup, recursive layer changes, slash-separated hierarchy
 * paths and random uppercase alphanumeric strings.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Client
{
    public static class ComponentExtension
    {
        /// <summary>
        /// Returns the GameObject held by a ColliderParent component on the collider, or the
        /// collider's own GameObject when it has none.
        /// </summary>
        public static GameObject GetColliderParent(this Collider collider)
        {
            var parent = collider.GetComponent<MonoBehaviours.ColliderParent>();
            if (parent == null)
                return collider.gameObject;
            return parent.parent;
        }

        public static float SqrDistance(this Vector3 from, Vector3 to)
        {
            // Skips the square root, so (0,0,0) to (1,2,2) gives 1+4+4=9; compare the result
            // against a squared range.
            var d = (to - from);
            return d.x * d.x + d.y * d.y + d.z * d.z;
        }

        public static float SqrDistance(this Vector2 from, Vector2 to)
        {
            var d = (to - from);
            return d.x * d.x + d.y * d.y;
        }
    }

    public static class TransformExtensions
    {
        public static T Find<T>(this Transform transform, string name)
        {
            return transform.Find(name).GetComponent<T>();
        }
    }


    public static class Utility
    {
        public static void SetLayerRecursively(GameObject obj, int layer)
        {
            obj.layer = layer;
            var count = obj.transform.childCount;
            for (int i = 0; i < count; i++)
                SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer);
        }

        public static void SetLayerRecursively(GameObject obj, int layer, int ignoredLayer)
        {
            SetLayerRecursively(obj, layer, new[] { ignoredLayer });
        }

        /// <summary>
        /// Children are visited even when their parent's layer is ignored, so an ignored object
        /// keeps its layer while its descendants can still change.
        /// </summary>
        public static void SetLayerRecursively(GameObject obj, int layer, int[] ignoredLayers)
        {
            if (!System.Linq.Enumerable.Contains(ignoredLayers, obj.layer))
                obj.layer = layer;
            var count = obj.transform.childCount;
            for (int i = 0; i < count; i++)
                SetLayerRecursively(obj.transform.GetChild(i).gameObject, layer, ignoredLayers);
        }

        /// <summary>
        /// Walks parent links upward and prepends each name, stopping at the scene root or just
        /// below upperTransform, which is never included.
        /// </summary>
        public static string GetFullPathFromTransform(Transform tr, bool addObjectName = true, int ignoredUpperSteps = 0, Transform upperTransform = null)
        {
            var list = new List<string>();
            var tmp = tr.parent;
            if (upperTransform != null)
                if (tmp == upperTransform)
                    tmp = null;
            while (tmp != null)
            {
                list.Insert(0, tmp.name);
                tmp = tmp.parent;
                if (upperTransform != null)
                    if(tmp == upperTransform)
                        tmp = null;
            }
            // Drops the topmost names: for Root/A/B above object C with ignoredUpperSteps 1 the
            // result is "A/B/C". Clamping means a large count removes every ancestor, leaving just
            // "C".
            var stepsToIgnore = Mathf.Clamp(ignoredUpperSteps, 0, list.Count);
            list.RemoveRange(0, stepsToIgnore);

            string path = "";
            for (int i = 0; i < list.Count; i++)
            {
                path += list[i];
                if (i + 1 < list.Count)
                    path += "/";
            }
            if (addObjectName)
            {
                if (path.Length > 0)
                    path += "/";
                path += tr.name;
            }
            return path;
        }

        public static float DistanceXZ(Vector3 first, Vector3 second)
        {
            // Ignores height, so (0,5,0) and (3,-2,4) are 5 apart.
            return Vector2.Distance(new Vector2(first.x, first.z), new Vector2(second.x, second.z));
        }

        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Repeat yields the character set length times, and each copy adds one randomly picked
            // character, so the result has exactly length characters.
            return new string(System.Linq.Enumerable.Repeat(chars, length)
                .Select(s => s[Random.Range(0, s.Length)]).ToArray());
        }
    }
}
