// Stand-in for BepInEx 5's BepInEx.dll; config files go to BepInEx/config in the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here; BepInEx's attribute keeps it as a parsed Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency, SoftDependency }

        /// <summary>
        /// Both arguments are ignored here, while BepInEx's attribute stores them.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        // Every value held, read or bound, as text by section and key.
        internal readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (equals > 0 && !line.StartsWith("#"))
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, (section, key), configDescription);
            entries[(section, key)] = entry;
            entry.Hold(values.TryGetValue((section, key), out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes only section headers and key = value lines, without the description and
            // default-value comments BepInEx writes above each setting.
            File.WriteAllLines(path, values.GroupBy(kv => kv.Key.Item1).SelectMany(section =>
                new[] { "[" + section.Key + "]" }.Concat(section.Select(kv => kv.Key.Item2 + " = " + kv.Value)).Concat(new[] { "" })));
        }
    }

    public class ConfigEntry<T>
    {
        private readonly (string, string) key;
        private readonly AcceptableValueBase acceptable;
        private T current;

        internal ConfigEntry(ConfigFile file, (string, string) key, ConfigDescription description)
        {
            ConfigFile = file;
            this.key = key;
            acceptable = description.AcceptableValues;
        }

        public ConfigFile ConfigFile { get; }

        public T Value
        {
            get => current;
            // Saves on every set, even of an unchanged value, and raises no SettingChanged event,
            // unlike BepInEx.
            set
            {
                Hold(value);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal void Hold(T newValue)
        {
            current = acceptable == null ? newValue : (T)acceptable.Clamp(newValue);
            ConfigFile.values[key] = Convert.ToString(current, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            AcceptableValues = acceptableValues;

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) => (min, max) = (minValue, maxValue);

        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// Prints straight to the console, where BepInEx hands entries to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + source + "] " + data);
    }
}
