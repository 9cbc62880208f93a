// Stands in for the game's save file: save.sv (JSON) under the persistent data folder, holding the layer, its
// blocks and fluid, the run settings, the run time and the player.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UnityEngine;

/// <summary>
/// SaveGame writes the layer, the run time, the player and the run settings as JSON. Each block row
/// is stored as one string of digits, the fluid as a flat row-major list, and each run setting as
/// "key=type:value". Load gives null for a file that is missing or cannot be read. Blocks, Fluid
/// and RunSettingsOf turn those encodings back into arrays and typed values, parsing the settings
/// through ConsoleScript.TryParse.
/// </summary>
public static class SaveSystem
{
    public static bool loadedRun;
    public static float savedRunTime;

    [DataContract]
    public sealed class SaveData
    {
        [DataMember] public int biomeDepth;
        [DataMember] public float runTime;
        [DataMember] public float layerTime;
        [DataMember] public int character;
        [DataMember] public float calories;
        [DataMember] public List<string> inventory;
        [DataMember] public float bonusDue;
        /// <summary>"key=type:value", type one of int, float, bool.</summary>
        [DataMember] public List<string> runSettings;
        /// <summary>One string per row y, one digit per block.</summary>
        [DataMember] public List<string> blocks;
        [DataMember] public List<float> fluid;
    }

    static string FilePath => Path.Combine(Application.persistentDataPath, "save.sv");
    static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(SaveData));

    public static bool HasSave() => File.Exists(FilePath);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveGame()
    {
        var world = WorldGeneration.world;
        var camera = PlayerCamera.main;
        // The basic course and a layer still being generated are never saved.
        if (world == null || camera == null || world.generatingWorld
            || world.biomeOverride == WorldGeneration.OverrideSceneType.tutorial) return;
        var data = new SaveData
        {
            biomeDepth = world.biomeDepth,
            runTime = WorldGeneration.TotalRunTime(),
            layerTime = world.LayerTime,
            character = camera.body.charType,
            calories = camera.caloriesConsumed,
            inventory = new List<string>(camera.body.inventory),
            bonusDue = camera.body.bonusDue,
            runSettings = WorldGeneration.runSettings.Select(kv => kv.Key + "=" + Typed(kv.Value)).ToList(),
            blocks = new List<string>(),
            fluid = new List<float>(),
        };
        for (int y = 0; y < WorldGeneration.Height; y++)
        {
            var row = new char[WorldGeneration.Width];
            for (int x = 0; x < WorldGeneration.Width; x++)
            {
                row[x] = (char)('0' + world.blocks[x, y]);
                data.fluid.Add(FluidSim.fluid[x, y]);
            }
            data.blocks.Add(new string(row));
        }
        using (var stream = File.Create(FilePath))
            Serializer.WriteObject(stream, data);
    }

    internal static void DeleteSave()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }

    /// <summary>The save, or null when there is none or it cannot be read.</summary>
    internal static SaveData Load()
    {
        if (!HasSave()) return null;
        try
        {
            using (var stream = File.OpenRead(FilePath))
                return (SaveData)Serializer.ReadObject(stream);
        }
        catch (Exception e) when (e is SerializationException || e is IOException)
        {
            Debug.LogWarning("Save could not be read: " + e.Message);
            return null;
        }
    }

    internal static float SavedTime() => Load()?.runTime ?? 0f;

    internal static int[,] Blocks(SaveData save)
    {
        var blocks = new int[WorldGeneration.Width, WorldGeneration.Height];
        for (int y = 0; y < WorldGeneration.Height; y++)
            for (int x = 0; x < WorldGeneration.Width; x++)
                blocks[x, y] = save.blocks[y][x] - '0';
        return blocks;
    }

    internal static float[,] Fluid(SaveData save)
    {
        var fluid = new float[WorldGeneration.Width, WorldGeneration.Height];
        for (int y = 0; y < WorldGeneration.Height; y++)
            for (int x = 0; x < WorldGeneration.Width; x++)
                fluid[x, y] = save.fluid[y * WorldGeneration.Width + x];
        return fluid;
    }

    internal static Dictionary<string, object> RunSettingsOf(SaveData save)
    {
        var settings = new Dictionary<string, object>();
        foreach (string entry in save.runSettings ?? new List<string>())
        {
            int eq = entry.IndexOf('='), colon = entry.IndexOf(':', eq + 1);
            if (eq > 0 && colon > eq && ConsoleScript.TryParse(entry.Substring(eq + 1, colon - eq - 1), entry.Substring(colon + 1), out object value))
                settings[entry.Substring(0, eq)] = value;
        }
        return settings;
    }

    static string Typed(object value) => value switch
    {
        bool b => "bool:" + (b ? "true" : "false"),
        int i => "int:" + i.ToString(CultureInfo.InvariantCulture),
        float f => "float:" + f.ToString("R", CultureInfo.InvariantCulture),
        _ => "string:" + value
    };
}
