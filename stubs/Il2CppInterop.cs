// Stand-in for Il2CppInterop, the bridge between IL2CPP objects and managed code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes {
    public class Il2CppObjectBase {
        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr pointer) { }

        /// <summary>
        /// Casts by the managed type only, giving the same object or null; the real TryCast checks
        /// the object's IL2CPP class.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays {
    public class Il2CppArrayBase<T> : IEnumerable<T> {
        private protected T[] items;

        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged {
        public Il2CppStructArray(int length) { items = new T[length]; }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase {
        public Il2CppReferenceArray(T[] array) { items = array; }
    }
}

namespace Il2CppInterop.Runtime.Injection {
    public static class ClassInjector {
        internal static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}
