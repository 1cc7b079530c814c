/*
 * Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
 * MonoBehaviour, Transform, ScriptableObject): objects with names and Unity's null rule,
 * GameObjects holding components, a transform hierarchy with real local/world math, Instantiate
 * copying a tree, and MonoBehaviour messages and coroutines driven by Engine's frame loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool Destroyed;

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return _name; }
        internal virtual void SetName(string value) { _name = value; }

        // A destroyed object compares equal to null and is false, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.Destroyed, bn = (object)b == null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (obj != null) Engine.QueueDestroy(obj, t); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target is Component c ? c.gameObject : null);
            if (go == null) return;
            Transform t = go.transform;
            while (t.parent != null) t = t.parent;
            t.gameObject.Persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return Engine.Instantiate(original, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Engine.Instantiate(original, position, rotation);
        }

        /// <summary>
        /// Only components on live GameObjects that are active in the hierarchy are searched. So a
        /// GameObject or ScriptableObject type gives an empty array here, unlike Unity, which also
        /// returns those objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Live)
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components)
                        if (c is T t && !c.Destroyed) found.Add(t);
            return found.ToArray();
        }

        /// <summary>A copy for Instantiate; meshes and the like override it to copy their data.</summary>
        internal virtual Object Clone() { return (Object)MemberwiseClone(); }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private Transform _transform;
        private bool _active = true;
        /// <summary>Kept across scene loads (DontDestroyOnLoad on its root).</summary>
        internal bool Persistent;
        /// <summary>A prefab: not in the scene, gets no messages, copied by Instantiate.</summary>
        internal bool Asset;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset) : this(name, asset, true) { }

        private GameObject(string name, bool asset, bool withTransform)
        {
            this.name = name;
            Asset = asset;
            if (withTransform) { _transform = new Transform(); Attach(_transform); }
            if (!asset) Engine.Live.Add(this);
        }

        public Transform transform { get { return _transform; } }
        public int layer { get; set; }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (value == _active) return;
            bool was = activeInHierarchy;
            _active = value;
            Engine.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            if (c is TextMesh) AddComponent<MeshRenderer>();   // the renderer that draws it comes with a text mesh
            if (c is MonoBehaviour mb && !Asset) Engine.Awake(mb);
            return c;
        }

        private void Attach(Component c) { c.Owner = this; Components.Add(c); }

        public T GetComponent<T>()
        {
            foreach (Component c in Components) if (c is T t) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        internal void Collect<T>(List<T> into, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in Components)
                if (c is T t) { into.Add(t); if (firstOnly) return; }
            foreach (Transform child in _transform.Children)
            {
                child.gameObject.Collect(into, includeInactive, firstOnly);
                if (firstOnly && into.Count > 0) return;
            }
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every PrimitiveType gets the same sphere mesh of radius 0.5 and no collider. Unity
            // instead builds the shape the type names and adds a matching collider.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Sphere(0.5f, 24, 16);
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>Copies this tree; <paramref name="map"/> gets every original object and its copy.</summary>
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var go = new GameObject(name, false, false) { layer = layer, _active = _active };
            map[this] = go;
            foreach (Component c in Components)
            {
                var copy = (Component)c.Clone();
                go.Attach(copy);
                map[c] = copy;
                if (c == _transform) go._transform = (Transform)copy;
            }
            foreach (Transform child in _transform.Children)
            {
                GameObject cg = child.gameObject.CloneTree(map);
                cg._transform.Parent = go._transform;
                go._transform.Children.Add(cg._transform);
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject { get { return Owner; } }
        public Transform transform { get { return Owner.transform; } }

        internal override string GetName() { return Owner != null ? Owner.name : base.GetName(); }
        internal override void SetName(string value) { if (Owner != null) Owner.name = value; else base.SetName(value); }

        public T GetComponent<T>() { return Owner.GetComponent<T>(); }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in Owner.Components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>() { return Owner.GetComponentInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Owner.Collect(list, includeInactive, false);
            return list.ToArray();
        }
        /// <summary>
        /// Each ancestor is checked whether or not it is active. Unity's
        /// GetComponentInParent&lt;T&gt;() without includeInactive searches only active
        /// GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) Engine.EnableChanged(mb, value);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        internal Engine.Messages Messages;

        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform Parent;
        internal List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get { return Parent; } set { SetParent(value, true); } }
        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }

        public Vector3 position
        {
            get { return Parent == null ? _localPosition : Parent.TransformPoint(_localPosition); }
            set { _localPosition = Parent == null ? value : Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return Parent == null ? _localRotation : Parent.rotation * _localRotation; }
            set { _localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return Parent == null ? _localScale : Vector3.Scale(Parent.lossyScale, _localScale); }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
            set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
        }

        public Matrix4x4 localToWorldMatrix { get { return Matrix4x4.TRS(position, rotation, lossyScale); } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return Parent == null ? local : Parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (Parent != null) p = Parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(v.x / _localScale.x, v.y / _localScale.y, v.z / _localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == Parent) return;
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            bool was = gameObject.activeInHierarchy;
            if (Parent != null) Parent.Children.Remove(this);
            Parent = parent;
            if (parent != null) parent.Children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                _localScale = parent == null ? s : new Vector3(s.x / parent.lossyScale.x, s.y / parent.lossyScale.y, s.z / parent.lossyScale.z);
            }
            Engine.ActivationChanged(gameObject, was);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.Parent) if (t == parent) return true;
            return false;
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string name)
        {
            Transform t = this;
            foreach (string part in name.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// Enumeration walks a copy of the child list taken at the start, so reparenting children
        /// inside a foreach skips none of them. Unity's enumerator reads the live children by
        /// index, which can skip some.
        /// </summary>
        public IEnumerator GetEnumerator() { return new List<Transform>(Children).GetEnumerator(); }

        internal override Object Clone()
        {
            var t = (Transform)base.Clone();
            t.Parent = null;
            t.Children = new List<Transform>();
            return t;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        internal bool Done;
        public bool isDone { get { return Done; } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Waiting;
        internal float ResumeAt;
        internal int ResumeFrame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }
    }
}
