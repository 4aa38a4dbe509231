// Stand-in for Il2CppInterop (the interop layer between the loader and the game's native objects): not the real library.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public class ObjectCollectedException : Exception { public ObjectCollectedException(string message) : base(message) { } }
    public class Il2CppException : Exception { public Il2CppException(string message) : base(message) { } }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A managed wrapper of a native object; the host sets WasCollected to mimic a collected wrapper.</summary>
    public class Il2CppObjectBase
    {
        public bool WasCollected { get; set; }
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase, IEnumerable<T>
    {
        private readonly T[] _items;
        public Il2CppArrayBase(long size) => _items = new T[size];
        /// <summary>
        /// This keeps the passed array itself, so writes through the indexer show in the caller's
        /// array, whereas the real interop arrays hold their elements in native memory.
        /// </summary>
        public Il2CppArrayBase(T[] items) => _items = items;
        public int Length => _items.Length;
        public int Count => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        internal T[] Items => _items;
    }
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(size) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(size) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }
}
