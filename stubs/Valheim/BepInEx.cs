// Stand-in for BepInEx, the plug-in loader: the plug-in base class and its attributes, the
// plain-text config file under BepInEx/config, and the log source.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are ignored, unlike BepInEx, which keeps the dependency's GUID and flags
        /// for its loader to check.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Empty in this stub; in BepInEx this base declares the value type and the IsValid and Clamp
    /// checks that entries apply.
    /// </summary>
    public abstract class AcceptableValueBase
    {
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The acceptable values and tags are dropped here, while BepInEx keeps them on the
        /// description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            // Sets and saves with no clamping and no SettingChanged event, both of which BepInEx's
            // entry provides.
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    // The plain file: [Section], the description as a ## comment, then Key = Value.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_stored.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                }
                catch (Exception)
                {
                    // An unreadable value falls back to the default, which is written back below.
                }
            }
            // A key bound twice gets a second entry here and is written twice, while BepInEx hands
            // back the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value)
            {
                Section = section,
                Key = key,
                Description = configDescription?.Description,
            };
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            List<string> lines = new List<string>
            {
                $"## Settings file was created by plugin {_owner.Name} v{_owner.Version}",
                $"## Plugin GUID: {_owner.GUID}",
            };
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("");
                lines.Add($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    // Only the description is written, without the setting type and default value
                    // comment lines that BepInEx adds.
                    lines.Add("## " + entry.Description);
                    lines.Add($"{entry.Key} = {entry.Text}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName)
        {
            _source = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => HostLog.Add($"[{level,-7}:{_source}] {data}");
    }
}
