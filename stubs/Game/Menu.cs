// Stands in for the game's main menu: PreRunScript (run settings, presets, characters, run start, continue, tutorial
// and the overlay screens), the mouse-driven parallax panorama, the dark fade plate and the small menu flags.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// PreRunScript keeps one run-settings dictionary, which Start fills from the "normal" preset while
/// it is empty. StartRun copies that dictionary into WorldGeneration, StartTutorial uses the first
/// preset instead and marks the course as done, and LoadRun only sets loadedRun. All three set
/// startedLoading, so later clicks do nothing and AdaptiveButton disables the menu buttons.
/// MenuParallax moves each layer by the mouse's offset times that layer's scale. AdaptiveButton
/// also blocks its button while any overlay, full-screen text or settings window is open.
/// </summary>
public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    public static int characterSelected;

    public Canvas mainCanvas;
    public GameObject runSettingsScreen, contentWarning, tutorialWarning, creditsScreen;
    public TextMeshProUGUI saveTimeText;
    public Button loadButton;
    public List<RectTransform> presetRects = new List<RectTransform>();
    public List<Image> charImages = new List<Image>();
    public Dictionary<string, object> runSettings = new Dictionary<string, object>();
    public bool startedLoading;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (runSettings.Count == 0) ApplyPreset("normal");
        bool saved = SaveSystem.HasSave();
        loadButton.GetComponent<AdaptiveButton>().available = saved;
        saveTimeText.text = saved ? "Saved run: " + TimeSpan.FromSeconds(SaveSystem.SavedTime()).ToString(@"hh\:mm\:ss") : "";
    }

    public void ApplyPreset(string presetName)
    {
        var preset = RunSettings.presets.Find(p => p.presetName == presetName);
        if (preset == null) return;
        runSettings.Clear();
        foreach (var kv in preset.values) runSettings[kv.Key] = kv.Value;
    }

    public void SelectCharacter(int character) => characterSelected = character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun()
    {
        if (startedLoading) return;
        if (PlayerPrefs.GetInt("didbasiccourse") == 0)
        {
            tutorialWarning.SetActive(true);
            return;
        }
        startedLoading = true;
        WorldGeneration.runSettings = new Dictionary<string, object>(runSettings);
        WorldGeneration.PendingOverride = WorldGeneration.OverrideSceneType.none;
        SaveSystem.DeleteSave();
        SaveSystem.loadedRun = false;
        SceneManager.LoadScene("World");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadRun()
    {
        if (startedLoading || !SaveSystem.HasSave()) return;
        startedLoading = true;
        WorldGeneration.PendingOverride = WorldGeneration.OverrideSceneType.none;
        SaveSystem.loadedRun = true;
        SceneManager.LoadScene("World");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartTutorial()
    {
        if (startedLoading) return;
        PlayerPrefs.SetInt("didbasiccourse", 1);
        PlayerPrefs.Save();
        startedLoading = true;
        WorldGeneration.runSettings = new Dictionary<string, object>(RunSettings.presets[0].values);
        WorldGeneration.PendingOverride = WorldGeneration.OverrideSceneType.tutorial;
        SaveSystem.loadedRun = false;
        SceneManager.LoadScene("World");
    }
}

/// <summary>The panorama: each layer slides from its resting place by the mouse's offset from the screen centre
/// times its own scale.</summary>
public class MenuParallax : MonoBehaviour
{
    [Serializable]
    public class ParallaxLayerInfo
    {
        public RectTransform reference;
        public float mouseMoveScale;
        public Vector2 originalPos;
    }

    [Serializable]
    public class Parallax
    {
        public List<ParallaxLayerInfo> layers = new List<ParallaxLayerInfo>();
    }

    public static MenuParallax instance;
    public Parallax parallax = new Parallax();

    private void Awake() => instance = this;

    private void Update()
    {
        Vector2 offset = (Vector2)Input.mousePosition - new Vector2(Screen.width / 2f, Screen.height / 2f);
        foreach (var layer in parallax.layers)
            if (layer.reference != null)
                layer.reference.anchoredPosition = layer.originalPos + offset * layer.mouseMoveScale;
    }
}

/// <summary>The black plate that fades scenes, on its own root canvas above the menu.</summary>
public class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;
    public Canvas canvas;

    private void Awake() => main = this;
}

public static class ScrollableText
{
    /// <summary>True while a full-screen text (notes, logs) is open.</summary>
    public static bool textExists;
}

public class SettingsMenu : MonoBehaviour
{
    /// <summary>The open settings window, null while closed.</summary>
    public static SettingsMenu instance;
}

/// <summary>The main menu's own buttons: not pressable while an overlay covers the menu.</summary>
public class AdaptiveButton : MonoBehaviour
{
    public bool available = true;
    private Button _button;

    public static bool overlayActive
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            var menu = PreRunScript.instance;
            return menu != null && (menu.runSettingsScreen.activeSelf || menu.contentWarning.activeSelf
                || menu.tutorialWarning.activeSelf || menu.creditsScreen.activeSelf)
                || ScrollableText.textExists || SettingsMenu.instance != null;
        }
    }

    private void Awake() => _button = GetComponent<Button>();

    private void Update()
    {
        var menu = PreRunScript.instance;
        _button.interactable = available && !overlayActive && (menu == null || !menu.startedLoading);
    }
}
