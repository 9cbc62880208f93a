using System;
using System.Reflection;
using DailySeeds.Core;
using HarmonyLib;
using UnityEngine;

namespace DailySeeds.Determinism
{
    /// <summary>
    /// During a seeded run in the world, every Start method of the game's behaviours runs with
    /// UnityEngine.Random seeded from the layer seed and the object, so what Start rolls does not
    /// depend on how much Random was drawn before it. The previous Random state is put back after.
    /// </summary>
    internal static class StartMethodSeeder
    {
        public static void PatchAll(Harmony harmony)
        {
            var prefix = new HarmonyMethod(typeof(StartMethodSeeder), nameof(Prefix));
            var finalizer = new HarmonyMethod(typeof(StartMethodSeeder), nameof(Finalizer));
            int patched = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(WorldGeneration).Assembly))
            {
                if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters) continue;
                var start = type.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (start == null) continue;
                harmony.Patch(start, prefix: prefix, finalizer: finalizer);
                patched++;
            }
            DebugLog.Verbose("Start methods seeded during seeded runs: " + patched);
        }

        static void Prefix(MonoBehaviour __instance, out Saved __state)
        {
            __state = null;
            if (!RunContext.Active || !RunContext.InWorld) return;
            __state = new Saved { State = UnityEngine.Random.state };
            UnityEngine.Random.InitState(SeedFor(__instance));
        }

        static Exception Finalizer(Exception __exception, Saved __state)
        {
            if (__state != null) UnityEngine.Random.state = __state.State;
            return __exception;
        }

        /// <summary>From the layer seed, the behaviour's type, the object's name and its place (an entity's cell).</summary>
        static int SeedFor(MonoBehaviour behaviour)
        {
            var p = behaviour.transform.position;
            var cell = behaviour is Entity entity ? entity.cell : new Vector2Int(Mathf.RoundToInt(p.x * 100f), Mathf.RoundToInt(p.y * 100f));
            string key = FormattableString.Invariant($"{behaviour.GetType().FullName}|{behaviour.gameObject.name}|{cell.x},{cell.y}");
            return unchecked((int)SeedMath.SplitMix64(RunContext.LayerSeed ^ SeedMath.Fnv1a64(key)));
        }

        sealed class Saved
        {
            public UnityEngine.Random.State State;
        }
    }
}
