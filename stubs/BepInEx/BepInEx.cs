// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging, and the UnpatchSelf of
// its Harmony fork): a small working replacement written from how this plug-in calls it. Its files go under
// BepInEx/ in the working directory: config/<GUID>.cfg and LogOutput.log.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is ignored in this stub, unlike BepInEx, whose attribute keeps it
        /// in a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public interface IInputSystem
    {
        Vector3 mousePosition { get; }
        Vector2 mouseScrollDelta { get; }
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInputSystem();

        sealed class LegacyInputSystem : IInputSystem
        {
            public Vector3 mousePosition => Input.mousePosition;
            public Vector2 mouseScrollDelta => Input.mouseScrollDelta;
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
    }
}

namespace BepInEx.Configuration
{
    public readonly struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public KeyCode MainKey { get; }

        /// <summary>
        /// Only the main key is checked in this stub, while the IsDown in BepInEx also needs the
        /// shortcut's modifier keys to be held.
        /// </summary>
        public bool IsDown() => UnityInput.Current.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
        public static KeyboardShortcut Deserialize(string text) => new KeyboardShortcut(Enum.Parse<KeyCode>(text, true));
    }

    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    /// <summary>A value outside the list is replaced by the list's first value.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => Array.IndexOf(AcceptableValues, value) >= 0 ? value : AcceptableValues[0];
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, defaultValue, description) => m_value = defaultValue;

        /// <summary>Kept within its acceptable values; a real change raises SettingChanged.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                T v = Clamp(value);
                if (Equals(m_value, v)) return;
                m_value = v;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, string> m_fromFile = new Dictionary<ConfigDefinition, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) m_fromFile[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value in the file, when there is one, wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again makes a second entry in this stub, and Save
            // then writes it twice, while the Bind in BepInEx returns the entry already bound for
            // that definition.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (m_fromFile.TryGetValue(entry.Definition, out string text))
            {
                try
                {
                    object value = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                    entry.m_value = entry.Clamp((T)value);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    // A value that can't be read keeps the default, and the next save writes it.
                }
            }
            m_entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Writes every bound entry, its sections in name order.</summary>
        public void Save()
        {
            // Only bound entries are written, so a key read from the file that nothing binds is
            // lost on the next save, while the Save in BepInEx keeps such orphaned entries.
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    text.Append("## ").AppendLine(e.Description.Description);
                    text.Append("# Default value: ").AppendLine(Format(e.DefaultValue));
                    text.Append(e.Definition.Key).Append(" = ").AppendLine(Format(e.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// The values here are plain and sequential, unlike the LogLevel in BepInEx, which is a flags
    /// enum that also has None and All.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        const string LogPath = "BepInEx/LogOutput.log";
        static bool s_started;

        /// <summary>Every line, as it is written to the console and the log file.</summary>
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            Directory.CreateDirectory("BepInEx");
            if (!s_started) File.WriteAllText(LogPath, "");
            s_started = true;
            File.AppendAllText(LogPath, line + Environment.NewLine);
            LineWritten?.Invoke(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace HarmonyLib
{
    /// <summary>The mod loader's Harmony has UnpatchSelf; Lib.Harmony's UnpatchAll does the work.</summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
