// Stand-in for the BepInEx mod loader: the plug-in attribute, base class, paths, config file and
// log source the plug-in uses, so it builds and runs without the real loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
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

    /// <summary>
    /// This stub keeps only the assembly path; BepInEx's PluginInfo also carries the plug-in's
    /// metadata and instance.
    /// </summary>
    public class PluginInfo
    {
        internal PluginInfo() { }

        /// <summary>Path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>
        /// In this stub the root defaults to a game folder under the temp path, and the public
        /// SetGameRoot also creates the folders. BepInEx instead sets these paths itself from the
        /// game's install location when it starts.
        /// </summary>
        static Paths() => SetGameRoot(Path.Combine(Path.GetTempPath(), "game"));

        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>Host side: points every folder under root/BepInEx and creates them.</summary>
        public static void SetGameRoot(string root)
        {
            BepInExRootPath = Path.Combine(root, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            foreach (var dir in new[] { BepInExRootPath, ConfigPath, PluginPath, CachePath })
                Directory.CreateDirectory(dir);
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
            Logger = new ManualLogSource(meta.Name);
        }

        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly object sync = new object();
        private readonly List<string> sections = new List<string>();                       // order of first appearance
        private readonly Dictionary<string, List<string>> orphanKeys = new Dictionary<string, List<string>>();
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), IConfigEntry> entries = new Dictionary<(string, string), IConfigEntry>();
        private readonly List<IConfigEntry> order = new List<IConfigEntry>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            path = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(path)) Read();
            else if (saveOnInit) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = line.Substring(0, eq).Trim();
                NoteSection(section);
                if (!orphans.ContainsKey((section, key))) orphanKeys[section].Add(key);
                orphans[(section, key)] = line.Substring(eq + 1).Trim();
            }
        }

        private void NoteSection(string section)
        {
            if (sections.Contains(section)) return;
            sections.Add(section);
            orphanKeys[section] = new List<string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (sync)
            {
                if (entries.TryGetValue((section, key), out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        $"[{section}] {key} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");
                T value = defaultValue;
                if (orphans.TryGetValue((section, key), out var text))
                {
                    if (TryParse(text, out T parsed)) value = parsed;
                    orphans.Remove((section, key));
                    orphanKeys[section].Remove(key);
                }
                NoteSection(section);
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description, value);
                entries[(section, key)] = entry;
                order.Add(entry);
                Save();
                return entry;
            }
        }

        internal static string Format(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        /// <summary>
        /// Only string, bool, int, float, double and enum settings parse in this stub, so a setting
        /// of any other type always keeps its default. BepInEx's type converter also reads types
        /// such as long, decimal and Unity's Color and Vector3.
        /// </summary>
        private static bool TryParse<T>(string text, out T result)
        {
            result = default;
            var c = CultureInfo.InvariantCulture;
            object v = null;
            var t = typeof(T);
            if (t == typeof(string)) v = text;
            else if (t == typeof(bool) && bool.TryParse(text, out var b)) v = b;
            else if (t == typeof(int) && int.TryParse(text, NumberStyles.Integer, c, out var i)) v = i;
            else if (t == typeof(float) && float.TryParse(text, NumberStyles.Float, c, out var f)) v = f;
            else if (t == typeof(double) && double.TryParse(text, NumberStyles.Float, c, out var d)) v = d;
            else if (t.IsEnum && Enum.TryParse(t, text, true, out var e)) v = e;
            if (v == null) return false;
            result = (T)v;
            return true;
        }

        internal void Save()
        {
            lock (sync)
            {
                var sb = new StringBuilder();
                if (owner != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                    sb.AppendLine($"## Plugin GUID: {owner.GUID}");
                    sb.AppendLine();
                }
                foreach (var section in sections)
                {
                    sb.AppendLine("[" + section + "]");
                    foreach (var e in order)
                    {
                        if (e.Section != section) continue;
                        sb.AppendLine();
                        foreach (var d in (e.Description ?? "").Split('\n'))
                            sb.AppendLine("## " + d.TrimEnd('\r'));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + Format(e.BoxedDefault));
                        sb.AppendLine(e.Key + " = " + Format(e.BoxedValue));
                    }
                    foreach (var key in orphanKeys[section])
                    {
                        sb.AppendLine();
                        sb.AppendLine(key + " = " + orphans[(section, key)]);
                    }
                    sb.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sb.ToString());
            }
        }
    }

    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        Type SettingType { get; }
        object BoxedValue { get; }
        object BoxedDefault { get; }
    }

    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile owner;
        private readonly string section, key, description;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile owner, string section, string key, T defaultValue, string description, T value)
        {
            this.owner = owner; this.section = section; this.key = key; this.description = description;
            this.defaultValue = defaultValue;
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                owner.Save();
            }
        }

        string IConfigEntry.Section => section;
        string IConfigEntry.Key => key;
        string IConfigEntry.Description => description;
        Type IConfigEntry.SettingType => typeof(T);
        object IConfigEntry.BoxedValue => value;
        object IConfigEntry.BoxedDefault => defaultValue;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object FileLock = new object();
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{sourceName}] {data}";
            Console.Out.WriteLine(line);
            try
            {
                lock (FileLock)
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
            catch (Exception) { /* the log file is best-effort */ }
        }
    }
}
