// Stand-in for BepInEx 5, the plugin loader that the game starts: plugin attributes, BaseUnityPlugin with its
// Logger and Config, the log source, the config file and the chainloader, whose Load does the host's part.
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
        /// <summary>
        /// The version argument is dropped here; the real attribute parses it into a Version
        /// property that this stub lacks.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Flags are discarded, so a soft and a hard dependency are treated alike here; BepInEx
        /// keeps them in a Flags property.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) =>
            this.DependencyGUID = DependencyGUID;

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            // The path is relative to the working directory, whereas BepInEx places config files
            // under its Paths.ConfigPath.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line that any source logs, as the console shows it.
        public static event Action<string> LogEvent;

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.WriteLine(line);
            LogEvent?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        /// <summary>
        /// Value has no setter here; in BepInEx it can be assigned and raises SettingChanged.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        private readonly string m_path;

        public ConfigFile(string path)
        {
            m_path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        // The file's value where it holds the key, else the default, written under its section.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(m_path) ? File.ReadAllLines(m_path).ToList() : new List<string>();
            int header = lines.FindIndex(line => line.Trim() == $"[{section}]");
            for (int i = header + 1; header >= 0 && i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
            {
                string[] pair = lines[i].Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
            }

            string value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            if (defaultValue is bool) value = value.ToLowerInvariant();
            string[] entry = { "", $"## {description}", $"# Setting type: {typeof(T).Name}", $"# Default value: {value}", $"{key} = {value}", "" };
            if (header < 0) lines.Add($"[{section}]");
            lines.InsertRange(header < 0 ? lines.Count : header + 1, entry);
            File.WriteAllLines(m_path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // The host's load step: dependencies first, each plugin registered, then added to the manager object.
        public static void Load(params Type[] pluginTypes)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            List<Type> ordered = new List<Type>();
            foreach (Type type in pluginTypes) Order(type, pluginTypes, ordered);
            foreach (Type type in ordered)
            {
                PluginInfo info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }

        private static void Order(Type type, Type[] pluginTypes, List<Type> ordered)
        {
            if (ordered.Contains(type)) return;
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                foreach (Type other in pluginTypes.Where(other => other.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID))
                    Order(other, pluginTypes, ordered);
            ordered.Add(type);
        }
    }
}
