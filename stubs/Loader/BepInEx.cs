// Stand-in for the host mod loader (BepInEx), not its code: plug-in attributes, config files and a plain loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub keeps only the GUID. BepInEx also keeps the name and version as properties.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; }
        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub discards both arguments, so no dependency is recorded or checked. BepInEx
        /// orders and checks plug-ins by them.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set by the loader just before the plug-in component is added.
        [ThreadStatic] internal static PluginInfo loading;
        [ThreadStatic] internal static string loadingConfigFolder;
        protected BaseUnityPlugin()
        {
            Info = loading;
            if (Info != null) Config = new ConfigFile(Path.Combine(loadingConfigFolder, Info.Metadata.GUID + ".cfg"));
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>Finds the [BepInPlugin] class in an assembly and adds it to a new GameObject.</summary>
    public static class Chainloader
    {
        /// <summary>
        /// Loads one assembly with exactly one plug-in class, since Single throws otherwise; this
        /// stub has no folder scan or dependency ordering.
        /// </summary>
        public static BaseUnityPlugin Load(string assemblyPath, string configFolder)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            var type = assembly.GetTypes().Single(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            Directory.CreateDirectory(configFolder);
            BaseUnityPlugin.loading = new PluginInfo { Location = assembly.Location, Metadata = metadata };
            BaseUnityPlugin.loadingConfigFolder = configFolder;
            try
            {
                var host = new GameObject(metadata.GUID);
                Object.DontDestroyOnLoad(host);
                return (BaseUnityPlugin)host.AddComponent(type);
            }
            finally { BaseUnityPlugin.loading = null; }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts min above max. BepInEx's range throws unless min is below max.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) => ((T)value).CompareTo(MinValue) < 0 ? MinValue : ((T)value).CompareTo(MaxValue) > 0 ? MaxValue : value;
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly Func<T, T> clamp;
        T value;
        internal ConfigEntry(ConfigFile file, T defaultValue, Func<T, T> clamp)
        {
            this.file = file; this.clamp = clamp;
            DefaultValue = defaultValue;
            value = clamp(defaultValue);
        }
        public T DefaultValue { get; }
        public T Value
        {
            get => value;
            set { this.value = clamp(value); file.Save(); }
        }
        internal string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
        internal void Parse(string text)
        {
            try { value = clamp((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { value = clamp(DefaultValue); }
        }
    }

    /// <summary>An INI file of [Section] and "Key = value" lines, read at bind time and rewritten with every binding.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description, Func<string> text)> entries = new List<(string, string, string, Func<string>)>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) stored[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            Func<T, T> clamp = v => description.AcceptableValues == null ? v : (T)description.AcceptableValues.Clamp(v);
            var entry = new ConfigEntry<T>(this, defaultValue, clamp);
            if (stored.TryGetValue((section, key), out var text)) entry.Parse(text);
            entries.Add((section, key, description.Description, () => entry.Text));
            Save();
            return entry;
        }

        /// <summary>
        /// This stub writes only a "# description" line above each key. BepInEx also writes the
        /// setting type and default value as comments.
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) { lines.Add("# " + e.description); lines.Add(e.key + " = " + e.text()); lines.Add(""); }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
