// Stand-in for BepInEx: plug-in attributes, the chain loader, config files, paths and log sources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID; public DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }
    public sealed class PluginInfo { public BepInPlugin Metadata; public BaseUnityPlugin Instance; public string Location; }
    public static class Paths { public static string BepInExRootPath; }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        /// <summary>As in BepInEx, the plug-in finds its own metadata and config while it is being created, before Awake.</summary>
        protected BaseUnityPlugin()
        {
            Info = Chainloader.Loading; Info.Instance = this;
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", Info.Metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        internal static PluginInfo Loading;
        /// <summary>Loads the plug-ins of these assemblies, each after the plug-ins it depends on, on a GameObject of its own.</summary>
        public static void Load(params string[] assemblies)
        {
            var found = assemblies.SelectMany(path => Assembly.LoadFrom(path).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (type: t, path: Path.GetFullPath(path)))).ToList();
            void Start((Type type, string path) p)
            {
                var meta = p.type.GetCustomAttribute<BepInPlugin>();
                if (PluginInfos.ContainsKey(meta.GUID)) return;
                // A hard dependency that no loaded type provides is passed over here and the
                // plug-in loads anyway, unlike BepInEx, which skips a plug-in whose hard
                // dependency is missing.
                foreach (var d in p.type.GetCustomAttributes<BepInDependency>()) foreach (var dep in found.Where(f => f.type.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)) Start(dep);
                var info = new PluginInfo { Metadata = meta, Location = p.path };
                PluginInfos[meta.GUID] = Loading = info;
                // Each plug-in gets its own GameObject here, unlike BepInEx, which adds every
                // plug-in to one shared manager object.
                var go = new GameObject(meta.Name);
                typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(p.type).Invoke(go, null);
            }
            found.ForEach(Start);
        }
    }
}
namespace BepInEx.Configuration
{
    /// <summary>
    /// Setting Value here only stores it, unlike BepInEx, where a set value raises SettingChanged
    /// and by default saves the file.
    /// </summary>
    public sealed class ConfigEntry<T> { public T Value { get; set; } }
    /// <summary>Values are read back from the file when present; the file is rewritten with every bound entry, its default and its description.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<(string section, string text)> entries = new List<(string, string)>();
        public ConfigFile(string path)
        {
            this.path = path; string section = "";
            if (File.Exists(path)) foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                    if (line.StartsWith("[")) section = line.Trim('[', ']');
                    else if (!line.StartsWith("#") && line.Contains('=')) stored[section + "." + line.Split('=')[0].Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = stored.TryGetValue(section + "." + key, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue };
            string Show(T v) => Convert.ToString(v, CultureInfo.InvariantCulture);
            entries.Add((section, "## " + description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " + Show(defaultValue) + "\n" + key + " = " + Show(entry.Value) + "\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Join("\n", entries.GroupBy(e => e.section).Select(g => "[" + g.Key + "]\n\n" + string.Join("\n", g.Select(e => e.text)))));
            return entry;
        }
    }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
