// Stand-in for BepInEx (not the real library): only what the plug-in calls, written from its calls.
// Config entries are read from and saved to a real .cfg text file; log sources write to the console.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is accepted and then dropped, unlike BepInEx, whose attribute keeps it for
        /// plug-ins to read back.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// Both arguments are ignored here, unlike BepInEx, which keeps the dependency GUID and
        /// flags and checks them when loading plug-ins.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo { public string Location { get; set; } }

    public static class Paths
    {
        // Folder of the plug-ins' .cfg files; the host sets it before creating a plug-in.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    // Set up in the constructor from the BepInPlugin attribute, so Awake already sees them.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, string description)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }
        internal static string Format(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v is bool b ? (b ? "true" : "false") : v?.ToString() ?? "";
        internal static object Parse(Type t, string s) => TypeDescriptor.GetConverter(t).ConvertFromString(null, CultureInfo.InvariantCulture, s.Trim());
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, T value, string description) : base(file, def, typeof(T), defaultValue, description) { this.value = value; }
        public T Value
        {
            get => value;
            set
            {
                // Unlike BepInEx, this setter applies no acceptable-value clamp and raises no
                // SettingChanged event. It only compares, stores and asks the file to save.
                if (Equals(this.value, value)) return;
                this.value = value;
                ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept when saving.
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        // Reads the file: values of bound entries are set (as after an edit of the file), others are kept for a later Bind.
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var k = (section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (!entries.TryGetValue(k, out var e)) orphans[k] = text;
                else try { e.BoxedValue = ConfigEntryBase.Parse(e.SettingType, text); } catch (Exception) { }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            T value = defaultValue;
            if (orphans.TryGetValue((section, key), out var text))
            {
                orphans.Remove((section, key));
                try { value = (T)ConfigEntryBase.Parse(typeof(T), text); } catch (Exception) { } // unreadable text keeps the default
            }
            var e = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, value, description);
            entries[(section, key)] = e;
            if (SaveOnConfigSet) Save();
            return e;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            var sb = new StringBuilder();
            var all = entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, (ConfigEntryBase)e, (string)null))
                .Concat(orphans.Select(o => (o.Key.Item1, o.Key.Item2, (ConfigEntryBase)null, o.Value)));
            foreach (var sec in all.GroupBy(x => x.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(sec.Key).AppendLine("]").AppendLine();
                foreach (var (_, key, e, text) in sec.OrderBy(x => x.Item2, StringComparer.Ordinal))
                {
                    if (e != null)
                    {
                        if (!string.IsNullOrEmpty(e.Description)) sb.Append("# ").AppendLine(e.Description.Replace("\n", "\n# "));
                        sb.Append("# Setting type: ").AppendLine(e.SettingType.Name);
                        sb.Append("# Default value: ").AppendLine(ConfigEntryBase.Format(e.DefaultValue));
                    }
                    sb.Append(key).Append(" = ").AppendLine(e != null ? ConfigEntryBase.Format(e.BoxedValue) : text).AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
