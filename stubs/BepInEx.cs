// Stand-in for BepInEx, the mod loader: plug-in attributes, paths, the chainloader's loading of a
// plug-in into a manager object, a console log, and config files with typed, clamped entries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>Set by the host before a plug-in loads.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; }
        public static string PluginPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Chainloader
    {
        private static GameObject s_manager;

        /// <summary>Every loaded plug-in by GUID; another mod counts as installed while it is here.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Records the plug-in, then adds it to the manager object: its constructor, then Awake, run.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var info = new PluginInfo { Metadata = pluginType.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            if (s_manager == null)
            {
                s_manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(s_manager);
            }
            info.Instance = (BaseUnityPlugin)s_manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when the minimum is not below the maximum; this stub stores any pair
        /// unchecked.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    /// <summary>A value outside the list becomes the list's first entry.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// BepInEx throws on a null or empty list; this stub stores it unchecked, and Clamp of any
        /// value against an empty list then fails when it indexes the first entry.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) =>
            value is T t && AcceptableValues.Any(v => v.Equals(t)) ? value : AcceptableValues[0];

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Toml.Write(BoxedValue, SettingType);

        /// <summary>Reads the text as this entry's type, within its acceptable values; throws on text it cannot read.</summary>
        public void SetSerializedValue(string value) => BoxedValue = Toml.Read(value, SettingType);

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// A plug-in's settings file: read when made, saved on every bind and every change. Values
    /// in the file that no entry has bound yet wait for their Bind.
    /// </summary>
    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            // BepInEx returns the existing entry when the same section and key are bound again;
            // this stub throws instead.
            if (m_entries.Any(e => e.Definition.Equals(definition)))
                throw new ArgumentException("Setting " + definition + " is bound twice.");
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_unbound.Remove(definition, out string text))
            {
                // In BepInEx, SetSerializedValue itself logs and ignores text it cannot read; in
                // this stub it throws, so this catch, and the empty one in Reload, keep the
                // entry's current value.
                try { entry.SetSerializedValue(text); }
                catch (Exception e) { Console.WriteLine("[Warning:   BepInEx] " + definition + " could not be read and keeps its default: " + e.Message); }
            }
            Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = m_entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (entry == null) m_unbound[definition] = value;
                else
                {
                    try { entry.SetSerializedValue(value); }
                    catch (Exception) { }
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var all = m_entries.Select(e => (e.Definition, Entry: e, Text: e.GetSerializedValue()))
                .Concat(m_unbound.Select(u => (Definition: u.Key, Entry: (ConfigEntryBase)null, Text: u.Value)));
            foreach (var section in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var setting in section)
                {
                    text.Append('\n');
                    if (setting.Entry != null)
                    {
                        foreach (string line in setting.Entry.Description.Description.Split('\n')) text.Append("## ").Append(line).Append('\n');
                        text.Append("# Setting type: ").Append(setting.Entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(Toml.Write(setting.Entry.DefaultValue, setting.Entry.SettingType)).Append('\n');
                        if (setting.Entry.Description.AcceptableValues != null)
                            text.Append(setting.Entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    text.Append(setting.Definition.Key).Append(" = ").Append(setting.Text).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            m_entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>How values are written in a config file: invariant numbers, enum names, colours as RRGGBBAA.</summary>
    internal static class Toml
    {
        internal static string Write(object value, Type type)
        {
            if (value is Color c) return ColorUtility.ToHtmlStringRGB(c) + ((Color32)c).a.ToString("X2");
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum)
            {
                // BepInEx reads enum names without regard to case; this stub takes only an exact
                // defined name.
                if (!Enum.IsDefined(type, text)) throw new FormatException("'" + text + "' is not a " + type.Name + ".");
                return Enum.Parse(type, text);
            }
            if (type == typeof(Color))
            {
                string hex = text.TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8) throw new FormatException("'" + text + "' is not a colour.");
                uint rgba = uint.Parse(hex.Length == 6 ? hex + "FF" : hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return new Color((rgba >> 24) / 255f, (rgba >> 16 & 255) / 255f, (rgba >> 8 & 255) / 255f, (rgba & 255) / 255f);
            }
            throw new NotSupportedException("No reader for " + type.Name + ".");
        }
    }
}
