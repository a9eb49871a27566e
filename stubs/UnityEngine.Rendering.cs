// Stand-in for Unity's command buffers: plug-in events are kept in order until Graphics.ExecuteCommandBuffer runs them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering;

public sealed class CommandBuffer
{
    internal readonly List<(IntPtr callback, int id, IntPtr data)> Events = new();
    public string name;

    public void Clear() => Events.Clear();
    public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) => Events.Add((callback, eventID, data));
}
