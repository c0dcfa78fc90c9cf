// Stand-in for the Unity engine (UnityEngine): GameObject, its components, activation and look-ups (blank placeholders answer look-ups).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool blank;
        internal bool isAsset;
        internal bool keptOnLoad;
        private bool activeSelfValue = true;
        private Transform transformValue;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
        }

        internal GameObject(string name, bool asAsset)
        {
            this.name = name;
            isAsset = asAsset;
            // This stub gives every object a RectTransform, where Unity gives a plain Transform to
            // objects that are not made for UI.
            transformValue = new RectTransform();
            transformValue.gameObjectValue = this;
            components.Add(transformValue);
            if (!asAsset)
                EngineLoop.Register(this);
        }

        private GameObject(GameObject source)
        {
            name = source.name;
            layer = source.layer;
            tag = source.tag;
            blank = source.blank;
            activeSelfValue = source.activeSelfValue;
        }

        internal static GameObject CreateBlankAsset(string name)
        {
            return new GameObject(name, true) { blank = true };
        }

        public Transform transform { get { return transformValue; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return activeSelfValue; } }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || isAsset || !activeSelfValue)
                    return false;
                var parent = transformValue.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string otherTag)
        {
            return tag == otherTag;
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
                return;
            var tree = Tree().ToList();
            var before = tree.Select(go => go.activeInHierarchy).ToList();
            activeSelfValue = value;
            for (var i = 0; i < tree.Count; i++)
            {
                var now = tree[i].activeInHierarchy;
                if (now == before[i])
                    continue;
                foreach (var component in tree[i].components.ToArray())
                {
                    if (now)
                        EngineLoop.Awaken(component);
                    else if (component is Behaviour behaviour && behaviour.enabled)
                        EngineLoop.SendMessage(behaviour, "OnDisable");
                }
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (var child in transformValue.children.ToArray())
                foreach (var go in child.gameObject.Tree())
                    yield return go;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            var type = EngineLoop.ConcreteType(componentType);
            if (typeof(Transform).IsAssignableFrom(type))
                return transformValue;
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObjectValue = this;
            components.Add(component);
            if (blank)
                BlankPrefab.FillReferences(component);
            if (activeInHierarchy)
                EngineLoop.Awaken(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (var component in components)
                if (component && type.IsInstanceOfType(component))
                    return component;
            // A blank placeholder adds and returns a missing component, or a class that implements
            // a missing interface, where Unity returns null.
            if (blank && !destroyed && (typeof(Component).IsAssignableFrom(type) || type.IsInterface))
                return AddComponent(type);
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = components.OfType<T>().FirstOrDefault(c => (Object)(object)c);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            return components.Where(c => c).OfType<T>().ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
            if (found == null && blank)
                return GetComponent<T>();
            return found;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Tree().Where(go => includeInactive || go.activeInHierarchy || go.isAsset)
                .SelectMany(go => go.components).Where(c => c).OfType<T>().ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        /// <summary>
        /// Here and in GetComponentsInParent, components on inactive parents are found too, while
        /// Unity's overloads without an argument skip inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transformValue; t != null; t = t.parent)
            {
                var found = t.gameObject.components.Where(c => c).OfType<T>().FirstOrDefault();
                if (found != null)
                    return found;
            }
            return blank ? GetComponent<T>() : default(T);
        }

        public T[] GetComponentsInParent<T>()
        {
            var result = new List<T>();
            for (var t = transformValue; t != null; t = t.parent)
                result.AddRange(t.gameObject.components.Where(c => c).OfType<T>());
            return result.ToArray();
        }

        public static GameObject Find(string name)
        {
            var path = name.TrimStart('/').Split('/');
            var root = EngineLoop.LiveObjects.FirstOrDefault(go => go.name == path[0] && go.activeInHierarchy && (path.Length == 1 || go.transform.parent == null));
            // When no live object matches the first name, this stub makes a new blank root object
            // with that name, where Unity returns null.
            if (root == null)
            {
                root = new GameObject(path[0]);
                root.blank = true;
            }
            if (path.Length == 1)
                return root;
            var child = root.transform.Find(string.Join("/", path.Skip(1)));
            return child != null ? child.gameObject : null;
        }

        /// <summary>
        /// The tag is not checked against the defined tags, so an unknown tag gives null here,
        /// while Unity throws.
        /// </summary>
        public static GameObject FindWithTag(string tag)
        {
            return EngineLoop.LiveObjects.FirstOrDefault(go => go.tag == tag && go.activeInHierarchy);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            return FindWithTag(tag);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return EngineLoop.LiveObjects.Where(go => go.tag == tag && go.activeInHierarchy).ToArray();
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(this);
            map[this] = clone;
            foreach (var component in components)
            {
                var copy = (Component)component.CloneObject();
                copy.gameObjectValue = clone;
                copy.ResetForClone();
                map[component] = copy;
                clone.components.Add(copy);
                if (component == transformValue)
                    clone.transformValue = (Transform)copy;
            }
            foreach (var child in transformValue.children)
            {
                var childClone = child.gameObject.CloneHierarchy(map);
                childClone.transformValue.parentValue = clone.transformValue;
                clone.transformValue.children.Add(childClone.transformValue);
            }
            return clone;
        }

        internal void ActivateTree()
        {
            var tree = Tree().ToList();
            foreach (var go in tree)
                EngineLoop.Register(go);
            foreach (var go in tree)
                if (go.activeInHierarchy)
                    foreach (var component in go.components.ToArray())
                        EngineLoop.Awaken(component);
        }

        internal override void OnDestroyedByEngine()
        {
            foreach (var child in transformValue.children.ToArray())
                EngineLoop.DestroyNow(child.gameObject);
            var wasActive = activeInHierarchy;
            foreach (var component in components.ToArray())
                EngineLoop.DestroyComponent(component, wasActive);
            if (transformValue.parent != null)
                transformValue.parent.children.Remove(transformValue);
            EngineLoop.Unregister(this);
        }
    }
}
