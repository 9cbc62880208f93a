// Stands in for the mod loader's plug-in side: the plug-in base class, its attributes, the loaded-plug-in info
// and the loader's folder paths.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>
    /// BepInEx's PluginInfo also has an Instance property, which its chainloader sets to the
    /// created plug-in. This stub has none, so PluginInfos gives no way to reach the plug-in
    /// object.
    /// </summary>
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        internal Type Type;
    }

    /// <summary>The loader's folders; set by Chainloader.Initialize.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string PluginPath { get; internal set; }
        public static string ConfigPath { get; internal set; }
        public static string PatcherPluginPath { get; internal set; }
        public static string ManagedPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Set up before Awake runs (AddComponent constructs the behaviour, then calls Awake).
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                       ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : null;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", meta.GUID + ".cfg"), meta);
        }
    }
}
