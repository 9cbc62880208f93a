// Stands in for the game's player: the camera object that shows alerts and runs the endings (death screen or an
// ending), and the body with its life, character and inventory (a starting loadout per character).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// For a continued run, PlayerCamera restores calories, inventory and the bonus time from the save.
/// Hunger then adds 0.5 per second, times the run's hunger setting. EndSequence shows one of four
/// endings only once and records a win on any ending but death, and Revive undoes only a death.
/// </summary>
public class PlayerCamera : MonoBehaviour
{
    static readonly string[] EndingNames = { "YOU DIED", "ENDING: RESOLVED", "ENDING: ESCAPE", "ENDING: MERCENARY" };

    public static PlayerCamera main;
    public Body body;
    public float caloriesConsumed;
    public TextMeshProUGUI endScreen;
    /// <summary>-1 while playing, else the ending shown (0 death, 1 resolved, 2 escape, 3 merc).</summary>
    public int endingType = -1;

    public bool ended => endingType >= 0;

    private void Awake()
    {
        main = this;
        var bodyObject = new GameObject("Body");
        bodyObject.transform.SetParent(transform, false);
        body = bodyObject.AddComponent<Body>();
        if (SaveSystem.loadedRun && SaveSystem.Load() is SaveSystem.SaveData save)
        {
            caloriesConsumed = save.calories;
            body.inventory = new List<string>(save.inventory ?? new List<string>());
            body.bonusDue = save.bonusDue;
        }
    }

    private void Update()
    {
        if (body.alive && !ended)
            caloriesConsumed += Time.deltaTime * 0.5f * RunSetting("hunger", 1f);
    }

    internal static float RunSetting(string key, float fallback) =>
        WorldGeneration.runSettings != null && WorldGeneration.runSettings.TryGetValue(key, out object v) ? Convert.ToSingle(v) : fallback;

    public void DoAlert(string text, bool slowdown = true) => Console.WriteLine("[alert] " + text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndSequence(int type)
    {
        if (ended || type < 0 || type >= EndingNames.Length) return;
        endingType = type;
        endScreen.text = EndingNames[type];
        endScreen.gameObject.SetActive(true);
        if (type > 0)
        {
            PlayerPrefs.SetInt("wonchar" + body.charType, 1);
            PlayerPrefs.Save();
        }
    }

    public void Die()
    {
        if (!body.alive || ended) return;
        if (body.invulnerable)
        {
            DoAlert("God mode: you cannot die.");
            return;
        }
        body.alive = false;
        EndSequence(0);
    }

    public void Revive()
    {
        if (body.alive || endingType != 0) return;
        body.alive = true;
        endingType = -1;
        endScreen.gameObject.SetActive(false);
    }

    public static void PlayUISound(string name, float volume) { }
}

public class Body : MonoBehaviour
{
    static readonly string[][] Loadouts =
    {
        new[] { "pickaxe", "rope", "ration" },
        new[] { "pickaxe", "medkit", "ration" },
        new[] { "drill", "scrap", "ration" },
    };

    public bool alive = true;
    public bool invulnerable;
    public int charType;
    public List<string> inventory = new List<string>();
    /// <summary>Run time at which the game hands out its extra item, -1 when none is due.</summary>
    public float bonusDue = -1f;

    private void Awake()
    {
        charType = PreRunScript.characterSelected;
    }

    internal void GiveStartingLoadout()
    {
        inventory.AddRange(Loadouts[Mathf.Clamp(charType, 0, Loadouts.Length - 1)]);
        bonusDue = WorldGeneration.TotalRunTime() + 10f;
    }

    private void Update()
    {
        if (bonusDue < 0f || WorldGeneration.TotalRunTime() < bonusDue) return;
        inventory.Add("radio");
        bonusDue = -1f;
    }
}
