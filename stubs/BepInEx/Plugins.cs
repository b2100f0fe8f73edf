/*
 * Stand-in for the BepInEx mod loader, not BepInEx itself: what a plugin is (its attributes, its
 * base class with a log and a config file) and what the loader records about each one.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>What the chainloader knows of a loaded plugin.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>The game's folders as BepInEx sees them; the host sets the game's root.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string BepInExAssemblyDirectory { get; private set; }
        /// <summary>The game's own assemblies.</summary>
        public static string ManagedPath { get; private set; }

        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            BepInExAssemblyDirectory = Path.Combine(BepInExRootPath, "core");
            ManagedPath = Path.Combine(GameRootPath, "Game_Data", "Managed");
        }
    }

    public interface IInputSystem
    {
        bool GetKeyDown(KeyCode key);
    }

    /// <summary>Keyboard input; the host presses a key, which is down for the next frame only.</summary>
    public static class UnityInput
    {
        /// <summary>Reads Unity's own input, so a press reaches the game and the plugins alike.</summary>
        private sealed class Keys : IInputSystem
        {
            public bool GetKeyDown(KeyCode key)
            {
                return Input.GetKeyDown(key);
            }
        }

        private static readonly Keys keys = new Keys();

        public static IInputSystem Current
        {
            get { return keys; }
        }

        public static void Press(KeyCode key)
        {
            EngineLoop.Press(key);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }

    /// <summary>Writes each line to standard output as BepInEx's console does.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
    }
}
