// Stand-in for the Unity engine's IL2CPP interop layer: the arrays and delegates the code indexes, enumerates and converts.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // A managed array converted to one of these is wrapped, not copied, so a call that fills it is seen by the caller.
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        protected Il2CppArrayBase(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        private Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items is null ? null : new(items);
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        private Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items is null ? null : new(items);
    }
}

namespace Il2CppSystem
{
    public sealed class Action<T>
    {
        private readonly System.Action<T> _target;
        private Action(System.Action<T> target) => _target = target;
        public void Invoke(T value) => _target(value);
        public static implicit operator Action<T>(System.Action<T> target) => target is null ? null : new(target);
    }
}

// Namespaces the code names in usings without taking a type from them.
namespace Il2CppInterop.Runtime
{
    internal static class Namespace { }
}

namespace Il2CppInterop.Runtime.Injection
{
    internal static class Namespace { }
}
