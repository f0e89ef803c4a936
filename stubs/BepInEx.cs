// Small working replacement of the BepInEx 5 mod loader's plug-in API: only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// In this stub the Version argument is dropped, whereas BepInEx parses it into the
        /// attribute's Version property.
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
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The mod loader keeps each plug-in's config file under the game's folder.
            Config = new ConfigFile(Path.GetFullPath(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info: {_sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error: {_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// An ini-style file: a [section] line, then "## description" and "key = value" for each entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string section, string key), string> _values;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _values = Read();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Takes the value that the file has for the section and key, else the default, and saves.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            _entries.Add(entry);
            Apply(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again and sets each bound entry that it names, in place.
        /// </summary>
        public void Reload()
        {
            _values = Read();
            _entries.ForEach(Apply);
        }

        private void Apply(ConfigEntryBase entry)
        {
            // In this stub a value that fails to convert throws out of Apply, and so out of the
            // constructor, Bind or Reload; BepInEx instead logs a warning and keeps the entry's
            // current value.
            if (_values.TryGetValue((entry.Section, entry.Key), out var text))
                entry.BoxedValue = Convert.ChangeType(text, entry.SettingType, CultureInfo.InvariantCulture);
        }

        private Dictionary<(string section, string key), string> Read()
        {
            var values = new Dictionary<(string section, string key), string>();
            if (!File.Exists(ConfigFilePath))
                return values;
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                var parts = line.Split(new[] { '=' }, 2);
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && parts.Length == 2)
                    values[(section, parts[0].Trim())] = parts[1].Trim();
            }
            return values;
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var entry in section)
                {
                    text.AppendLine($"## {entry.Description.Description}");
                    text.AppendLine($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, Type settingType, ConfigDescription description)
        {
            Section = section;
            Key = key;
            SettingType = settingType;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, typeof(T), description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting it clamps the value into the description's acceptable values.
        /// </summary>
        public T Value
        {
            get => _value;
            // In this stub, setting Value neither saves the file nor raises SettingChanged,
            // whereas BepInEx does both when the value changes; it also needs non-null
            // AcceptableValues, which BepInEx treats as optional.
            set => _value = (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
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
        /// <summary>
        /// In this stub nothing checks that MinValue is below MaxValue; BepInEx's constructor
        /// throws ArgumentException in that case.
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
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }
    }
}
