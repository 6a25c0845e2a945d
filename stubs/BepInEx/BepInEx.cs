/*
 * Stand-in for the BepInEx mod loader's BepInEx.dll: log sources that write each line to the console
 * with its level and source, as BepInEx's console log does; the plugins folder, which the host sets;
 * and what marks a plugin for the host to start.
 */
using System;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string PluginPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string Name { get; }

        public Version Version { get; }
    }

    // A plugin is started by adding it to a GameObject, which runs its Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}
