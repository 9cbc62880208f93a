/*
 * Three Harmony hooks on world generation share the static Stages list and RunContext.LayerSeed.
 * They therefore depend on BeginLayer running first for a layer, then that layer's GenerateStage
 * calls, then FinishLayer. FinishLayer turns the collected state into a LayerEntry on the current
 * RunRecord. Depending on the record and settings, it also captures the start loadout, queues the
 * fingerprint for the server and writes the entity list to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DailySeeds.Core;
using DailySeeds.Net;
using DailySeeds.Run;
using HarmonyLib;

namespace DailySeeds.Determinism
{
    /// <summary>
    /// Per-layer determinism during a seeded run: the layer seed at the layer's start, a hash after
    /// each generation stage, and at its end the layer's fingerprint on the run (sent to the server
    /// for server runs).
    /// </summary>
    [HarmonyPatch]
    internal static class LayerPatches
    {
        /// <summary>
        /// Lines of the layer being generated. They are copied into its LayerEntry at the end, so
        /// clearing this list for the next layer leaves stored entries intact.
        /// </summary>
        static readonly List<string> Stages = new List<string>();

        static bool Seeded => RunContext.Active && RunContext.InWorld;

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.BeginLayer))]
        [HarmonyPrefix]
        static void BeginLayerPrefix(WorldGeneration __instance)
        {
            Stages.Clear();
            if (!Seeded) return;
            // Must be set here, because FinishLayerPostfix reads it back as this layer's seed.
            RunContext.LayerSeed = RunContext.LayerSeedOf(RunContext.Current, __instance.biomeDepth);
            DebugLog.Verbose($"Layer {__instance.biomeDepth}: layer seed {RunContext.LayerSeed.ToHex()}");
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.GenerateStage))]
        [HarmonyPostfix]
        static void GenerateStagePostfix(WorldGeneration __instance, int stage)
        {
            if (!Seeded) return;
            // An index outside WorldGeneration.Stages is named by its number: with five names,
            // stage 7 becomes "stage7" and stage -1 becomes "stage-1".
            string name = stage >= 0 && stage < WorldGeneration.Stages.Length ? WorldGeneration.Stages[stage] : "stage" + stage;
            string line = $"{name}: blocks={WorldFingerprint.HashBlocks(__instance)} fluid={WorldFingerprint.HashFluid()}";
            Stages.Add(line);
            DebugLog.Verbose($"  {line}");
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.FinishLayer))]
        [HarmonyPostfix]
        static void FinishLayerPostfix(WorldGeneration __instance)
        {
            if (!Seeded) return;
            var record = RunContext.Current;
            var entities = WorldFingerprint.Entities();
            var layer = new LayerEntry
            {
                BiomeDepth = __instance.biomeDepth,
                LayerSeed = RunContext.LayerSeed.ToHex(),
                GameTime = WorldGeneration.TotalRunTime(),
                BlocksHash = WorldFingerprint.HashBlocks(__instance),
                EntitiesHash = WorldFingerprint.HashLines(entities),
                EntityNamesHash = WorldFingerprint.HashLines(WorldFingerprint.EntityNames()),
                EntityCount = entities.Count,
                Stages = new List<string>(Stages),
            };
            record.Layers.Add(layer);
            DebugLog.Verbose($"Layer {layer.BiomeDepth} done: blocks={layer.BlocksHash} entities={layer.EntitiesHash} ({layer.EntityCount})");

            // The game hands out the starting loadout when the first layer is finished.
            if (record.Layers.Count == 1 && record.StartLoadout == null)
            {
                record.StartLoadout = LoadoutSnapshot.Capture();
                DebugLog.Verbose($"Start loadout: {record.StartLoadout?.Items.Count ?? 0} item(s)");
            }

            // Only the hashes, seed, count and game time go to the server. The per-stage lines and
            // entity lists stay local.
            if (record.ServerRunId != null)
                ServerClient.Enqueue("layer", record, "/v1/runs/" + record.ServerRunId + "/layer", new
                {
                    token = record.ServerToken,
                    biome = layer.BiomeDepth,
                    gameTime = layer.GameTime,
                    seed = layer.LayerSeed,
                    blocksHash = layer.BlocksHash,
                    entitiesHash = layer.EntitiesHash,
                    entityNamesHash = layer.EntityNamesHash,
                    entityCount = layer.EntityCount,
                });

            if (Plugin.DumpEntities.Value) Dump(record, layer);
        }

        /// <summary>BepInEx/DailySeeds/entities/PERIOD_DIFFICULTY_RUNID_L{depth}.txt: one entity per line, with its name.</summary>
        static void Dump(RunRecord record, LayerEntry layer)
        {
            // A failed write is only logged. The dump comes last, so the layer entry and the
            // server upload are already done by then.
            try
            {
                string dir = Path.Combine(RunStorage.RootDir, "entities");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, $"{record.PeriodId}_{record.Difficulty}_{record.RunId}_L{layer.BiomeDepth}.txt");
                File.WriteAllLines(path, WorldFingerprint.Entities(withNames: true));
                DebugLog.Verbose("Entity list written to " + path);
            }
            catch (Exception e) { DebugLog.Warn("Could not write the entity list: " + e.Message); }
        }
    }
}
