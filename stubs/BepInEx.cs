// Stand-in for BepInEx (core attributes and paths, configuration, logging, the IL2CPP plug-in base
// and its loader): the log goes to the console and the configuration to a .cfg file under
// Paths.ConfigPath, which the host sets. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable by the host here; in BepInEx the loader sets it and the setter is not public.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console, while BepInEx hands each message to its registered log
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Read-only here, while in BepInEx Value can also be set, which updates the entry and can
        /// save the file.
        /// </summary>
        public T Value { get; }
    }

    /// <summary>An ini-style file: "[Section]", then "## description" and "Key = value" per entry.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, string Value)> _bound = new List<(string, string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                        _stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>A value already in the file wins over the default; the file is then rewritten.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = _stored.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            _bound.RemoveAll(entry => entry.Section == section && entry.Key == key);
            _bound.Add((section, key, description, Convert.ToString(value, CultureInfo.InvariantCulture)));
            Save();
            return new ConfigEntry<T>(value);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in _bound.GroupBy(entry => entry.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group)
                    lines.AddRange(new[] { "", "## " + entry.Description, entry.Key + " = " + entry.Value });
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().FullName) + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }

    /// <summary>Loads plug-ins as BepInEx does: each [BepInPlugin] type of an assembly is created and loaded.</summary>
    public static class IL2CPPChainloader
    {
        public static List<BasePlugin> LoadPlugins(Assembly assembly)
        {
            var loaded = new List<BasePlugin>();
            // Dependencies are ignored here, while BepInEx orders plug-ins by their
            // BepInDependency attributes and skips one whose hard dependency is missing.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Load();
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}
