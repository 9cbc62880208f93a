// Stands in for the game's executable start and its two scenes: Game.Boot registers the main menu and the world
// with the engine, makes the kept objects (Steam, console) and loads the main menu. The scenes are built in code.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Boot resets the static run state to fresh defaults, registers two scene builders with
/// EngineHost, creates two objects that survive scene loads, and then loads the main menu.
/// BuildMainMenu assembles the menu entirely in code from the helpers at the bottom: parallax
/// layers, buttons wired to a PreRunScript, four hidden overlays and a transparent plate on a
/// canvas sorted above the menu. Only buttons made with vanillaMenu set get an AdaptiveButton.
/// BuildWorld creates the generator, a HUD with a hidden end text handed to the PlayerCamera, and
/// the ambience.
/// </summary>
public static class Game
{
    public static void Boot()
    {
        Settings.settings = Settings.Defaults();
        SteamManager.disableAchievements = false;
        SaveSystem.loadedRun = false;
        SaveSystem.savedRunTime = 0f;
        PreRunScript.characterSelected = 0;
        WorldGeneration.runSettings = new Dictionary<string, object>();
        EngineHost.RegisterScene("MainMenu", BuildMainMenu);
        EngineHost.RegisterScene("World", BuildWorld);
        Kept("SteamManager").AddComponent<SteamManager>();
        Kept("Console").AddComponent<ConsoleScript>();
        SceneManager.LoadScene("MainMenu");
    }

    private static GameObject Kept(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    private static void BuildMainMenu()
    {
        Canvas canvas = RootCanvas("MainCanvas", 0);
        RectTransform root = (RectTransform)canvas.transform;

        // The panorama: 12 full-screen layers, the farther ones moving less.
        RectTransform panorama = Rect("Panorama", root);
        var layers = new List<MenuParallax.ParallaxLayerInfo>();
        for (int i = 0; i < 12; i++)
        {
            RectTransform layer = Rect("Layer" + i, panorama);
            layers.Add(new MenuParallax.ParallaxLayerInfo { reference = layer, mouseMoveScale = 0.002f * i, originalPos = layer.anchoredPosition });
        }
        panorama.gameObject.AddComponent<MenuParallax>().parallax.layers = layers;

        var menu = new GameObject("PreRunScript").AddComponent<PreRunScript>();
        menu.mainCanvas = canvas;
        MakeButton(root, "Start", "Start", new Vector2(200f, 460f), menu.StartRun, true);
        menu.loadButton = MakeButton(root, "Continue", "Continue", new Vector2(200f, 380f), menu.LoadRun, true);
        menu.saveTimeText = Text(root, "SaveTime", "", 22f);
        Place(menu.saveTimeText.rectTransform, new Vector2(470f, 380f), new Vector2(280f, 60f));
        MakeButton(root, "Tutorial", "Tutorial", new Vector2(200f, 300f), menu.StartTutorial, true);
        MakeButton(root, "Run Settings", "Run Settings", new Vector2(200f, 220f), () => menu.runSettingsScreen.SetActive(true), true);
        MakeButton(root, "Credits", "Credits", new Vector2(200f, 140f), () => menu.creditsScreen.SetActive(true), true);

        // The overlays come last so they cover the menu. The run-settings screen holds the preset cards and the
        // character portraits.
        menu.runSettingsScreen = Overlay(root, "RunSettingsScreen", "Run settings");
        for (int i = 0; i < RunSettings.presets.Count; i++)
        {
            string preset = RunSettings.presets[i].presetName;
            Button card = MakeButton(menu.runSettingsScreen.transform, "Preset " + preset, Locale.GetOther("preset" + preset),
                new Vector2(360f + 240f * i, 700f), () => menu.ApplyPreset(preset), false);
            menu.presetRects.Add((RectTransform)card.transform);
        }
        for (int i = 0; i < 3; i++)
        {
            int character = i;
            RectTransform portrait = Rect("Character " + i, menu.runSettingsScreen.transform);
            Place(portrait, new Vector2(660f + 300f * i, 400f), new Vector2(220f, 320f));
            Image image = portrait.gameObject.AddComponent<Image>();
            image.color = new Color(0.4f + 0.2f * i, 0.5f, 0.6f);
            portrait.gameObject.AddComponent<Button>().onClick.AddListener(() => menu.SelectCharacter(character));
            menu.charImages.Add(image);
        }
        MakeButton(menu.runSettingsScreen.transform, "Done", "Done", new Vector2(960f, 150f), () => menu.runSettingsScreen.SetActive(false), false);

        menu.creditsScreen = Overlay(root, "CreditsScreen", "Credits\nMade by a small team.");
        MakeButton(menu.creditsScreen.transform, "Close", "Close", new Vector2(960f, 150f), () => menu.creditsScreen.SetActive(false), false);

        menu.contentWarning = Overlay(root, "ContentWarning", "This game shows injuries and distress.");
        MakeButton(menu.contentWarning.transform, "Close", "Close", new Vector2(960f, 150f), () => menu.contentWarning.SetActive(false), false);

        menu.tutorialWarning = Overlay(root, "TutorialWarning", "Finish the basic course before your first run.");
        MakeButton(menu.tutorialWarning.transform, "Take course", "Take course", new Vector2(800f, 150f), menu.StartTutorial, false);
        MakeButton(menu.tutorialWarning.transform, "Close", "Close", new Vector2(1120f, 150f), () => menu.tutorialWarning.SetActive(false), false);

        Canvas darkCanvas = RootCanvas("GlobalDark", 100);
        Image plate = Rect("Plate", darkCanvas.transform).gameObject.AddComponent<Image>();
        plate.color = new Color(0f, 0f, 0f, 0f);
        plate.raycastTarget = false;
        darkCanvas.gameObject.AddComponent<GlobalDark>().canvas = darkCanvas;
    }

    private static void BuildWorld()
    {
        new GameObject("World").AddComponent<WorldGeneration>();
        Canvas hud = RootCanvas("WorldCanvas", 0);
        TextMeshProUGUI endText = Text(hud.transform, "EndScreen", "", 64f);
        endText.gameObject.SetActive(false);
        var camera = new GameObject("PlayerCamera").AddComponent<PlayerCamera>();
        camera.endScreen = endText;
        new GameObject("Ambience").AddComponent<WorldAmbience>();
    }

    // --- small UI helpers ---

    internal static Canvas RootCanvas(string name, int order)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var canvas = go.AddComponent<Canvas>();
        canvas.sortingOrder = order;
        go.AddComponent<GraphicRaycaster>();
        return canvas;
    }

    /// <summary>A rect that fills its parent.</summary>
    internal static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return rt;
    }

    /// <summary>Centred at a point measured from the parent's bottom-left corner.</summary>
    private static void Place(RectTransform rt, Vector2 position, Vector2 size)
    {
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
    }

    internal static TextMeshProUGUI Text(Transform parent, string name, string text, float size)
    {
        var label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        return label;
    }

    private static Button MakeButton(Transform parent, string name, string label, Vector2 position, UnityAction click, bool vanillaMenu)
    {
        RectTransform rt = Rect(name, parent);
        Place(rt, position, new Vector2(220f, 64f));
        rt.gameObject.AddComponent<Image>().color = new Color(0.15f, 0.15f, 0.2f, 0.9f);
        var button = rt.gameObject.AddComponent<Button>();
        button.onClick.AddListener(click);
        Text(rt, "Label", label, 28f);
        if (vanillaMenu) rt.gameObject.AddComponent<AdaptiveButton>();
        return button;
    }

    /// <summary>A hidden full-screen screen that catches every click under it.</summary>
    private static GameObject Overlay(Transform parent, string name, string title)
    {
        RectTransform rt = Rect(name, parent);
        rt.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.02f, 0.04f, 0.95f);
        RectTransform heading = Text(rt, "Title", title, 40f).rectTransform;
        Place(heading, new Vector2(960f, 950f), new Vector2(1400f, 120f));
        rt.gameObject.SetActive(false);
        return rt.gameObject;
    }
}
