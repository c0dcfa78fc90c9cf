// Stand-in for the Unity engine (UnityEngine): what a blank placeholder prefab holds in its scripts' serialized fields.
// A real prefab has them set; a blank one answers with blank objects, as Unity's serializer leaves them: a reference to an object
// is a blank child named after the field (or a blank asset), a list or array is empty, a string is "", a serializable class is made.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class BlankPrefab
    {
        private static int depth;

        internal static void FillReferences(Component component)
        {
            if (component.GetType().Assembly == typeof(Object).Assembly || depth > 3)
                return;
            depth++;
            try
            {
                Fill(component, component.transform, 0);
            }
            finally
            {
                depth--;
            }
        }

        private static void Fill(object target, Transform owner, int nesting)
        {
            for (var type = target.GetType(); type != null && type.Assembly != typeof(Object).Assembly && type != typeof(object) && type != typeof(ValueType); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true)))
                        continue;
                    var value = field.GetValue(target);
                    var filled = value == null ? Make(field.FieldType, field.Name, owner, nesting) : Complete(value, field.Name, owner, nesting);
                    if (filled != null && (!ReferenceEquals(filled, value) || field.FieldType.IsValueType))
                        field.SetValue(target, filled);
                }
            }
        }

        // An array that the class itself sizes gets its elements, and a serializable class or struct its references.
        private static object Complete(object value, string name, Transform owner, int nesting)
        {
            if (value is Array array)
            {
                var elementType = array.GetType().GetElementType();
                for (var i = 0; i < array.Length; i++)
                {
                    var element = array.GetValue(i);
                    var filled = element == null ? Make(elementType, name + i, owner, nesting) : Complete(element, name + i, owner, nesting);
                    if (filled != null)
                        array.SetValue(filled, i);
                }
                return array;
            }
            var type = value.GetType();
            if (nesting < 3 && type.Assembly != typeof(Object).Assembly && !type.IsPrimitive && !type.IsEnum && !(value is Object) && type.IsDefined(typeof(SerializableAttribute), false))
                Fill(value, owner, nesting + 1);
            return value;
        }

        private static object Make(Type type, string name, Transform owner, int nesting)
        {
            if (type == typeof(string))
                return "";
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), 0);
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType && !type.IsAbstract)
                return Activator.CreateInstance(type);
            if (type == typeof(GameObject))
                return owner.Find(name).gameObject;
            if (typeof(Component).IsAssignableFrom(type) || (type.IsInterface && type.Assembly != typeof(Object).Assembly && type.Namespace != "System"))
                return type.IsInterface && !HasComponentImplementation(type) ? null : (object)owner.Find(name).gameObject.GetComponent(type);
            if (typeof(ScriptableObject).IsAssignableFrom(type))
                return null;
            if (typeof(Object).IsAssignableFrom(type))
                return type.IsAbstract ? null : Resources.Placeholder(type, name);
            if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false) && nesting < 3 && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var instance = Activator.CreateInstance(type);
                Fill(instance, owner, nesting + 1);
                return instance;
            }
            return null;
        }

        private static bool HasComponentImplementation(Type type)
        {
            try
            {
                EngineLoop.ConcreteType(type);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
