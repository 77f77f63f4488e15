// Stand-in for BepInEx, the plugin loader: plugin attributes, the plugin base class, logging and config files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Only the name is kept here; GUID and Version are dropped, whereas BepInEx's attribute
        /// keeps all three as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are ignored here; BepInEx keeps them and does not load a plugin whose
        /// hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // The log source is named after the plugin, as BepInEx names it.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        // BepInEx's console form: "[Level  :Source] message".
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Carries nothing here; in BepInEx it also names the setting that changed.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs { }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> written = new();

        // Reads the values written in the file, as BepInEx writes it: [Section], Key = Value, # comments.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && equals > 0) written[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            // A written value counts; numbers with a dot, true/false and enum names, as BepInEx writes them.
            var value = !written.TryGetValue((section, key), out var text) ? defaultValue
                : typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            var entry = new ConfigEntry<T>(this, value);
            entries[(section, key)] = entry;
            return entry;
        }

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, new SettingChangedEventArgs());
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile) { ConfigFile = configFile; }

        public ConfigFile ConfigFile { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, T defaultValue) : base(configFile) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
