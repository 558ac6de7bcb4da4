// Stand-in for BepInEx.Configuration: a plain "[Section]" / "Key = Value" file of bound entries.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase? AcceptableValues { get; }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description) { File = file; Section = section; Key = key; Description = description; }
    public ConfigFile File { get; }
    public string Section { get; }
    public string Key { get; }
    public ConfigDescription Description { get; }
    internal abstract string Text { get; }
    /// <summary>Takes a saved text; one that does not parse leaves the default.</summary>
    internal abstract void Read(string text);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));
    T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(file, section, key, description) { _value = defaultValue; }

    /// <summary>A value set is clamped to the entry's range and, while SaveOnConfigSet is on, written at once.</summary>
    public T Value
    {
        get => _value;
        // Every set saves while SaveOnConfigSet is on, even when the clamped value equals the old
        // one; BepInEx returns early in that case, with no event and no save.
        set { _value = Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value; File.Changed(); }
    }

    internal override string Text => Converter.ConvertToInvariantString(_value) ?? "";

    internal override void Read(string text)
    {
        try { var value = (T)Converter.ConvertFromInvariantString(text)!; _value = Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value; }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException or InvalidCastException) { }
    }
}

public sealed class ConfigFile
{
    readonly List<ConfigEntryBase> _entries = new();
    readonly Dictionary<(string Section, string Key), string> _saved = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (System.IO.File.Exists(configPath))
        {
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                var equals = line.IndexOf('=');
                if (equals > 0) _saved[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }
        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
        // Binding a section and key again adds a second entry here; BepInEx hands back the entry
        // already bound.
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        if (_saved.TryGetValue((section, key), out var text)) entry.Read(text);
        _entries.Add(entry);
        Changed();
        return entry;
    }

    /// <summary>
    /// Only bound entries are written, so saved keys that were never bound drop out of the file;
    /// BepInEx keeps such orphaned entries and writes them back.
    /// </summary>
    public void Save()
    {
        var text = new StringBuilder();
        foreach (var group in _entries.GroupBy(e => e.Section))
        {
            text.Append('[').Append(group.Key).Append("]\n\n");
            foreach (var entry in group) text.Append("# ").Append(entry.Description.Description).Append('\n').Append(entry.Key).Append(" = ").Append(entry.Text).Append("\n\n");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
        System.IO.File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void Changed() { if (SaveOnConfigSet) Save(); }
}
