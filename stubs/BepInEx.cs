// Stand-in for the BepInEx 6 loader (IL2CPP edition): the plug-in attributes, paths, logging, the
// configuration file and the plug-in base class. Only what the plug-in calls, doing plain work.
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the folder is a config folder beside the running program and can be set; in BepInEx
        /// it lies under the BepInEx folder and has no public setter.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>Raised with the level and the message of every line written.</summary>
        public event Action<string, string> LogEvent;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data)
        {
            var text = data?.ToString() ?? "";
            // Each line is printed straight to the console here; in BepInEx a log source only
            // raises its event, and attached listeners write the output.
            Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
            LogEvent?.Invoke(level, text);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;
        public T[] AcceptableValues { get; }
        public override bool IsValid(object value) => value is T item && AcceptableValues.Contains(item);
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Serialized { get; }
        internal abstract object Default { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file; Section = section; Key = key; Description = description; DefaultValue = defaultValue; value = defaultValue;
        }
        public T DefaultValue { get; }
        /// <summary>A value the acceptable values reject is not taken; the entry keeps its value.</summary>
        public T Value
        {
            get => value;
            set
            {
                // A rejected value leaves the entry as it was, whereas BepInEx clamps it, so an
                // AcceptableValueList gives its first value. This stub also saves on every set,
                // even of an equal value, where BepInEx skips an unchanged one.
                if (Description?.AcceptableValues is { } acceptable && !acceptable.IsValid(value)) return;
                this.value = value;
                file.Save();
            }
        }
        internal void Load(string text)
        {
            try
            {
                var parsed = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                if (Description?.AcceptableValues is not { } acceptable || acceptable.IsValid(parsed)) value = parsed;
            }
            catch (FormatException) { }
        }
        internal override string Serialized => Convert.ToString(value, CultureInfo.InvariantCulture);
        internal override object Default => DefaultValue;
    }

    /// <summary>A .cfg file of sections and "key = value" lines, read when a setting is bound and
    /// written whenever a value is set.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> stored = new();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                var section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                        stored[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding the same section and key twice adds a second entry here; BepInEx returns the
            // entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out var text)) entry.Load(text);
            entries.Add(entry);
            Save();
            return entry;
        }
        public void Save()
        {
            var builder = new StringBuilder();
            foreach (var group in entries.GroupBy(entry => entry.Section))
            {
                builder.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    if (entry.Description != null) builder.Append("## ").Append(entry.Description.Description).Append('\n');
                    builder.Append("# Default value: ").Append(Convert.ToString(entry.Default, CultureInfo.InvariantCulture)).Append('\n');
                    if (entry.Description?.AcceptableValues != null) builder.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    builder.Append(entry.Key).Append(" = ").Append(entry.Serialized).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; set; }
        public ConfigFile Config { get; set; }
        public abstract void Load();
        public virtual bool Unload() => false;

        /// <summary>Registers the type with the class injector, as the loader does, and adds it to a
        /// kept object of its own.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<T>()) ClassInjector.RegisterTypeInIl2Cpp<T>();
            var holder = new UnityEngine.GameObject(typeof(T).FullName) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
            return (T)(object)holder.AddComponent(typeof(T));
        }
    }
}
