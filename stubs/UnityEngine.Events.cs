// Stand-in for Unity's events: listeners called in the order they were added.
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction<T0>(T0 arg0);

public abstract class UnityEventBase { }

public class UnityEvent<T0> : UnityEventBase
{
    readonly List<UnityAction<T0>> _calls = new();

    public void AddListener(UnityAction<T0> call) => _calls.Add(call);
    public void RemoveAllListeners() => _calls.Clear();

    public void Invoke(T0 arg0)
    {
        foreach (UnityAction<T0> call in _calls.ToArray()) call(arg0);
    }
}
