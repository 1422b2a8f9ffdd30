// A small working replacement for the parts of BepInEx that the plugin calls: the plugin attribute, the base
// class that hands a plugin its logger and its settings file, the console log and the settings file itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates the BepInEx parts the plugin uses: its attribute, a base class giving a named
    /// logger and a GUID-named settings file, console logging, and a settings file rewritten on
    /// each Bind.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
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

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        public void LogDebug(object data) => Console.WriteLine("[Debug  :" + _sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of [section] headers and "Key = value" lines. Bind takes a key's value from the file
    /// where a user has set it, and writes the file anew with every setting bound so far.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> _bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    _fileValues[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a key twice adds a second record and line here; BepInEx returns the entry
        /// already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(configDescription, defaultValue);
            if (_fileValues.TryGetValue(section + "/" + key, out string raw))
            {
                entry.Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            _bound.Add((section, key, configDescription.Description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            List<string> lines = new List<string>();
            string section = null;
            foreach (var setting in _bound)
            {
                if (setting.Section != section)
                {
                    section = setting.Section;
                    lines.Add("[" + section + "]");
                    lines.Add("");
                }
                object value = setting.Value();
                // BepInEx writes the description as a '##' line followed by setting-type and
                // default-value lines; here one '#' line is written.
                lines.Add("# " + setting.Description);
                lines.Add(setting.Key + " = " + (value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)));
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigDescription _description;
        private T _value;

        internal ConfigEntry(ConfigDescription description, T value)
        {
            _description = description;
            Value = value;
        }

        /// <summary>
        /// Kept inside the setting's AcceptableValueRange, where it has one.
        /// </summary>
        public T Value
        {
            get => _value;
            // Setting Value here only clamps; in BepInEx it also raises SettingChanged and, by
            // default, saves the file.
            set => _value = _description.AcceptableValues is AcceptableValueRange<T> range ? range.Clamp(value) : value;
        }
    }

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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        internal T Clamp(T value) =>
            Comparer<T>.Default.Compare(value, _minValue) < 0 ? _minValue
            : Comparer<T>.Default.Compare(value, _maxValue) > 0 ? _maxValue : value;
    }
}
