// Stand-in for Unity's serializer as the app meets it: field defaults at AddComponent, and the copy made by Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Fills null fields of new components and copies hierarchies by reflection, where Unity's
    /// Instantiate serializes the original and reads the data back.
    /// </summary>
    internal static class Serializer
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// As Unity's serializer does for a new component: a null serialized field of type string, List,
        /// array or [Serializable] plain class gets a fresh value.
        /// </summary>
        internal static void InitFields(Component component)
        {
            foreach (FieldInfo field in ComponentFields(component.GetType()))
            {
                if (!IsSerializedField(field) || field.GetValue(component) != null)
                {
                    continue;
                }
                Type type = field.FieldType;
                object fresh = null;
                if (type == typeof(string))
                {
                    fresh = "";
                }
                else if (type.IsArray && type.GetArrayRank() == 1)
                {
                    fresh = Array.CreateInstance(type.GetElementType(), 0);
                }
                else if (IsList(type) || (IsPlainSerializable(type) && type.GetConstructor(Type.EmptyTypes) != null))
                {
                    fresh = Activator.CreateInstance(type);
                }
                if (fresh != null)
                {
                    field.SetValue(component, fresh);
                }
            }
        }

        /// <summary>
        /// Copies the whole hierarchy of original (a GameObject or a component's GameObject) with all its
        /// components. The app's components get their serialized fields copied (public, not
        /// [NonSerialized], of a type Unity serializes); the stand-ins' own components get all their
        /// fields copied. Lists, arrays and [Serializable] plain classes are cloned; references to objects
        /// inside the copied hierarchy point at their copies, also the targets of delegates. Then Awake and
        /// OnEnable run for the copy if it is active.
        /// </summary>
        internal static T Instantiate<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // Unity also instantiates other Objects, such as a ScriptableObject, while this
                // stub throws for anything but a GameObject or component.
                throw new ArgumentException("Instantiate: only GameObjects and components can be copied.");
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CreateCopies(source, map);
            copy.name = source.name + "(Clone)";
            if (place)
            {
                copy.transform.position = position;
                copy.transform.localRotation = rotation;
            }
            var clones = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map, clones);
                }
            }
            if (parent != null)
            {
                copy.transform.parentTransform = parent;
                parent.children.Add(copy.transform);
            }
            if (copy.activeInHierarchy)
            {
                copy.Activate();
            }
            return (T)map[original];
        }

        /// <summary>Creates the copies of the GameObjects and components, without any callbacks.</summary>
        private static GameObject CreateCopies(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            copy.activeSelfValue = source.activeSelf;
            copy.transform.CopyGeometry(source.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform || component.destroyed)
                {
                    continue;
                }
                var componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)componentCopy).enabledValue = behaviour.enabledValue;
                }
                copy.Attach(componentCopy);
                map[component] = componentCopy;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CreateCopies(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map, Dictionary<object, object> clones)
        {
            foreach (FieldInfo field in ComponentFields(source.GetType()))
            {
                bool standIn = field.DeclaringType.Assembly == typeof(Object).Assembly;
                if (standIn || (IsSerializedField(field) && IsSerializable(field.FieldType)))
                {
                    field.SetValue(target, CopyValue(field.GetValue(source), map, clones));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, Dictionary<object, object> clones)
        {
            // A struct is returned as it stands, so a List inside a serializable struct is shared
            // by both copies, unlike Unity, which copies it.
            if (value == null || value is string || value.GetType().IsValueType)
            {
                return value;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
            }
            if (value is Delegate callback)
            {
                return CopyDelegate(callback, map);
            }
            // Two fields holding one list or plain object share one copy here, unlike Unity, which
            // writes such objects inline and gives each field its own.
            if (clones.TryGetValue(value, out object done))
            {
                return done;
            }
            Type type = value.GetType();
            if (value is Array array && array.Rank == 1)
            {
                Array arrayCopy = Array.CreateInstance(type.GetElementType(), array.Length);
                clones[value] = arrayCopy;
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(CopyValue(array.GetValue(i), map, clones), i);
                }
                return arrayCopy;
            }
            if (IsList(type))
            {
                var listCopy = (IList)Activator.CreateInstance(type);
                clones[value] = listCopy;
                foreach (object item in (IList)value)
                {
                    listCopy.Add(CopyValue(item, map, clones));
                }
                return listCopy;
            }
            if (IsPlainSerializable(type))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                clones[value] = copy;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    // Private and [NonSerialized] fields of a plain class are copied too, unlike
                    // Unity, which copies only its serialized fields.
                    foreach (FieldInfo field in t.GetFields(Declared))
                    {
                        field.SetValue(copy, CopyValue(field.GetValue(value), map, clones));
                    }
                }
                return copy;
            }
            return value;
        }

        /// <summary>A delegate whose target is inside the copied hierarchy is pointed at the target's copy.</summary>
        private static Delegate CopyDelegate(Delegate callback, Dictionary<Object, Object> map)
        {
            Delegate result = null;
            foreach (Delegate part in callback.GetInvocationList())
            {
                Delegate partCopy = part;
                if (part.Target is Object target && map.TryGetValue(target, out Object mapped))
                {
                    partCopy = Delegate.CreateDelegate(part.GetType(), mapped, part.Method);
                }
                result = Delegate.Combine(result, partCopy);
            }
            return result;
        }

        /// <summary>Instance fields declared below the engine's own base classes (none for a Transform).</summary>
        private static IEnumerable<FieldInfo> ComponentFields(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                yield break;
            }
            for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(Declared))
                {
                    yield return field;
                }
            }
        }

        /// <summary>
        /// Private fields marked [SerializeField] are not taken as serialized here, unlike Unity,
        /// which serializes and copies them.
        /// </summary>
        private static bool IsSerializedField(FieldInfo field) => field.IsPublic && !field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute), false);

        /// <summary>Field types Unity serializes: primitives, enums, strings, engine objects, serializable structs and classes, and arrays and Lists of them.</summary>
        private static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (type.IsArray)
            {
                // Arrays and Lists of arrays or Lists pass here, unlike Unity, which does not
                // serialize nested collections.
                return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType());
            }
            if (IsList(type))
            {
                return IsSerializable(type.GetGenericArguments()[0]);
            }
            if (type.IsValueType)
            {
                // System structs marked [Serializable], such as DateTime, pass here and are
                // copied, unlike Unity, which does not serialize them.
                return type.Assembly == typeof(Object).Assembly || type.IsDefined(typeof(SerializableAttribute), false);
            }
            return IsPlainSerializable(type);
        }

        private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>A [Serializable] class that is not an engine object, a delegate or a System type.</summary>
        private static bool IsPlainSerializable(Type type)
        {
            return type.IsClass
                && !type.IsAbstract
                && !typeof(Object).IsAssignableFrom(type)
                && !typeof(Delegate).IsAssignableFrom(type)
                && type.IsDefined(typeof(SerializableAttribute), false)
                && !(type.Namespace ?? "").StartsWith("System");
        }
    }
}
