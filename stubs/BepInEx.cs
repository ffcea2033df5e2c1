// Stand-in for the plug-in loader (BepInEx): plug-in attribute, base plug-in class with its
// config file and console logger, and the chainloader that loads plug-in DLLs from the plugins
// folder onto one DontDestroyOnLoad GameObject. Also the loader's Harmony-fork member
// UnpatchSelf, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.Mono;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the given string, unlike BepInEx, which parses Version into a version object.
        /// </summary>
        public string Version { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }
}

namespace BepInEx.Unity.Mono
{
    public class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Setting Value only changes this object; in BepInEx it raises SettingChanged and, by
        /// default, saves the config file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>"[Section]" headers and "Key = value" lines; missing keys are written with their defaults.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, Dictionary<string, string>> values =
            new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, string> descriptions = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    Section(section)[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            descriptions[section + "." + key] = description;
            if (Section(section).TryGetValue(key, out string text))
                return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            Section(section)[key] = Format(defaultValue);
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private Dictionary<string, string> Section(string name)
        {
            if (!values.TryGetValue(name, out Dictionary<string, string> section)) values[name] = section = new Dictionary<string, string>();
            return section;
        }

        private static string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, Dictionary<string, string>> section in values.Where(pair => pair.Value.Count > 0))
            {
                lines.Add("[" + section.Key + "]");
                foreach (KeyValuePair<string, string> entry in section.Value)
                {
                    if (descriptions.TryGetValue(section.Key + "." + entry.Key, out string description)) lines.Add("## " + description);
                    lines.Add(entry.Key + " = " + entry.Value);
                }
                lines.Add(string.Empty);
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console with its level and source.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        /// <summary>
        /// Writes straight to the console; a BepInEx log source instead raises an event for its
        /// registered listeners.
        /// </summary>
        private void Write(string level, object data) { Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in class found in the DLLs of the game's BepInEx/plugins folder.</summary>
        public static void Start(string gameRootPath)
        {
            Paths.GameRootPath = gameRootPath;
            Directory.CreateDirectory(Paths.PluginPath);
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.FullName == name.FullName)
                    ?? Assembly.LoadFrom(file);
                // No dependency ordering or duplicate-GUID check, unlike the BepInEx chainloader,
                // which sorts by BepInDependency and skips repeated GUIDs.
                foreach (Type type in assembly.GetTypes().Where(type => !type.IsAbstract &&
                    typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null))
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    Console.Out.WriteLine("[Info:BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                    ManagerObject.AddComponent(type);
                }
            }
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
