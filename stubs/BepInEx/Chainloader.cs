// Stands in for the mod loader's chainloader: finds the plug-in assemblies in BepInEx/plugins, records each
// plug-in's info, orders them by their dependencies and creates each one on a kept object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Initialize(string gameRoot)
        {
            Paths.BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PatcherPluginPath = Path.Combine(Paths.BepInExRootPath, "patchers");
            Paths.ManagedPath = Path.Combine(gameRoot, "Game_Data", "Managed");
            PluginInfos.Clear();
            lock (Logger.Listeners)
            {
                foreach (var old in Logger.Listeners.OfType<ConsoleLogListener>().ToList()) Logger.Listeners.Remove(old);
                Logger.Listeners.Add(new ConsoleLogListener());
            }
        }

        public static void Start()
        {
            var found = new List<PluginInfo>();
            if (Directory.Exists(Paths.PluginPath))
            {
                foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        foreach (Type type in PluginTypes(LoadAssembly(file)))
                        {
                            var meta = type.GetCustomAttribute<BepInPlugin>();
                            // A repeated GUID is skipped whatever its version, so the first file
                            // in ordinal path order wins. BepInEx itself keeps the copy with the
                            // highest version.
                            if (found.Any(p => p.Metadata.GUID == meta.GUID))
                            {
                                Log.LogWarning($"Skipping duplicate plugin {meta.GUID} in {file}");
                                continue;
                            }
                            found.Add(new PluginInfo { Metadata = meta, Location = file, Type = type });
                        }
                    }
                    catch (Exception e) { Log.LogError($"Could not load {Path.GetFileName(file)}: {e.Message}"); }
                }
            }

            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var loaded = new HashSet<string>();
            foreach (var info in Order(found))
            {
                // Only checks that each hard dependency loaded. BepInEx also rejects a plug-in
                // whose dependency is below its minimum version, that has an incompatible plug-in
                // present, or whose BepInProcess list excludes the game.
                var missing = info.Type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"{info.Metadata.Name} not loaded: missing dependencies {string.Join(", ", missing)}");
                    continue;
                }
                PluginInfos[info.Metadata.GUID] = info;
                Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                try
                {
                    ManagerObject.AddComponent(info.Type);
                    loaded.Add(info.Metadata.GUID);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError($"Error loading [{info.Metadata.Name}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                }
            }
            Log.LogMessage($"Chainloader startup complete: {loaded.Count} plugin(s) loaded");
        }

        // A plug-in assembly already in the process (same simple name) is reused instead of loaded twice.
        private static Assembly LoadAssembly(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                   ?? Assembly.LoadFrom(file);
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                        .OrderBy(t => t.FullName, StringComparer.Ordinal);
        }

        // Dependencies first (hard and soft alike, when present); otherwise in GUID order.
        private static List<PluginInfo> Order(List<PluginInfo> plugins)
        {
            var byGuid = plugins.ToDictionary(p => p.Metadata.GUID);
            var result = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                if (result.Contains(p) || !visiting.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                result.Add(p);
            }
            foreach (var p in plugins.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);
            return result;
        }
    }
}
