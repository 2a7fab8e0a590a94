// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, an in-memory
// configuration file and a console log source.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped in this stub; BepInEx's attribute keeps both as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // The configuration stays in memory in this stub, whereas BepInEx backs a plug-in's
            // Config with a .cfg file and saves changes to it.
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues, params object[] tags)
        {
            Description = description;
            Tags = tags;
        }

        public string Description { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>The entries of one plug-in, kept in memory; enumerating it gives the entries.</summary>
    public class ConfigFile : IEnumerable<ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Binding a section and key again returns the entry bound first.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new ConfigEntry<T> { Definition = definition, Description = configDescription, Value = defaultValue };
            _entries[definition] = entry;
            return entry;
        }

        /// <summary>
        /// Enumerating yields the entries themselves in this stub; BepInEx's ConfigFile is a
        /// dictionary whose enumerator yields definition–entry pairs.
        /// </summary>
        public IEnumerator<ConfigEntryBase> GetEnumerator()
        {
            return _entries.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            // Writes straight to the console in this stub, whereas BepInEx hands log events to its
            // registered listeners.
            Console.WriteLine("[Info   :" + SourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + SourceName + "] " + data);
        }
    }
}
