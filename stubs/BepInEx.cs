// Stand-in for BepInEx, the game's plug-in loader: the plug-in's name, location, log and config file.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
}

public sealed class PluginInfo
{
    public string Location { get; internal set; }
}

public sealed class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }

    // The config file lies in BepInEx/config in the program's own folder, as in the game's.
    protected BaseUnityPlugin()
    {
        BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
        Info = new() { Location = GetType().Assembly.Location };
        Config = new(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", meta.GUID + ".cfg"));
        Logger = new(meta.Name);
    }
}
