// Stand-in for the mod loader (BepInEx 6, IL2CPP flavour): the plug-in attributes, BasePlugin with
// its log, config file and AddComponent, a config file read from and written to
// <config folder>/<GUID>.cfg, and a log source that prints every level to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>Where the loader keeps its folders; the host sets ConfigPath before constructing a plug-in.</summary>
    public static class Paths
    {
        /// <summary>
        /// This property is settable here so a host can point it at any folder; in BepInEx the
        /// loader sets it and the setter is not public.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs BepInPlugin");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();

        /// <summary>Puts the behaviour on a hidden, persistent object of its own, as the loader does.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            // This stub makes a new hidden object for each call and never registers T with
            // ClassInjector, whereas BepInEx's AddComponent registers an unregistered type in
            // IL2CPP itself.
            var holder = new UnityEngine.GameObject(typeof(T).Name) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var add = typeof(UnityEngine.GameObject).GetMethod(nameof(UnityEngine.GameObject.AddComponent))!.MakeGenericMethod(typeof(T));
            try { return (T)add.Invoke(holder, null); }
            catch (TargetInvocationException e) { throw e.InnerException!; }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description) { Section = section; Key = key; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string Serialized { get; }
        internal abstract bool TryLoad(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(section, key, description)
        {
            this.file = file; value = defaultValue;
        }

        /// <summary>Setting a new value writes the file when the file saves on set.</summary>
        public T Value
        {
            get => value;
            set
            {
                // This stub raises no SettingChanged event, unlike BepInEx, which raises one
                // whenever a value changes.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal override string Serialized => Convert.ToString(value, CultureInfo.InvariantCulture)!;

        internal override bool TryLoad(string text)
        {
            try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return false; }
        }
    }

    /// <summary>An ini-style file: [Section] headers, "Key = Value" lines, "#" comments.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> stored = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The file's value wins over the default; the entry is written back either way.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Only an entry of the same T is found, so binding the same section and key with
            // another type adds a second entry here, where BepInEx throws.
            if (entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key) is { } existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out var text)) entry.TryLoad(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            stored.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals > 0) stored[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
            foreach (var entry in entries)
                if (stored.TryGetValue((entry.Section, entry.Key), out var text)) entry.TryLoad(text);
        }

        /// <summary>Entries bound in this run, plus whatever else the file held, grouped by section.</summary>
        public void Save()
        {
            var lines = new List<string>();
            var sections = entries.Select(e => e.Section).Concat(stored.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (var entry in entries.Where(e => e.Section == section))
                {
                    // This stub writes only the description lines; BepInEx also writes each
                    // setting's type and default value as comments.
                    lines.Add("## " + entry.Description.Replace("\n", "\n## "));
                    lines.Add(entry.Key + " = " + entry.Serialized);
                    lines.Add("");
                }
                foreach (var orphan in stored.Where(p => p.Key.Item1 == section && !entries.Any(e => e.Section == section && e.Key == p.Key.Item2)))
                {
                    lines.Add(orphan.Key.Item2 + " = " + orphan.Value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Hook
{
    /// <summary>Placeholder: the plug-in imports this namespace but calls nothing in it.</summary>
    public static class Il2CppHookPlaceholder { }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Placeholder: the plug-in imports this namespace but calls nothing in it.</summary>
    public static class Il2CppUtilsPlaceholder { }
}
