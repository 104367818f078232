// Stand-in for BepInEx, the plugin loader: BaseUnityPlugin with its Logger and Config,
// [BepInPlugin], the config file (entries bound by section and key, written to and read back from
// <config folder>/<GUID>.cfg in BepInEx's layout), AcceptableValueRange, KeyboardShortcut,
// ManualLogSource (lines handed to the host) and Paths.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    public static class Paths
    {
        public static string BepInExRootPath = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // The host listens here; each line is level, source and message.
        public static event Action<string, string, object> Written;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        private void Write(string level, object data) => Written?.Invoke(level, SourceName, data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// There is no check here that min is below max; BepInEx's AcceptableValueRange throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlText.Write(MinValue) + " to " + TomlText.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped in this stub; BepInEx's ConfigDescription keeps them in its Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptable = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptable;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase e) { ChangedSetting = e; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        public object DefaultValue { get; internal set; }
        public string GetSerializedValue() => TomlText.Write(BoxedValue);
        public void SetSerializedValue(string s) => BoxedValue = TomlText.Read(s, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        public override Type SettingType => typeof(T);

        public T Value
        {
            get => value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
            }
        }

        public override object BoxedValue { get => value; set => Value = (T)value; }
        internal void Load(T v) => value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public IEnumerable<ConfigEntryBase> Entries => entries;

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            this.owner = owner;
            Reload();
        }

        /// <summary>
        /// Only refreshes the stored texts that later Bind calls read, so entries already bound
        /// keep their values, whereas BepInEx's Reload also sets bound entries from the file.
        /// </summary>
        public void Reload()
        {
            saved.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            foreach (ConfigEntryBase e in entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T> { ConfigFile = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            T value = defaultValue;
            if (saved.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)TomlText.Read(text, typeof(T)); } catch (Exception) { value = defaultValue; }
            }
            entry.Load(value);
            entries.Add(entry);
            Save();
            return entry;
        }

        public bool TryGetEntry(string section, string key, out ConfigEntryBase entry)
        {
            entry = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }

        /// <summary>
        /// Keys in the file that no entry is bound to are not written back and are lost; BepInEx
        /// keeps such orphaned entries in the file.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
            sb.Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            foreach (var group in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    foreach (string line in (e.Description?.Description ?? "").Split('\n'))
                        sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(TomlText.Write(e.DefaultValue)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    // Values as BepInEx writes them: invariant numbers, lower-case booleans, enum names, shortcuts.
    internal static class TomlText
    {
        internal static string Write(object v)
        {
            switch (v)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        internal static object Read(string s, Type t)
        {
            // Strings pass through exactly as written, whereas BepInEx escapes and unescapes
            // string values.
            if (t == typeof(string)) return s;
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        // Down on the frame the main key goes down while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString()
            => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));

        /// <summary>
        /// An unknown key name throws here, and Bind then falls back to the default; BepInEx's
        /// Deserialize logs the error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return Empty;
            KeyCode[] keys = s.Split('+').Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
