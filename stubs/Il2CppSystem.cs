// Stand-in for the Il2Cpp-wrapped System library (not the real interop assemblies): Il2CppSystem.Object, the delegate
// classes (Delegate, MulticastDelegate, Action, Action<T>) that wrap a managed System.Delegate, and
// Il2CppSystem.Collections.Generic.List<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>Root of the wrapped System types (and of game data classes).</summary>
    public class Object : Il2CppObjectBase
    {
    }

    /// <summary>An Il2Cpp delegate object: a class wrapping a managed delegate (see Il2CppInterop.cs).</summary>
    public class Delegate : Object
    {
        /// <summary>The wrapped managed delegate (possibly a combined, multicast one).</summary>
        public System.Delegate ManagedDelegate;

        public Delegate(System.Delegate managed) { ManagedDelegate = managed; }
    }

    public class MulticastDelegate : Delegate
    {
        public MulticastDelegate(System.Delegate managed) : base(managed) { }
    }

    /// <summary>Il2Cpp System.Action: combine with +, remove with -, call Invoke.</summary>
    public class Action : MulticastDelegate
    {
        public Action(System.Delegate managed) : base(managed) { }

        public void Invoke() => ((System.Action)ManagedDelegate)?.Invoke();

        public static implicit operator Action(System.Action managed) => managed == null ? null : new Action(managed);

        public static Action operator +(Action a, Action b) => Wrap(System.Delegate.Combine(a?.ManagedDelegate, b?.ManagedDelegate));

        public static Action operator -(Action a, Action b) => Wrap(System.Delegate.Remove(a?.ManagedDelegate, b?.ManagedDelegate));

        private static Action Wrap(System.Delegate d) => d == null ? null : new Action(d);
    }

    /// <summary>Il2Cpp System.Action&lt;T&gt;: combine with +, remove with -, call Invoke.</summary>
    public class Action<T> : MulticastDelegate
    {
        public Action(System.Delegate managed) : base(managed) { }

        public void Invoke(T arg) => ((System.Action<T>)ManagedDelegate)?.Invoke(arg);

        public static implicit operator Action<T>(System.Action<T> managed) => managed == null ? null : new Action<T>(managed);

        public static Action<T> operator +(Action<T> a, Action<T> b) => Wrap(System.Delegate.Combine(a?.ManagedDelegate, b?.ManagedDelegate));

        public static Action<T> operator -(Action<T> a, Action<T> b) => Wrap(System.Delegate.Remove(a?.ManagedDelegate, b?.ManagedDelegate));

        private static Action<T> Wrap(System.Delegate d) => d == null ? null : new Action<T>(d);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Il2Cpp List&lt;T&gt;: a thin wrapper over a managed list.</summary>
    public class List<T> : Object, IEnumerable<T>, IStandInList
    {
        private readonly System.Collections.Generic.List<T> _items;

        public List() { _items = new System.Collections.Generic.List<T>(); }

        /// <summary>Stand-in convenience: a list holding the given items.</summary>
        public List(IEnumerable<T> items) { _items = new System.Collections.Generic.List<T>(items); }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public bool Remove(T item) => _items.Remove(item);

        public bool Contains(T item) => _items.Contains(item);

        public void Clear() => _items.Clear();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        object IStandInList.CloneMapped(Func<object, object> map)
        {
            var copy = new List<T>();
            foreach (var item in _items) copy.Add((T)map(item));
            return copy;
        }
    }

    /// <summary>Lets UnityEngine.Object.Instantiate copy lists held by cloned components.</summary>
    internal interface IStandInList
    {
        object CloneMapped(Func<object, object> map);
    }
}
