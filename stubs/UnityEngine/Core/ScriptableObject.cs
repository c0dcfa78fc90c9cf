// Stand-in for the Unity engine (UnityEngine): ScriptableObject.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.SendMessage(instance, "Awake");
            EngineLoop.SendMessage(instance, "OnEnable");
            return instance;
        }
    }
}
