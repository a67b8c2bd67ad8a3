// Stand-in for the BepInEx mod loader: the plugin attributes, BaseUnityPlugin with its logger and
// config file, and the chainloader that adds each plugin to a game object and lists it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        public BepInDependency(string dependencyGuid, DependencyFlags flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Path.Combine("BepInEx", "config"), metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // What the loader does for each plugin it finds: list it, then add it to a game object,
        // which runs its Awake.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            return (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name)
        {
            _name = name;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{_name}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // A config file of "[Section]" headers and "Key = Value" lines. Bind reads a value the player
    // wrote, and writes a missing one back with its description, so the first run leaves a file to
    // edit.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private string _lastSection;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) _lastSection = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _values[_lastSection + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_values.TryGetValue(section + "." + key, out var written))
                return new ConfigEntry<T> { Value = (T)Convert.ChangeType(written, typeof(T), CultureInfo.InvariantCulture) };

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Appended entries join the file's last section, so a new header is written only when
            // the section changes.
            var header = section == _lastSection ? "" : $"\n[{section}]\n";
            File.AppendAllText(_path, $"{header}\n## {description}\n{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}\n");
            _lastSection = section;
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
