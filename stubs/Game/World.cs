// Stands in for the game's world: layer generation over a few frames from UnityEngine.Random into a small block
// and fluid grid with a few creatures, descending, depth and run time, and leaving the world (save and exit,
// autosave, back to the menu). Also the ambient effects that draw from Random every frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

public class WorldGeneration : MonoBehaviour
{
    public enum OverrideSceneType { none, tutorial }

    public const int Width = 32, Height = 24;
    public const int Air = 0, Rock = 1;
    public static readonly string[] Stages = { "terrain", "caves", "ores", "fluid", "entities" };
    static readonly string[] Kinds = { "crawler", "bat", "worm", "scavenger" };

    public static WorldGeneration world;
    public static Dictionary<string, object> runSettings = new Dictionary<string, object>();
    /// <summary>What the menu asked the next world to be; read when the world object is made, before Awake.</summary>
    internal static OverrideSceneType PendingOverride;

    public OverrideSceneType biomeOverride = PendingOverride;
    public int biomeDepth;
    public bool generatingWorld;
    public float realTimeElapsed;
    public int[,] blocks = new int[Width, Height];

    private float _startTime;       // Time.time when this world started
    private static float _lastSessionTime;  // time spent in the last world, kept once it is gone
    private float _layerStartTime;  // Time.time when the current layer was finished
    private int _nextStage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        world = this;
        Entity.all.Clear();
        _startTime = Time.time;
        _lastSessionTime = 0f;
        if (SaveSystem.loadedRun && SaveSystem.Load() is SaveSystem.SaveData save)
        {
            biomeDepth = save.biomeDepth;
            blocks = SaveSystem.Blocks(save);
            FluidSim.fluid = SaveSystem.Fluid(save);
            runSettings = SaveSystem.RunSettingsOf(save);
            SaveSystem.savedRunTime = save.runTime;
            PreRunScript.characterSelected = save.character;
            _layerStartTime = Time.time - save.layerTime;
            return;
        }
        SaveSystem.loadedRun = false;
        SaveSystem.savedRunTime = 0f;
        StartLayer();
    }

    private void StartLayer()
    {
        foreach (var e in Entity.all) Destroy(e.gameObject);
        Entity.all.Clear();
        blocks = new int[Width, Height];
        FluidSim.fluid = new float[Width, Height];
        generatingWorld = true;
        _nextStage = 0;
        BeginLayer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginLayer()
    {
    }

    /// <summary>One stage of the layer; everything drawn from UnityEngine.Random in whatever state it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateStage(int stage)
    {
        switch (Stages[stage])
        {
            case "terrain":
                for (int x = 0; x < Width; x++)
                {
                    int surface = Height - 3 - Random.Range(0, 4);
                    for (int y = 0; y < Height; y++) blocks[x, y] = y < surface ? Rock : Air;
                }
                break;
            case "caves":
                for (int c = Random.Range(2, 5); c > 0; c--)
                {
                    int x = Random.Range(0, Width), y = Random.Range(0, Height);
                    for (int step = 0; step < 40; step++)
                    {
                        blocks[x, y] = Air;
                        x = Mathf.Clamp(x + Random.Range(-1, 2), 0, Width - 1);
                        y = Mathf.Clamp(y + Random.Range(-1, 2), 0, Height - 1);
                    }
                }
                break;
            case "ores":
                for (int i = 0; i < 20 + 2 * biomeDepth; i++)
                {
                    int x = Random.Range(0, Width), y = Random.Range(0, Height);
                    if (blocks[x, y] == Rock) blocks[x, y] = 2 + Random.Range(0, 2);
                }
                break;
            case "fluid":
                for (int x = 0; x < Width; x++)
                    for (int y = 1; y < Height; y++)
                        if (blocks[x, y] == Air && blocks[x, y - 1] != Air && Random.value < 0.3f)
                            FluidSim.fluid[x, y] = Random.Range(0.2f, 1f);
                break;
            case "entities":
                for (int n = Random.Range(3, 7); n > 0; n--)
                {
                    string kind = Kinds[Random.Range(0, Kinds.Length)];
                    int x = Random.Range(0, Width), y = Random.Range(0, Height);
                    var go = new GameObject("Entity " + kind);
                    var entity = go.AddComponent<Entity>();
                    entity.kind = kind;
                    entity.cell = new Vector2Int(x, y);
                }
                break;
        }
    }

    /// <summary>Once the last stage's creatures have run Start: the layer is playable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishLayer()
    {
        generatingWorld = false;
        _layerStartTime = Time.time;
        if (biomeDepth == 0 && PlayerCamera.main != null) PlayerCamera.main.body.GiveStartingLoadout();
    }

    private void Update()
    {
        realTimeElapsed += Time.unscaledDeltaTime;
        if (!generatingWorld) return;
        if (_nextStage < Stages.Length) GenerateStage(_nextStage++);
        else if (Entity.all.TrueForAll(e => e.started)) FinishLayer();
    }

    public void Descend()
    {
        if (generatingWorld) return;
        if (biomeOverride == OverrideSceneType.tutorial)
        {
            PlayerCamera.main.DoAlert("The basic course has no deeper layer.");
            return;
        }
        biomeDepth++;
        StartLayer();
    }

    /// <summary>Game time of the run: the saved time plus the (scaled) time in this world; kept after leaving it.</summary>
    public static float TotalRunTime() => SaveSystem.savedRunTime + (world != null ? Time.time - world._startTime : _lastSessionTime);

    /// <summary>Fifty metres per layer, plus how far the player has got into this one (grows with time there).</summary>
    public float PlayerTotalDepthMeters() =>
        biomeDepth * 50f + (generatingWorld ? 0f : Mathf.Min(45f, (Time.time - _layerStartTime) * 0.5f));

    internal float LayerTime => generatingWorld ? 0f : Time.time - _layerStartTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveAndExit()
    {
        SaveSystem.SaveGame();
        SceneManager.LoadScene("MainMenu");
    }

    public void Autosave() => SaveSystem.SaveGame();

    /// <summary>Back to the menu without saving; a run that ended (death or ending) loses its save.</summary>
    public void LeaveToMenu()
    {
        if (PlayerCamera.main != null && PlayerCamera.main.ended) SaveSystem.DeleteSave();
        SceneManager.LoadScene("MainMenu");
    }

    private void OnDestroy()
    {
        _lastSessionTime = Time.time - _startTime;
        Entity.all.Clear();
    }
}

public static class FluidSim
{
    public static float[,] fluid = new float[WorldGeneration.Width, WorldGeneration.Height];
}

/// <summary>A creature of the current layer; its look is rolled when it first runs.</summary>
public class Entity : MonoBehaviour
{
    public static List<Entity> all = new List<Entity>();

    public string kind;
    public Vector2Int cell;
    public int variant;
    internal bool started;

    private void Awake() => all.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        variant = Random.Range(0, 4);
        started = true;
    }

    private void OnDestroy() => all.Remove(this);
}

/// <summary>Dust and flicker: draws from Random every frame, more or less often with the real clock.</summary>
public class WorldAmbience : MonoBehaviour
{
    public float flicker;

    private void Update()
    {
        // Microseconds of the real clock: Environment.TickCount moves in whole scheduler ticks (4 ms) here.
        for (int n = 1 + (int)(DateTime.UtcNow.Ticks / 10 & 3); n > 0; n--) flicker = Random.value;
    }
}
