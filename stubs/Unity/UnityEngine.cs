// Stand-in for the UnityEngine object model: Object, Component, Behaviour, MonoBehaviour, GameObject, Transform, RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base of everything the engine owns. As in Unity, a destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        internal bool destroyPending;

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() => objectName;

        internal virtual void SetName(string value) => objectName = value;

        /// <summary>The real destruction, done by the player loop at the end of the frame.</summary>
        internal virtual void DestroyNow() => destroyed = true;

        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.destroyed || obj.destroyPending)
            {
                return;
            }
            obj.destroyPending = true;
            Player.ScheduleDestroy(obj);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Serializer.Instantiate(original, null, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Serializer.Instantiate(original, parent, false, default(Vector3), default(Quaternion));
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Serializer.Instantiate(original, null, true, position, rotation);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return destroyed;
            }
            return other is Object o && this == o;
        }

        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner == null ? null : owner.transform;

        internal override string GetName() => owner == null ? base.GetName() : owner.name;

        internal override void SetName(string value)
        {
            if (owner == null)
            {
                base.SetName(value);
            }
            else
            {
                owner.name = value;
            }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);

        public void SendMessage(string methodName) => owner.SendMessage(methodName);

        public void SendMessage(string methodName, object value) => owner.SendMessage(methodName, value);

        /// <summary>Engine callbacks before the component goes away (MonoBehaviour: OnDisable, OnDestroy).</summary>
        internal virtual void Teardown()
        {
        }

        internal override void DestroyNow()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'.");
                destroyPending = false;
                return;
            }
            if (destroyed)
            {
                return;
            }
            // The stub removes the component even when another component on the same object names
            // its type in RequireComponent; Unity refuses that removal and logs an error instead.
            Teardown();
            if (owner != null)
            {
                owner.components.Remove(this);
            }
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                enabledValue = value;
                EnabledChanged();
            }
        }

        internal virtual void EnabledChanged()
        {
        }
    }

    /// <summary>
    /// Engine callbacks (Awake, OnEnable, Start, Update, OnDisable, OnDestroy, OnApplicationQuit) are found
    /// by name, at any access level, on the most derived type that declares them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enableCalled;
        internal bool started;
        internal bool startScheduled;

        public void Invoke(string methodName, float time) => Player.AddInvoke(this, methodName, time);

        public void CancelInvoke(string methodName) => Player.CancelInvoke(this, methodName);

        public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCoroutine(this, routine);

        /// <summary>Awake once, then OnEnable if enabled; called whenever the object is active in the hierarchy.</summary>
        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Call(this, "Awake");
            }
            if (enabledValue && !enableCalled && !destroyed && owner.activeInHierarchy)
            {
                enableCalled = true;
                Messages.Call(this, "OnEnable");
                if (!startScheduled)
                {
                    startScheduled = true;
                    Player.ScheduleStart(this);
                }
            }
        }

        internal void Sleep()
        {
            if (!enableCalled)
            {
                return;
            }
            enableCalled = false;
            Messages.Call(this, "OnDisable");
        }

        internal override void EnabledChanged()
        {
            if (destroyed || owner == null || !awoken || !owner.activeInHierarchy)
            {
                return;
            }
            if (enabledValue)
            {
                Wake();
            }
            else
            {
                Sleep();
            }
        }

        internal override void Teardown()
        {
            Sleep();
            Player.StopCoroutines(this);
            if (awoken)
            {
                Messages.Call(this, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private readonly Transform ownTransform;
        internal bool activeSelfValue = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            // Unity gives a new GameObject a plain Transform, and only UI objects carry a
            // RectTransform; here every object is created with a RectTransform, whatever
            // components it gets.
            ownTransform = new RectTransform();
            ownTransform.owner = this;
            components.Add(ownTransform);
            Player.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        /// <summary>Every GameObject's transform is a RectTransform.</summary>
        public Transform transform => ownTransform;

        public GameObject gameObject => this;

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                if (!activeSelfValue || destroyed)
                {
                    return false;
                }
                Transform parent = ownTransform.parentTransform;
                return (object)parent == null || parent.owner.activeInHierarchy;
            }
        }

        [Obsolete("GameObject.active is obsolete. Use GameObject.SetActive(), GameObject.activeSelf or GameObject.activeInHierarchy.")]
        public bool active
        {
            get { return activeInHierarchy; }
            set { SetActive(value); }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue || destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            activeSelfValue = value;
            HierarchyChanged(was);
        }

        /// <summary>Runs the callbacks for a change of activeInHierarchy (was = the value before the change).</summary>
        internal void HierarchyChanged(bool was)
        {
            bool now = activeInHierarchy;
            if (now && !was)
            {
                Activate();
            }
            else if (was && !now)
            {
                Deactivate();
            }
        }

        internal void Activate()
        {
            foreach (Component c in components.ToArray())
            {
                if (!activeInHierarchy)
                {
                    return;
                }
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    mb.Wake();
                }
            }
            foreach (Transform child in ownTransform.children.ToArray())
            {
                if (!activeInHierarchy)
                {
                    return;
                }
                if (child.owner.activeSelfValue)
                {
                    child.owner.Activate();
                }
            }
        }

        internal void Deactivate()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    mb.Sleep();
                    Player.StopCoroutines(mb);
                }
            }
            foreach (Transform child in ownTransform.children.ToArray())
            {
                if (child.owner.activeSelfValue)
                {
                    child.owner.Deactivate();
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                return ownTransform;
            }
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (required.m_Type0 != null && GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Serializer.InitFields(component);
            Attach(component);
            if (component is MonoBehaviour mb && activeInHierarchy)
            {
                mb.Wake();
            }
            return component;
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            Player.Register(component);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        /// <summary>This object and its descendants, depth first; inactive ones only if asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            foreach (Transform child in ownTransform.children)
            {
                child.owner.CollectInChildren(found, includeInactive);
            }
        }

        /// <summary>This object first, then its parents; only objects active in the hierarchy.</summary>
        public T GetComponentInParent<T>()
        {
            T[] found = GetComponentsInParent<T>(false);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = ownTransform; (object)t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.owner.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in t.owner.components)
                {
                    if (c is T x)
                    {
                        found.Add(x);
                    }
                }
            }
            return found.ToArray();
        }

        public void SendMessage(string methodName) => Messages.Send(this, methodName, null, false);

        public void SendMessage(string methodName, object value) => Messages.Send(this, methodName, value, true);

        internal override void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            var subtree = new List<GameObject>();
            CollectSubtree(subtree);
            foreach (GameObject go in subtree)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb)
                    {
                        mb.Sleep();
                    }
                }
            }
            foreach (GameObject go in subtree)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.destroyed)
                    {
                        c.Teardown();
                        c.destroyed = true;
                    }
                }
                go.destroyed = true;
            }
            ownTransform.Detach();
        }

        private void CollectSubtree(List<GameObject> list)
        {
            list.Add(this);
            foreach (Transform child in ownTransform.children)
            {
                child.owner.CollectSubtree(list);
            }
        }
    }

    /// <summary>Hierarchy plus plain stored geometry (no matrices: position and localPosition are independent values).</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentTransform;
        private Quaternion? rotation;
        private Vector3? scale;

        internal Transform()
        {
        }

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex()
        {
            if ((object)parentTransform != null)
            {
                return parentTransform.children.IndexOf(this);
            }
            return Player.RootIndex(owner);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// worldPositionStays is ignored, and reparenting leaves both position and localPosition as
        /// they were; Unity recomputes localPosition when it is true and position when it is false.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentTransform) || owner.destroyed)
            {
                return;
            }
            for (Transform t = parent; (object)t != null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("SetParent: '" + name + "' can't become a child of its own descendant.");
                    return;
                }
            }
            bool was = owner.activeInHierarchy;
            Detach();
            if ((object)parent != null)
            {
                parentTransform = parent;
                parent.children.Add(this);
            }
            owner.HierarchyChanged(was);
        }

        /// <summary>Takes the transform out of its parent's children without any callbacks.</summary>
        internal void Detach()
        {
            if ((object)parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform = null;
            }
        }

        public Vector3 position { get; set; }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation
        {
            get { return rotation ?? Quaternion.identity; }
            set { rotation = value; }
        }

        /// <summary>
        /// Stored apart from localRotation, so setting one leaves the other unchanged, whereas in
        /// Unity both describe the same rotation.
        /// </summary>
        public Vector3 localEulerAngles { get; set; }

        public Vector3 localScale
        {
            get { return scale ?? One(); }
            set { scale = value; }
        }

        /// <summary>The product of the local scales up the hierarchy.</summary>
        public Vector3 lossyScale
        {
            // Rotations play no part in this product; Unity folds parent rotations into
            // lossyScale.
            get
            {
                Vector3 result = localScale;
                if ((object)parentTransform != null)
                {
                    Vector3 parentScale = parentTransform.lossyScale;
                    result.x *= parentScale.x;
                    result.y *= parentScale.y;
                    result.z *= parentScale.z;
                }
                return result;
            }
        }

        private static Vector3 One()
        {
            Vector3 one = default(Vector3);
            one.x = 1;
            one.y = 1;
            one.z = 1;
            return one;
        }

        internal virtual void CopyGeometry(Transform from)
        {
            position = from.position;
            localPosition = from.localPosition;
            rotation = from.rotation;
            localEulerAngles = from.localEulerAngles;
            scale = from.scale;
        }
    }

    /// <summary>Stored size and anchored position; the pivot is taken as the centre.</summary>
    public sealed class RectTransform : Transform
    {
        internal RectTransform()
        {
        }

        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition { get; set; }

        /// <summary>
        /// Unity derives rect from the anchors as well as sizeDelta, so sizeDelta equals the size
        /// only when the anchors meet at one point; here sizeDelta is always the full size, e.g.
        /// sizeDelta (200, 100) gives x -100, y -50, width 200, height 100.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right around position.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Rotation and scale are left out, so the corners form the axis-aligned box of
            // sizeDelta around position, where Unity maps the local corners through the full world
            // matrix; a null or shorter than four array throws here, while Unity logs an error and
            // returns.
            float halfWidth = sizeDelta.x / 2;
            float halfHeight = sizeDelta.y / 2;
            float[] xs = { -halfWidth, -halfWidth, halfWidth, halfWidth };
            float[] ys = { -halfHeight, halfHeight, halfHeight, -halfHeight };
            for (int i = 0; i < 4; i++)
            {
                Vector3 corner = position;
                corner.x += xs[i];
                corner.y += ys[i];
                fourCornersArray[i] = corner;
            }
        }

        internal override void CopyGeometry(Transform from)
        {
            base.CopyGeometry(from);
            if (from is RectTransform rt)
            {
                sizeDelta = rt.sizeDelta;
                anchoredPosition = rt.anchoredPosition;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Unity's RequireComponent also has constructors for two and three types, kept in m_Type1
        /// and m_Type2; this stub holds only one.
        /// </summary>
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        /// <summary>
        /// The item name is discarded; Unity's attribute keeps it in menuItem.
        /// </summary>
        public ContextMenu(string itemName)
        {
        }
    }
}
