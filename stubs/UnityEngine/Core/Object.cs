// Stand-in for the Unity engine (UnityEngine): Object, with Unity's null check, Instantiate, Destroy and the object look-ups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Gives objects Unity's fake-null rule: a destroyed object equals null and tests false.
    /// Instantiate copies a whole GameObject hierarchy and points references inside the copy at the
    /// cloned members. Destroy, DontDestroyOnLoad and the Find look-ups work through the
    /// live-object list that the player loop keeps.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1
    }

    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            var aNull = ReferenceEquals(a, null) || a.destroyed;
            var bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj)
                EngineLoop.ScheduleDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
                EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.transform.root.gameObject.keptOnLoad = true;
        }

        internal virtual void OnDestroyedByEngine()
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)InstantiateInternal(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)InstantiateInternal(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)InstantiateInternal(original, parent, instantiateInWorldSpace, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)InstantiateInternal(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)InstantiateInternal(original, parent, true, position, rotation);
        }

        public static Object Instantiate(Object original)
        {
            return InstantiateInternal(original, null, false, null, null);
        }

        private static Object InstantiateInternal(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!original)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // An object that is neither a GameObject nor a Component is copied member by
                // member here. So a list or array field in the copy is the same instance as in the
                // original, whereas Unity copies the serialized data.
                var copy = (Object)original.MemberwiseClone();
                copy.ResetIdentity(original.name + "(Clone)");
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var cloneGo = sourceGo.CloneHierarchy(map);
            cloneGo.name = sourceGo.name + "(Clone)";
            foreach (var pair in map)
                RemapReferences(pair.Value, map);
            if (parent != null)
                cloneGo.transform.SetParent(parent, worldSpace);
            if (position.HasValue)
                cloneGo.transform.position = position.Value;
            if (rotation.HasValue)
                cloneGo.transform.rotation = rotation.Value;
            cloneGo.ActivateTree();
            if (original is GameObject)
                return cloneGo;
            return map[original];
        }

        internal Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.ResetIdentity(name);
            return copy;
        }

        private void ResetIdentity(string newName)
        {
            var fresh = new Object();
            typeof(Object).GetField("instanceId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, fresh.instanceId);
            objectName = newName;
            destroyed = false;
        }

        private static void RemapReferences(Object target, Dictionary<Object, Object> map)
        {
            for (var type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                if (type.Assembly == typeof(Object).Assembly)
                    continue;
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(target);
                    if (value is Object obj)
                    {
                        if (map.TryGetValue(obj, out var mapped))
                            field.SetValue(target, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (var i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object element && map.TryGetValue(element, out var mappedElement))
                                copy.SetValue(mappedElement, i);
                        field.SetValue(target, copy);
                    }
                    else if (value is IList list && !(value is Array) && field.FieldType.IsGenericType && typeof(Object).IsAssignableFrom(field.FieldType.GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(field.FieldType);
                        foreach (var item in list)
                            copy.Add(item is Object element && map.TryGetValue(element, out var mappedElement) ? mappedElement : item);
                        field.SetValue(target, copy);
                    }
                }
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        public static Object FindObjectOfType(Type type)
        {
            var found = FindObjectsOfType(type).FirstOrDefault();
            if (found != null)
                return found;
            // When no live object has the component, this stub makes a blank GameObject named
            // after the type and returns its component. Unity's FindObjectOfType returns null in
            // that case.
            if (!typeof(Component).IsAssignableFrom(type))
                return null;
            var go = new GameObject(type.Name);
            go.blank = true;
            return go.GetComponent(type);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
                return EngineLoop.LiveObjects.Where(go => go.activeInHierarchy).ToArray();
            return EngineLoop.LiveObjects.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components)
                .Where(c => c && type.IsInstanceOfType(c))
                .Cast<Object>().ToArray();
        }
    }
}
