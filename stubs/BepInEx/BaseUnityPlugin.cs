// Stand-in for BepInEx: the plug-in base class, its attribute, its logger and the configuration paths.
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), true)[0];
            Logger = new ManualLogSource(info.Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The folder for configuration files: the setting BEPINEX_CONFIG_PATH, else "BepInEx/config" under the working directory.</summary>
        public static string ConfigPath =>
            Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH") is string p && p.Length > 0
                ? p
                : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plug-in's configuration file; the plug-in imports the namespace and binds no entries.</summary>
    public class ConfigFile
    {
    }
}
