// Stand-in for Il2CppInterop and the Il2CppSystem proxies: managed objects carry a fake native
// pointer, casts are plain .NET casts, collections are managed lists. Called members only.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        public Il2CppObjectBase(IntPtr pointer) =>
            Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();

        public IntPtr Pointer { get; }

        internal static IntPtr NewPointer() => (IntPtr)Interlocked.Add(ref _nextPointer, 0x10);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppInterop.Runtime
{
    // There is no IL2CPP runtime here: one fake domain, and attaching or detaching a thread is a no-op.
    public static class IL2CPP
    {
        private static readonly IntPtr Domain = (IntPtr)0x1000;
        public static IntPtr il2cpp_domain_get() => Domain;
        public static IntPtr il2cpp_thread_attach(IntPtr domain) => domain;
        public static void il2cpp_thread_detach(IntPtr thread) { }
    }

    // No native IL2CPP classes exist here, so every class pointer stays zero.
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr;
    }
}

// Only imported by the plug-ins; nothing from these namespaces is called.
namespace Il2CppInterop.Runtime.Injection { public static class ClassInjector { } }
namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => new(GetType().Name);
    }

    public class Type
    {
        public Type(string name) => Name = name;
        public string Name { get; }
    }

    // The game's heap is this process's managed heap here.
    public static class GC
    {
        public static int CollectionCount(int generation) => System.GC.CollectionCount(generation);
        public static long GetTotalMemory(bool forceFullCollection) => System.GC.GetTotalMemory(forceFullCollection);
    }
}

namespace Il2CppSystem.Collections
{
    public abstract class IEnumerator : Object
    {
        public abstract bool MoveNext();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public abstract class IEnumerator<T> : Il2CppSystem.Collections.IEnumerator
    {
        public abstract T Current { get; }
    }

    public abstract class IEnumerable<T> : Object
    {
        public abstract IEnumerator<T> GetEnumerator();
    }

    public class List<T> : IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) => _items.AddRange(items);

        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);

        public override IEnumerator<T> GetEnumerator() => new Enumerator(_items.ToArray());

        private sealed class Enumerator : IEnumerator<T>
        {
            private readonly T[] _items;
            private int _index = -1;
            public Enumerator(T[] items) => _items = items;
            public override T Current => _items[_index];
            public override bool MoveNext() => ++_index < _items.Length;
        }
    }
}
