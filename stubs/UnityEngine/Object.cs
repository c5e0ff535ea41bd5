// Stand-in for Unity's Object, GameObject, Component, Behaviour and MonoBehaviour: see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// GameObjects keep their components in a list led by the Transform, register scene objects and
    /// behaviours with PlayerLoop, and pass activation changes down the Transform tree to enable or
    /// disable behaviours. Instantiate first builds every copied component, then copies fields,
    /// then activates the copies.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        string _name = "";

        public string name { get { return GetName(); } set { SetName(value); } }
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() { return _name; }
        internal virtual void SetName(string value) { _name = value; }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null) return (object)b == null || b.destroyed;
            if ((object)b == null) return a.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return (o == null || o is Object) && this == (Object)o; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object obj, float t = 0f) { PlayerLoop.Destroy(obj, t); }
        public static void DestroyImmediate(Object obj) { PlayerLoop.DestroyNow(obj); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent); }

        static Object Clone(Object original, Transform parent)
        {
            var c = original as Component;
            if (c != null)
            {
                var go = (GameObject)Clone(c.gameObject, parent);
                return go.components[c.gameObject.components.IndexOf(c)];
            }
            var g = original as GameObject;
            if (g != null) return CloneTree(g, parent);
            Type t = original.GetType();
            ConstructorInfo copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { t }, null);
            Object o = copy != null ? (Object)copy.Invoke(new object[] { original }) : (Object)original.MemberwiseClone();
            o.destroyed = false;
            o.name = original.name + "(Clone)";
            return o;
        }

        // Copies the tree and its components' serialised fields; references into the tree point at the copies.
        static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CopyObject(original, map, pairs);
            foreach (var p in pairs)
            {
                Type t = p.Key.GetType();
                CopyFields(p.Key, p.Value, t, typeof(Component), t.Assembly == typeof(Object).Assembly, map, 0);
            }
            clone.name = original.name + "(Clone)";
            Transform ct = clone.transform, ot = original.transform;
            if (parent == null)
            {
                ct.localPosition = ot.position;
                ct.localRotation = ot.rotation;
                ct.localScale = ot.lossyScale;
            }
            else
            {
                ct.SetParent(parent, false);
            }
            foreach (var p in pairs) p.Value.gameObject.Activate(p.Value);
            return clone;
        }

        static GameObject CopyObject(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name, false, false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.activeSelfField = src.activeSelfField;
            map[src] = go;
            foreach (Component c in src.components)
            {
                Component n = go.Create(c.GetType());
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (Transform child in src.transform.children)
            {
                GameObject cc = CopyObject(child.gameObject, map, pairs);
                cc.transform.parentField = go.transform;
                go.transform.children.Add(cc.transform);
            }
            return go;
        }

        // Unity copies serialisable values only: others keep the copy's own initial value.
        static bool CopyValue(object v, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = v;
            if (v == null || v is string || v.GetType().IsValueType) return true;
            var o = v as Object;
            if (o != null)
            {
                Object m;
                if (map.TryGetValue(o, out m)) result = m;
                return true;
            }
            Type t = v.GetType();
            Type e = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            if (e != null)
            {
                var src = (IList)v;
                IList list = t.IsArray ? Array.CreateInstance(e, src.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < src.Count; i++)
                {
                    object item;
                    if (!CopyValue(src[i], map, depth, out item)) return false;
                    if (t.IsArray) list[i] = item;
                    else list.Add(item);
                }
                result = list;
                return true;
            }
            if (!t.IsSerializable || v is Delegate || depth > 7 || t.Assembly == typeof(object).Assembly) return false;
            object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : FormatterServices.GetUninitializedObject(t);
            CopyFields(v, copy, t, typeof(object), true, map, depth + 1);
            result = copy;
            return true;
        }

        static void CopyFields(object from, object to, Type t, Type stop, bool all, Dictionary<Object, Object> map, int depth)
        {
            for (; t != stop; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || !(all || f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    object v;
                    if (CopyValue(f.GetValue(from), map, depth, out v)) f.SetValue(to, v);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal readonly bool asset;
        public int layer;
        /// <summary>
        /// Any string can be set as a tag here, unlike Unity, which throws for a tag not defined in
        /// the project.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, true) { }

        // Assets (loaded prefabs) are not in the scene: never active in hierarchy, never run.
        internal GameObject(string name, bool asset, bool withTransform)
        {
            this.name = name;
            this.asset = asset;
            if (!asset) PlayerLoop.objects.Add(this);
            if (withTransform) AddComponent(typeof(Transform));
        }

        public Transform transform { get { return (Transform)components[0]; } }

        public bool activeInHierarchy
        {
            get
            {
                Transform p = transform.parentField;
                return activeSelfField && !asset && (p == null || p.gameObject.activeInHierarchy);
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            Component c = Create(componentType);
            Activate(c);
            return c;
        }

        internal Component Create(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObjectField = this;
            if (components.Count > 0 && c is Transform) transform.ReplaceWith((Transform)c);
            else components.Add(c);
            return c;
        }

        internal void Activate(Component c)
        {
            c.Added();
            var b = c as Behaviour;
            if (asset || b == null) return;
            PlayerLoop.behaviours.Add(b);
            if (activeInHierarchy) PlayerLoop.Enable(b, true);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T) return (T)(object)c;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() { return components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray(); }
        public Component[] GetComponents(Type type) { return components.FindAll(type.IsInstanceOfType).ToArray(); }

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (was != activeInHierarchy) ActivationChanged(!was);
        }

        void ActivationChanged(bool on)
        {
            foreach (Component c in components.ToArray())
            {
                var b = c as Behaviour;
                if (b != null && !b.destroyed) PlayerLoop.Enable(b, on);
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject.activeSelfField) child.gameObject.ActivationChanged(on);
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Capsule and Cylinder get a MeshCollider here, unlike Unity, which gives both a
            // CapsuleCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectField;

        public GameObject gameObject { get { return gameObjectField; } }
        public Transform transform { get { return gameObjectField.transform; } }

        internal override string GetName() { return gameObjectField.name; }
        internal override void SetName(string value) { gameObjectField.name = value; }

        // Called once the component sits on its GameObject (colliders register, a MeshCollider takes its mesh).
        internal virtual void Added() { }
        internal virtual void Removed() { }

        public T GetComponent<T>() { return gameObjectField.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        bool enabledField = true;

        public bool enabled
        {
            get { return enabledField; }
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (!destroyed && gameObject.activeInHierarchy) PlayerLoop.Toggle(this, value);
            }
        }

        public bool isActiveAndEnabled { get { return enabledField && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal Action[] hooks;
        [NonSerialized] internal bool awoken, started;

        public void Invoke(string methodName, float time) { PlayerLoop.Invoke(this, methodName, time); }
    }
}
