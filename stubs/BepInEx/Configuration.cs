// Stand-in for BepInEx.Configuration: a .cfg file of typed entries, written and read as BepInEx
// does (TOML values, KeyboardShortcut), with value ranges, change events and saving on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration;

public sealed record ConfigDefinition
{
    public ConfigDefinition(string section, string key)
    {
        Section = Check(section, nameof(section));
        Key = Check(key, nameof(key));
    }

    public string Section { get; }
    public string Key { get; }

    private static string Check(string name, string what)
    {
        if (name != name.Trim())
            throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", what);
        if (name.IndexOfAny("=\n\t\\\"'[]".ToCharArray()) >= 0)
            throw new ArgumentException(@"Cannot use any of the following characters in section and key names: = \n \t \ "" ' [ ]", what);
        return name;
    }

    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
{
    public string Description { get; } = description ?? "";
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    public object[] Tags { get; } = tags ?? new object[0];
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);

    public abstract string ToDescriptionString();
}

/// <summary>
/// This stub accepts any minimum and maximum, while BepInEx throws an ArgumentException when
/// minValue is not lower than maxValue.
/// </summary>
public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;

    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

    public override string ToDescriptionString()
        => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
}

public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; } = changedSetting;
}

public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
{
    public ConfigFile ConfigFile { get; } = configFile;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description ?? new ConfigDescription("");
    public Type SettingType { get; } = settingType;
    public object DefaultValue { get; } = defaultValue;
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue);

    public void SetSerializedValue(string value)
    {
        try
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }
        catch (Exception e)
        {
            ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
        }
    }

    protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

    internal abstract void RaiseChanged(object sender, SettingChangedEventArgs args);

    internal void Write(StringBuilder text)
    {
        text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
        text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
        text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue)).Append('\n');
        if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(file, definition, typeof(T), defaultValue, description)
    {
        _value = (T)Clamp(defaultValue);
    }

    public event EventHandler SettingChanged;

    // A new value is clamped; a change saves the file and raises the file's and the entry's SettingChanged.
    public T Value
    {
        get => _value;
        set
        {
            value = (T)Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            ConfigFile.OnSettingChanged(this, this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }

    internal override void RaiseChanged(object sender, SettingChangedEventArgs args) => SettingChanged?.Invoke(sender, args);
}

public class ConfigFile
{
    internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
    private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
    private readonly BepInPlugin _owner;

    public ConfigFile(string configPath, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

    public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

    // The value read from the file, if any, replaces the default; the file is written.
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        // Any T is accepted here, while BepInEx's Bind throws an ArgumentException for a type that
        // TomlTypeConverter cannot convert.
        var definition = new ConfigDefinition(section, key);
        if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        _entries[definition] = entry;
        if (_orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    // Read before any entry is bound: every value waits for its Bind.
    public void Reload()
    {
        var section = "";
        // BepInEx's Reload clears the waiting values first and hands a value for an entry that is
        // already bound straight to that entry. This stub only adds to the waiting values and
        // leaves bound entries unchanged.
        foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()).Where(l => !l.StartsWith("#")))
        {
            var parts = line.Split('=', 2);
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2);
            }
            else if (parts.Length == 2)
            {
                _orphans[new ConfigDefinition(section, parts[0].Trim())] = parts[1].Trim();
            }
        }
    }

    public void Save()
    {
        var text = new StringBuilder();
        // BepInEx leaves out this header when the owner metadata is null. Here a null owner
        // throws.
        text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
        var lines = _entries.Select(e => (e.Key, e.Value, e.Value.GetSerializedValue()))
            .Concat(_orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
        foreach (var section in lines.GroupBy(l => l.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.Append('[').Append(section.Key).Append("]\n");
            foreach (var (definition, entry, value) in section)
            {
                text.Append('\n');
                entry?.Write(text);
                text.Append(definition.Key).Append(" = ").Append(value).Append('\n');
            }
            text.Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changed)
    {
        var args = new SettingChangedEventArgs(changed);
        if (SaveOnConfigSet) Save();
        SettingChanged?.Invoke(sender, args);
        changed.RaiseChanged(sender, args);
    }
}

public static class TomlTypeConverter
{
    /// <summary>
    /// Strings are written exactly as they are, while BepInEx escapes backslashes, quotes and line
    /// breaks and unescapes them on reading.
    /// </summary>
    public static string ConvertToString(object value) => value switch
    {
        bool b => b ? "true" : "false",
        Color c => Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a),
        KeyboardShortcut k => k.Serialize(),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? ""
    };

    public static object ConvertToValue(string value, Type valueType)
    {
        if (valueType == typeof(bool)) return bool.Parse(value);
        if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
        // An enum setting fails in Convert.ChangeType and keeps its current value, with a logged
        // warning. BepInEx parses enums by name.
        if (valueType != typeof(Color)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        var hex = value.Trim('"', ' ', '#');
        if (hex.Length != 6 && hex.Length != 8) throw new FormatException("Not a colour: " + value);
        float Part(int i) => i < hex.Length ? int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255f : 1f;
        return new Color(Part(0), Part(2), Part(4), Part(6));
    }

    private static string Hex(float channel) => ((int)Math.Round(Mathf.Clamp01(channel) * 255f)).ToString("X2");
}

public struct KeyboardShortcut
{
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

    private readonly KeyCode[] _modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        _modifiers = modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
    }

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

    // Written main key first ("K + LeftShift"); shown modifiers first ("LeftShift + K").
    public string Serialize() => string.Join(" + ", Modifiers.Prepend(MainKey));

    /// <summary>
    /// An unknown key name throws here and the setting keeps its value. BepInEx logs the error and
    /// returns Empty instead.
    /// </summary>
    public static KeyboardShortcut Deserialize(string str)
    {
        var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToArray();
        return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Reverse().Append(MainKey));

    public override bool Equals(object obj) => obj is KeyboardShortcut other && Serialize() == other.Serialize();

    public override int GetHashCode() => Serialize().GetHashCode();
}
