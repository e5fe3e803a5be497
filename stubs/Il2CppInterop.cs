// Stand-in for Il2CppInterop and its Il2CppSystem proxies: on a real IL2CPP build these wrap
// native objects; here they are plain managed objects with the same conversions, casts and lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        /// <summary>Null when the object is not a T, as the interop's checked cast.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array seen from managed code; converting to a managed array copies it.</summary>
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private protected readonly T[] items;
        private protected Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items.ToArray();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items.ToArray()) { }
        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new Il2CppStructArray<T>(array);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items.ToArray()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>
        /// The returned Type only wraps the managed System.Type; the real Il2CppType.Of looks up
        /// the IL2CPP runtime's own type object.
        /// </summary>
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Records the injected types; AddComponent refuses a managed behaviour that was not registered.</summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();
        /// <summary>
        /// Registering only adds the type to a set, so a second call changes nothing; the real
        /// ClassInjector builds a native IL2CPP class for the type.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : Il2CppObjectBase => registered.Add(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) => registered.Contains(type);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase { }

    public sealed class Type : Object
    {
        public Type(System.Type managed) { Managed = managed; }
        public System.Type Managed { get; }
    }

    public sealed class Action<T> : Object
    {
        private readonly System.Action<T> action;
        private Action(System.Action<T> action) { this.action = action; }
        public void Invoke(T value) => action(value);
        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new Action<T>(action);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
        public T[] ToArray() => items.ToArray();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
