// Part of the Unity stand-in: how Object.Instantiate copies. A GameObject is copied with its children and components;
// fields are copied the way the engine serializes them (public and [SerializeField] fields of the game's scripts, every
// field of the engine's own components) and references into the copied hierarchy point at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ObjectCopy
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly object Skip = new object();

        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, typeof(Object), map);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }

            GameObject clone = CopyTree(source, map);
            clone.name = source.name + "(Clone)";
            Transform t = clone.transform;
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, StopType(from), map);
            foreach (var pair in map)
                if (pair.Key is Behaviour from) ((Behaviour)pair.Value).m_Enabled = from.m_Enabled;

            if (parent != null && !worldPositionStays)
            {
                t.SetParent(parent, false);
            }
            else
            {
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
                if (parent != null) t.SetParent(parent, true);
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            if (clone.activeInHierarchy) clone.Refresh();
            return (T)map[original];
        }

        // The objects and components, unwoken; the Transforms already in place.
        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform.GetType(), false) { layer = source.layer, hideFlags = source.hideFlags };
            if (!source.activeSelf) clone.SetActive(false);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.CopyLocal(source.transform);
            CopyFields(source.transform, clone.transform, typeof(Transform), map);
            foreach (Component c in source.m_Components)
                if (!(c is Transform)) map[c] = clone.Attach(c.GetType());
            foreach (Transform child in source.transform.m_Children)
            {
                GameObject childClone = CopyTree(child.gameObject, map);
                childClone.transform.m_Parent = clone.transform;
                clone.transform.m_Children.Add(childClone.transform);
            }
            return clone;
        }

        static Type StopType(Component c) => c is MonoBehaviour ? typeof(MonoBehaviour) : c is Behaviour ? typeof(Behaviour) : typeof(Component);

        // Copies the fields declared below `stop` in the class chain.
        static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type type = from.GetType(); type != null && type != stop && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(Fields))
                {
                    bool engine = type.Assembly == Engine;
                    if (!engine && (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) || !field.IsPublic && !field.IsDefined(typeof(SerializeField), false)))
                        continue;
                    object value = CopyValue(field.GetValue(from), field.FieldType, engine, map, depth);
                    if (value != Skip) field.SetValue(to, value);
                }
        }

        static object CopyValue(object value, Type declared, bool engine, Dictionary<Object, Object> map, int depth)
        {
            // A null field whose type is a [Serializable] class stays null in the copy. The
            // engine's serializer does not keep null for such plain classes and writes a fresh
            // instance instead.
            if (value == null) return engine || Serializable(declared) ? null : Skip;
            // The copy follows the value's runtime type. For an ordinary serialized field, the
            // engine's serializer writes only the declared type's fields, so a derived instance
            // held in a base-typed field comes back there as the base class.
            Type type = value.GetType();
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (depth > 10) return engine ? value : Skip;
            if (value is Array array)
            {
                Type element = type.GetElementType();
                if (!engine && !Serializable(element)) return Skip;
                var result = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    object item = CopyValue(array.GetValue(i), element, engine, map, depth + 1);
                    result.SetValue(item == Skip ? null : item, i);
                }
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                if (!engine && !Serializable(element)) return Skip;
                var result = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    object copied = CopyValue(item, element, engine, map, depth + 1);
                    result.Add(copied == Skip ? null : copied);
                }
                return result;
            }
            if (type.Assembly == Engine || type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true)
            {
                if (type.IsValueType) return value;
                object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, typeof(object), map, depth + 1);
                return copy;
            }
            return engine ? value : Skip;
        }

        // What the engine would write for a script's field of this type.
        static bool Serializable(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
            || type.Assembly == Engine || type.IsArray && Serializable(type.GetElementType())
            || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && Serializable(type.GetGenericArguments()[0])
            || type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true;
    }
}
