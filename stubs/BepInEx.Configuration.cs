// Stand-in for BepInEx's config file: [Section] and "Key = value" lines, read on start and written back
// on every bind and set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    readonly string _path;
    readonly Dictionary<(string section, string key), string> _values = new();

    public ConfigFile(string path)
    {
        _path = path;
        string section = "";
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (!line.StartsWith('#') && line.IndexOf('=') is int at and > 0)
                _values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// The acceptable range in the description is ignored here; BepInEx clamps bound and set values
    /// into it.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
        new(this, section, key, _values.TryGetValue((section, key), out string text)
            ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);

    internal void Set(string section, string key, object value)
    {
        _values[(section, key)] = Convert.ToString(value, CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        // Only key = value lines are written, without the description and default-value comments
        // BepInEx puts above each setting.
        File.WriteAllLines(_path, _values.GroupBy(v => v.Key.section)
            .SelectMany(s => s.Select(v => $"{v.Key.key} = {v.Value}").Prepend($"[{s.Key}]").Append("")));
    }
}

public sealed class ConfigEntry<T>
{
    readonly ConfigFile _file;
    readonly string _section, _key;
    T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T value)
    {
        (_file, _section, _key) = (file, section, key);
        Value = value;
    }

    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            _file.Set(_section, _key, value);
        }
    }
}

public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags);

public abstract class AcceptableValueBase;

public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase;
