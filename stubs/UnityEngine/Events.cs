// Stand-in for UnityEngine.Events: listeners called in the order they were added.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        readonly List<Action<T0>> _calls = new();
        public void AddListener(Action<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg) { foreach (var c in _calls.ToList()) c(arg); }
    }
}
