// Stand-in for Unity's serialization as Instantiate uses it: a copy gets the serialized fields
// (public or [SerializeField], not [NonSerialized]) of the original, with references inside the
// copied tree pointed at their copies, and [Serializable] plain classes copied deeply.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Copies an object's serialized fields onto its clone for Instantiate, remapping engine
    /// objects through the map.
    /// </summary>
    internal static class Serialization
    {
        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        internal static List<FieldInfo> SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fields)) return fields;
            fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && !IsEngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) fields.Add(f);
                }
            }
            fieldCache[type] = fields;
            return fields;
        }

        private static bool IsEngineBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType()))
            {
                object value = CopyValue(f.GetValue(src), f.FieldType, map);
                if (value != Skip) f.SetValue(dst, value);
            }
        }

        /// <summary>A value Unity does not serialize (a dictionary, a delegate): the copy keeps its own.</summary>
        private static readonly object Skip = new object();

        private static object Keep(object original, object copy) => copy == Skip ? original : copy;

        internal static object CopyValue(object value, Type declared, Dictionary<Object, Object> map)
        {
            // A null plain-class field stays null here, where Unity, without [SerializeReference],
            // gives the copy a new default instance.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || type.IsValueType) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Keep(array.GetValue(i), CopyValue(array.GetValue(i), type.GetElementType(), map)), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(Keep(item, CopyValue(item, type.GetGenericArguments()[0], map)));
                return list;
            }
            // The copy keeps the runtime type, where Unity, without [SerializeReference], rebuilds
            // such a field as its declared type.
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(value is Delegate))
            {
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            return Skip;
        }
    }
}
