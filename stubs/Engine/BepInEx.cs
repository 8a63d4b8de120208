// Stand-in for the BepInEx mod loader: only the members that the plug-in, the Cogling stand-in and the host call.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>The stand-in loader loads plug-ins in the order the host asks, so it keeps nothing.</summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads a plug-in as the loader does: its GameObject runs Awake, then its info is registered.</summary>
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            var metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            var plugin = new GameObject(metadata.Name).AddComponent<T>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>Kept in memory; binding a key again returns its entry.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!_entries.TryGetValue($"{section}.{key}", out var entry))
            {
                _entries[$"{section}.{key}"] = entry = new ConfigEntry<T> { Value = defaultValue };
            }
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_name}] {data}");
    }
}
