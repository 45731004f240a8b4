// Stand-in for BepInEx, the plug-in loader: the plug-in attribute and base class, the log
// ("[Info   :NAME] ..." on the console) and the config file (BepInEx/config/GUID.cfg in the game
// folder, read when an entry is bound and written when a value changes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Under the working directory in this stub; BepInEx puts the config folder under its own
        /// folder in the game's directory, wherever the process was started.
        /// </summary>
        public static string ConfigPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; private set; }
        protected ConfigFile Config { get; private set; }

        protected BaseUnityPlugin()
        {
            // Without the attribute this stub fails with a null reference; BepInEx throws an
            // InvalidOperationException naming the missing attribute.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; private set; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; private set; }
        public KeyCode[] Modifiers { get; private set; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) : this()
        {
            MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0];
        }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown()
        {
            // BepInEx also requires that no other modifier key, such as Shift or Control, is held;
            // this stub checks only the listed keys.
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
        }

        public override string ToString()
        {
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // A name that isn't a KeyCode throws here; BepInEx logs the error and returns
            // KeyboardShortcut.Empty.
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract string Serialized { get; }
        public abstract string DefaultSerialized { get; }
        public abstract Type SettingType { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file; Section = section; Key = key; Description = description;
            this.defaultValue = defaultValue;
            value = Clamped(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                T v = Clamped(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                file.Save();
            }
        }

        internal void Load(string text)
        {
            try { value = Clamped((T)ConfigFile.Parse(typeof(T), text)); }
            catch (Exception) { value = Clamped(defaultValue); }
        }

        private T Clamped(T v)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        }

        public override string Serialized { get { return ConfigFile.Format(value); } }
        public override string DefaultSerialized { get { return ConfigFile.Format(defaultValue); } }
        public override Type SettingType { get { return typeof(T); } }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path; this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry in this stub; BepInEx
            // returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (read.TryGetValue(section + "." + key, out text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        internal static object Parse(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(KeyCode)) return Enum.Parse(typeof(KeyCode), text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            // Other types, such as int, throw here and Load falls back to the default; BepInEx
            // converts them and refuses unsupported types when binding.
            throw new NotSupportedException(type.Name);
        }

        internal static string Format(object value)
        {
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is float) return ((float)value).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            sb.AppendLine("## Plugin GUID: " + owner.GUID);
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    sb.AppendLine().AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + e.DefaultSerialized);
                    sb.AppendLine(e.Key + " = " + e.Serialized);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
