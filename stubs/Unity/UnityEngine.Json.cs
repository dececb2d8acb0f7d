// Stand-in for UnityEngine.JsonUtility (Unity's serialization rules, handed on to Newtonsoft.Json) and PlayerPrefs (a JSON file in persistentDataPath)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            Culture = CultureInfo.InvariantCulture,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
        };

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            // Newtonsoft also reads a top-level array, number or string here, where Unity throws
            // an ArgumentException because the JSON must represent an object type.
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        // Unity: public or [SerializeField] instance fields whose type Unity can serialize; never properties.
        sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type type)
            {
                JsonObjectContract contract = base.CreateObjectContract(type);
                contract.DefaultCreator = () => Create(type);
                contract.DefaultCreatorNonPublic = false;
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
                var properties = new List<JsonProperty>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        bool marked = f.IsPublic || Array.Exists(f.GetCustomAttributes(false), a => a.GetType().Name == "SerializeField");
                        if (!marked || f.IsInitOnly || f.IsNotSerialized || !Serializable(f.FieldType, false)) continue;
                        JsonProperty p = CreateProperty(f, memberSerialization);
                        p.Readable = p.Writable = true;
                        p.Ignored = false;
                        p.ValueProvider = new FieldValue(f);
                        // A field redeclared in a derived class replaces the base one here, where
                        // Unity reports the same field name serialized more than once.
                        properties.RemoveAll(x => x.PropertyName == p.PropertyName);
                        properties.Add(p);
                    }
                }
                return properties;
            }
        }

        // Unity never leaves a serialized field null: "" for strings, empty lists, objects with their defaults.
        sealed class FieldValue : IValueProvider
        {
            readonly FieldInfo field;
            public FieldValue(FieldInfo field)
            {
                this.field = field;
            }
            public object GetValue(object target)
            {
                return field.GetValue(target) ?? Default(field.FieldType);
            }
            public void SetValue(object target, object value)
            {
                field.SetValue(target, value ?? Default(field.FieldType));
            }
        }

        static bool Serializable(Type t, bool inList)
        {
            if (t.IsArray) return !inList && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !inList && Serializable(t.GetGenericArguments()[0], true);
            if ((t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) || t.IsEnum || t == typeof(string)) return true;
            // System types (DateTime, decimal, Dictionary...) and object references are not serialized.
            return (t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly
                && !t.IsAbstract && !t.IsInterface && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t);
        }

        static object Default(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            return Create(t);
        }

        // With the parameterless constructor (private ones too), else without any constructor.
        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }
    }

    // Kept in persistentDataPath/playerprefs.json, read again when persistentDataPath changes, written on every change.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static string folder;

        public static int GetInt(string key, int defaultValue)
        {
            object v;
            return Prefs().TryGetValue(key, out v) && (v is long || v is int) ? Convert.ToInt32(v) : defaultValue;
        }
        public static void SetInt(string key, int value)
        {
            Prefs()[key] = value;
            Save();
        }
        public static string GetString(string key, string defaultValue)
        {
            object v;
            return Prefs().TryGetValue(key, out v) && v is string ? (string)v : defaultValue;
        }
        public static void SetString(string key, string value)
        {
            Prefs()[key] = value ?? "";
            Save();
        }
        public static void Save()
        {
            Dictionary<string, object> all = Prefs();
            string path = PrefsPath();
            if (path == null) return;
            Directory.CreateDirectory(folder);
            // Unity keeps prefs in the registry on Windows and in a plist on macOS, not in a JSON
            // file.
            File.WriteAllText(path, JsonConvert.SerializeObject(all, Formatting.Indented));
        }

        static Dictionary<string, object> Prefs()
        {
            if (prefs == null || folder != Application.persistentDataPath)
            {
                folder = Application.persistentDataPath;
                string path = PrefsPath();
                prefs = path != null && File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path)) : null;
                prefs = prefs ?? new Dictionary<string, object>();
            }
            return prefs;
        }

        static string PrefsPath()
        {
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "playerprefs.json");
        }
    }
}
