// Stand-in for the Il2CppInterop runtime (not the real interop layer): the common root of every wrapped object
// (Il2CppObjectBase with a stable per-object Pointer and TryCast/Cast) and DelegateSupport.ConvertDelegate.
//
// Delegate convention (shared with the game stand-ins): an Il2Cpp delegate type is a CLASS deriving from
// Il2CppSystem.Delegate (usually via Il2CppSystem.MulticastDelegate) that wraps a managed System.Delegate in its
// public `ManagedDelegate` field and has a public constructor taking exactly one `System.Delegate`, e.g.
//     public class ExitDelegate : Il2CppSystem.MulticastDelegate
//     {
//         public ExitDelegate(System.Delegate managed) : base(managed) { }
//         public void Invoke(ExitAction action) => ((System.Action<ExitAction>)ManagedDelegate)?.Invoke(action);
//     }
// DelegateSupport.ConvertDelegate<T>(d) calls that constructor.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Root of all wrapped objects. Pointer is unique and stable per object (a counter, never reused).</summary>
    public class Il2CppObjectBase
    {
        private static long _nextPointer;
        private IntPtr _pointer = NewPointer();

        private static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref _nextPointer));

        /// <summary>Stable identity of this object.</summary>
        public IntPtr Pointer => _pointer;

        /// <summary>Gives a member-wise clone its own identity (used by UnityEngine.Object.Instantiate).</summary>
        internal void RenewPointer() => _pointer = NewPointer();

        /// <summary>This object as T, or null when its runtime type is not T.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>This object as T; throws InvalidCastException when its runtime type is not T.</summary>
        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().FullName} is not {typeof(T).FullName}");
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // Imported by the mod (OppsPhoneApp.cs) but nothing in it is used; the namespace only has to exist.
    internal static class InjectionNamespaceMarker { }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>Wraps managed delegates into Il2Cpp delegate classes.</summary>
    public static class DelegateSupport
    {
        /// <summary>Creates T through its public constructor T(System.Delegate); see the convention at the top of this file.</summary>
        public static T ConvertDelegate<T>(Delegate managed) where T : Il2CppSystem.Delegate
        {
            if (managed == null) return null;
            var ctor = typeof(T).GetConstructor(new[] { typeof(Delegate) })
                ?? throw new NotSupportedException($"{typeof(T).FullName} has no constructor taking System.Delegate");
            return (T)ctor.Invoke(new object[] { managed });
        }
    }
}
