/*
 * Stand-in for the BepInEx 5 plugin loader: the plugin base class with its Logger and Config, the
 * BepInPlugin and BepInDependency attributes, ConfigFile.Bind with ConfigEntry<T>, and
 * ManualLogSource, which prints each line with its level and source as the loader's console
 * does. The host's side creates a plugin with new and calls its Unity messages itself.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public string DependencyGUID;
        public DependencyFlags Flags;

        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; Flags = flags; }
    }

    public abstract class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();

        // The loader names a plugin's log after the name in its BepInPlugin attribute.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }

        public ConfigEntry(T value) { Value = value; }
    }

    // Settings live for the run: each Bind starts its entry at the default.
    public class ConfigFile
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => new ConfigEntry<T>(defaultValue);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
