/*
 * Builds an IntegrityReport of the modded environment. It records the SHA-256 of the game
 * assembly, each loaded plugin except this one with its version and file hash, each DLL under the
 * preloader patcher folder, and every Harmony owner that patches methods of the game assembly.
 * Plugins are walked in ordinal GUID order and per-owner method lists are sorted, so the same
 * setup yields the same ordering. HashFile caches successful hashes per path in a static
 * dictionary for the rest of the process, while HashFileUncached always reads the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using DailySeeds.Core;
using HarmonyLib;

namespace DailySeeds.Integrity
{
    internal static class IntegrityScanner
    {
        const string OwnGuid = "dailyseeds.cu";

        static readonly Dictionary<string, string> FileHashCache = new Dictionary<string, string>();

        public static IntegrityReport Scan()
        {
            var report = new IntegrityReport { GameAssemblySha256 = HashFile(GameAssemblyPath()) };

            // Ordinal GUID order makes the plugin list independent of load order and dictionary
            // enumeration.
            foreach (var kv in Chainloader.PluginInfos.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var info = kv.Value;
                if (info?.Metadata == null) continue;
                if (info.Metadata.GUID == OwnGuid) continue;
                report.Plugins.Add(new PluginEntry
                {
                    Guid = info.Metadata.GUID,
                    Name = info.Metadata.Name,
                    Version = info.Metadata.Version?.ToString(),
                    Sha256 = HashFile(info.Location),
                });
            }

            // Preloader patchers run before game assemblies load; they are the broadest tampering surface,
            // so they are inventoried too.
            try
            {
                if (Directory.Exists(Paths.PatcherPluginPath))
                {
                    // Searches subfolders too and keeps only file names, so equal names in
                    // different folders appear as separate entries with their own hashes.
                    foreach (var dll in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
                        report.PreloaderPatchers.Add(Path.GetFileName(dll) + ":" + HashFile(dll));
                }
            }
            catch (Exception e) { report.Notes.Add("patcher scan failed: " + e.Message); }

            CollectHarmonyOwners(report);
            return report;
        }

        /// <summary>
        /// Which external mods have Harmony patches on the game, and which methods. Sorted, so the result
        /// does not depend on Harmony's own order.
        /// </summary>
        static void CollectHarmonyOwners(IntegrityReport report)
        {
            // The assembly that defines WorldGeneration is treated as the game assembly.
            var gameAssembly = typeof(WorldGeneration).Assembly;
            foreach (var original in Harmony.GetAllPatchedMethods())
            {
                // Patches on Unity, framework or other mods' methods are ignored; only methods
                // declared in the game assembly count.
                if (original?.DeclaringType == null || original.DeclaringType.Assembly != gameAssembly) continue;
                var pi = Harmony.GetPatchInfo(original);
                if (pi == null) continue;
                // The key is the type's full name plus the method name, so overloads collapse into
                // one entry, and the Contains check below keeps it unique per owner.
                var method = original.DeclaringType.FullName + "." + original.Name;
                foreach (var owner in pi.Owners)
                {
                    if (owner == OwnGuid) continue;
                    if (!report.HarmonyOwners.TryGetValue(owner, out var methods))
                        report.HarmonyOwners[owner] = methods = new List<string>();
                    if (!methods.Contains(method)) methods.Add(method);
                }
            }
            foreach (var methods in report.HarmonyOwners.Values) methods.Sort(StringComparer.Ordinal);
        }

        public static string GameAssemblyPath()
        {
            string loaded = typeof(WorldGeneration).Assembly.Location;
            // Location is empty for assemblies loaded from bytes, so the Managed folder copy is
            // tried next, and null is returned when neither file exists.
            if (!string.IsNullOrEmpty(loaded) && File.Exists(loaded)) return loaded;
            string fallback = Path.Combine(Paths.ManagedPath, "Assembly-CSharp.dll");
            return File.Exists(fallback) ? fallback : null;
        }

        public static string HashFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // A null result is not cached, so an unreadable or missing file is tried again on the
            // next call.
            if (FileHashCache.TryGetValue(path, out var cached)) return cached;
            var hash = HashFileUncached(path);
            if (hash != null) FileHashCache[path] = hash;
            return hash;
        }

        public static string HashFileUncached(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception) { return null; }
        }
    }
}
