// Stand-in for BepInEx 5: plugin attributes, BaseUnityPlugin with its logger and config file,
// and the chainloader's table of loaded plugins. Chainloader.Load loads a plugin assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            // A plugin missing from PluginInfos makes this indexer throw; BepInEx builds a fresh
            // PluginInfo instead.
            Info = Bootstrap.Chainloader.PluginInfos[meta.GUID];
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        private static GameObject _manager;

        /// <summary>Loads the plugins of an assembly as BepInEx does: listed first, then created on the manager object.</summary>
        public static void Load(Assembly assembly, string location = null)
        {
            // BepInDependency is never checked and a repeated GUID overwrites its entry; BepInEx
            // skips plugins whose hard dependencies are missing.
            foreach (Type t in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var info = new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>(), Location = location ?? assembly.Location };
                PluginInfos[info.Metadata.GUID] = info;
                if (_manager == null)
                {
                    _manager = new GameObject("BepInEx_Manager");
                    UnityEngine.Object.DontDestroyOnLoad(_manager);
                }
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(t);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written, as printed.</summary>
        public static readonly List<string> Lines = new();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal ConfigFile File;
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue is bool b ? (b ? "true" : "false") : BoxedValue?.ToString();
        public void SetSerializedValue(string value) => BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T DefaultValue { get; internal set; }
        public override Type SettingType => typeof(T);
        public T Value
        {
            get => _value;
            // Every set rewrites the file, even for an unchanged value, and no SettingChanged
            // event is raised as in BepInEx.
            set { _value = value; File?.Save(); }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A [Section] / "Key = Value" file, read when a setting is bound and written when one changes.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            _owner = owner;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string l = raw.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) section = l[1..^1];
                else if (!l.StartsWith("#") && l.Contains('='))
                    _read[(section, l[..l.IndexOf('=')].Trim())] = l[(l.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            e.BoxedValue = defaultValue;
            if (_read.TryGetValue((section, key), out string v))
                try { e.SetSerializedValue(v); } catch (FormatException) { }
            e.File = this;
            _entries.Add(e);
            Save();
            return e;
        }

        /// <summary>
        /// Writes bound entries only, so keys read from the file but not yet bound are lost;
        /// BepInEx keeps them as orphaned entries.
        /// </summary>
        public void Save()
        {
            var w = new StringWriter();
            w.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            w.WriteLine($"## Plugin GUID: {_owner.GUID}");
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine();
                w.WriteLine($"[{g.Key}]");
                foreach (ConfigEntryBase e in g)
                {
                    w.WriteLine();
                    if (e.Description != null) w.WriteLine($"## {e.Description}");
                    w.WriteLine($"# Setting type: {e.SettingType.Name}");
                    w.WriteLine($"{e.Key} = {e.GetSerializedValue()}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}
