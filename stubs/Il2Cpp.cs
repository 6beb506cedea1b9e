// Stand-in for Il2CppInterop and the Il2CppSystem types it wraps: object pointers, the class
// injector's registry, arrays and delegates. Managed objects play the part of native ones.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long next = 0x10000;
        /// <summary>A zero pointer gets a fresh one: every object has its own.</summary>
        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer != IntPtr.Zero ? pointer : Fresh();
        public IntPtr Pointer { get; internal set; }
        internal static IntPtr Fresh() => new(Interlocked.Add(ref next, 16));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] items;
        protected Il2CppArrayBase(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        internal T[] ToArray() => (T[])items.Clone();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsTypeRegisteredInIl2Cpp(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) { lock (registered) return registered.Contains(type); }
        /// <summary>
        /// Registering a type twice throws here, whereas Il2CppInterop's ClassInjector returns
        /// quietly when the type already has a native class.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (registered)
                if (!registered.Add(typeof(T))) throw new InvalidOperationException($"{typeof(T)} is already registered.");
        }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>Wraps a managed delegate, as Il2CppInterop's delegate conversion does.</summary>
    public class Delegate : Object
    {
        protected Delegate(System.Delegate target) => Target = target;
        internal System.Delegate Target { get; }
        internal object DynamicInvoke(params object[] arguments) => Target.DynamicInvoke(arguments);
    }

    public class MulticastDelegate : Delegate
    {
        protected MulticastDelegate(System.Delegate target) : base(target) { }
    }

    public sealed class Action<T1, T2> : MulticastDelegate
    {
        private Action(System.Action<T1, T2> target) : base(target) { }
        public void Invoke(T1 first, T2 second) => ((System.Action<T1, T2>)Target)(first, second);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> action) => action == null ? null : new(action);
    }
}
