/*
 * Stand-in for BepInEx, the mod loader that loads this plug-in into the game: the BepInPlugin
 * attribute, BaseUnityPlugin (Logger and Config), Paths.ConfigPath, ConfigFile with ConfigEntry<T>,
 * and ManualLogSource. The config file is a real .cfg file in BepInEx's INI-like format: Bind reads
 * the saved value and writes the default when the entry is missing; Save writes every entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-in config files; the host program sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        public abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it, and the file changes only when Save runs. In BepInEx
        /// the setter also raises SettingChanged and, while SaveOnConfigSet is on (its default),
        /// saves the file at once.
        /// </summary>
        public T Value { get; set; }
        public override string Serialized => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice makes a second entry in this stub, and Save
            // then writes that key twice. BepInEx instead returns the entry that is already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            bool known = _saved.TryGetValue(section + "." + key, out string text);
            if (known)
            {
                try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { known = false; }
            }
            _entries.Add(entry);
            if (!known) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase e in _entries)
            {
                if (e.Section != section) { section = e.Section; sb.Append($"[{section}]\n\n"); }
                sb.Append($"## {e.Description}\n{e.Key} = {e.Serialized}\n\n");
                _saved[e.Section + "." + e.Key] = e.Serialized;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged, so the host can show the last ones.</summary>
        public static readonly List<string> Lines = new List<string>();
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{_source,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
