/*
 * Builds and drives a full-screen overlay for starting seeded runs, laid out as three steps (mode,
 * difficulty, character) beside a leaderboard panel and a scrollable guide. Create must run first:
 * it builds the whole hierarchy once, hidden, and sets the static Instance that Open, OpenGuide
 * and Close go through. Opening and closing fade a CanvasGroup inside a coroutine, and the _busy
 * flag makes other open or close calls no-ops until the fade ends. Each step change destroys and
 * rebuilds the content area through GoTo, and RefreshChrome then syncs the step chips, the start
 * button, the notes and the leaderboard to the current choices. Update polls Escape, the outcome
 * of a pending start, a once-per-second refresh of the countdown texts, and the dimming of the
 * character portraits.
 */
namespace DailySeeds.UI;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DailySeeds.Core;
using DailySeeds.Integrity;
using DailySeeds.Run;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The seeded-run menu: mode, difficulty, character, a fresh leaderboard for the chosen
/// slice, and the run buttons.
/// </summary>
internal sealed class SeedMenuScreen : MonoBehaviour
{
	/// <summary>
	/// Set only by Create, so every static entry point returns early until the screen has been
	/// built.
	/// </summary>
	public static SeedMenuScreen Instance { get; private set; }

	/// <summary>
	/// Visibility is the active state of the inner root, not of this component's own object, which
	/// stays active so that Update keeps running.
	/// </summary>
	public static bool IsOpen => Instance != null && Instance._root != null && Instance._root.gameObject.activeSelf;

	enum Step
	{
		Mode,
		Difficulty,
		Character
	}

	/// <summary>
	/// _root carries the canvas, raycaster, fade group and backdrop; _content is emptied and
	/// refilled on every step change.
	/// </summary>
	RectTransform _root, _content;
	Canvas _canvas;
	CanvasGroup _group;
	readonly Button[] _chips = new Button[3];
	readonly TextMeshProUGUI[] _chipTexts = new TextMeshProUGUI[3];
	TextMeshProUGUI _notes, _lbTitle, _startText;
	LeaderboardPanel _board;
	RectTransform _guide;
	ArrowScroll _guideScroll;
	/// <summary>
	/// True when the guide was asked for while the screen was closed, so that closing the guide
	/// closes the whole screen rather than returning to the steps.
	/// </summary>
	bool _guideFromButton;
	Button _offline, _back, _start;
	Step _step;
	/// <summary>
	/// Null until a mode card is picked; the difficulty and character steps are only reachable once
	/// it has a value.
	/// </summary>
	RunMode? _mode;
	string _difficulty;
	int _character;
	bool _busy;
	/// <summary>
	/// Unscaled time at which Update next refreshes the live texts and the chrome, moved one second
	/// ahead on each refresh.
	/// </summary>
	float _nextTick;
	/// <summary>
	/// Period id and difficulty of the board being shown; cleared on open so that the next refresh
	/// always reloads the board.
	/// </summary>
	string _leaderboardKey;
	/// <summary>
	/// Set by StartRun and cleared by CheckStartOutcome once RunStarter is no longer connecting.
	/// </summary>
	bool _awaitingStart;
	SelectionPulse _selection;
	/// <summary>
	/// Keys are "mode:" plus the mode, "difficulty:" plus the preset name, or "character:" plus the
	/// index; the map is rebuilt with each step and used to place the selection frame.
	/// </summary>
	readonly Dictionary<string, RectTransform> _selectable = new Dictionary<string, RectTransform>();
	/// <summary>
	/// Text fields whose string is recomputed by their function on every one-second tick.
	/// </summary>
	readonly List<(TextMeshProUGUI Text, Func<string> Value)> _live = new List<(TextMeshProUGUI, Func<string>)>();
	TextMeshProUGUI _charName, _charStats, _charDesc, _charQuirks;
	ArrowScroll _charScroll;
	/// <summary>
	/// Each copied portrait graphic paired with its character index, so that Update can fade it
	/// toward the locked, selected or unselected shade.
	/// </summary>
	readonly List<(int Index, Graphic Graphic)> _charGraphics = new List<(int, Graphic)>();
	/// <summary>
	/// Overlay canvases lifted above this screen, paired with their previous sorting order so that
	/// RestoreOverlays can put them back.
	/// </summary>
	readonly List<(Canvas Canvas, int Order)> _raised = new List<(Canvas, int)>();
	const float FadeSeconds = 0.15f;

	public static void Create(PreRunScript menu)
	{
		// The screen is stretched over the whole menu canvas and moved to the last sibling so that
		// it draws above that canvas's other children.
		RectTransform root = UiKit.Stretch(UiKit.Rect("DailySeedsMenu", menu.mainCanvas.transform),
			0f, 0f, 0f, 0f);
		root.SetAsLastSibling();
		Instance = root.gameObject.AddComponent<SeedMenuScreen>();
		Instance.Build();
	}

	/// <summary>The main-menu Daily/Weekly buttons call this.</summary>
	public static void Open()
	{
		// Ignored during a fade and when already open, so a double press cannot start two
		// transitions.
		if (Instance == null || Instance._busy || IsOpen)
		{
			return;
		}
		Instance._guideFromButton = false;
		Instance.StartCoroutine(Instance.Transition(true));
	}

	public static void OpenGuide()
	{
		if (Instance == null || Instance._busy)
		{
			return;
		}
		// When already open only the guide layer is shown, and _guideFromButton is left unchanged,
		// so closing the guide later returns to the steps.
		if (IsOpen)
		{
			Instance.ShowGuide(true);
			return;
		}
		Instance._guideFromButton = true;
		Instance.StartCoroutine(Instance.Transition(true));
	}

	bool GuideShown => _guide != null && _guide.gameObject.activeSelf;

	void ShowGuide(bool show)
	{
		// The guide is a full-size child of _root with a near-opaque backdrop that takes raycasts,
		// so while active it hides and blocks the step UI beneath it.
		_guide.gameObject.SetActive(show);
		if (show)
		{
			_guideScroll.ResetToTop();
		}
	}

	void CloseGuide()
	{
		if (_guideFromButton)
		{
			Close();
		}
		else
		{
			ShowGuide(false);
		}
		_guideFromButton = false;
	}

	void BuildGuide()
	{
		_guide = UiKit.Stretch(UiKit.Rect("Guide", _root), 0f, 0f, 0f, 0f);
		Image veil = _guide.gameObject.AddComponent<Image>();
		veil.sprite = UiKit.White;
		veil.color = new Color(0.02f, 0.02f, 0.04f, 0.97f);
		veil.raycastTarget = true;
		RectTransform column = UiKit.Rect("Column", _guide);
		column.anchorMin = new Vector2(0.5f, 0f);
		column.anchorMax = new Vector2(0.5f, 1f);
		column.pivot = new Vector2(0.5f, 0.5f);
		// Anchored to the full height at the horizontal centre, the column is a fixed 1180 units
		// wide whatever the screen width.
		column.sizeDelta = new Vector2(1180f, 0f);
		Band(UiKit.FitText(column, "Title", "HOW DAILY SEEDS WORKS", 52f, TextAlignmentOptions.BottomLeft,
			UiKit.Gold).rectTransform, 40f, 70f, 0f, 0f);
		RectTransform content = UiKit.ScrollArea(column, "Text", out _guideScroll);
		// The scroll area sits 130 units below the top, clearing the title band that ends at 110,
		// and 150 above the bottom, clearing the footer that ends at 120.
		UiKit.Stretch(_guideScroll.transform as RectTransform, 0f, 0f, 130f, 150f);
		foreach ((string Heading, string Body) section in GuideText.Sections)
		{
			UiKit.Text(content, "Heading", section.Heading, 32f, TextAlignmentOptions.TopLeft, UiKit.Gold);
			UiKit.Text(content, "Body", section.Body, 24f, TextAlignmentOptions.TopLeft);
		}
		RectTransform footer = UiKit.Rect("Footer", column);
		footer.anchorMin = new Vector2(0f, 0f);
		footer.anchorMax = new Vector2(1f, 0f);
		footer.offsetMin = new Vector2(0f, 40f);
		footer.offsetMax = new Vector2(0f, 120f);
		UiKit.Place(UiKit.TextButton(footer, "Web", "Open web leaderboard", 26f,
			() => Application.OpenURL(GuideText.LeaderboardUrl), out _).transform as RectTransform,
			new Vector2(0f, 0.5f), Vector2.zero, new Vector2(420f, 80f));
		UiKit.Place(UiKit.TextButton(footer, "Close", Loc("back", "Back"), 32f, CloseGuide, out _).transform as RectTransform,
			new Vector2(1f, 0.5f), Vector2.zero, new Vector2(260f, 80f));
		// The guide starts hidden; SetOpen decides on each open whether to show it.
		_guide.gameObject.SetActive(false);
	}

	public static void Close(bool instant = false)
	{
		// A close asked for during a fade is dropped rather than queued.
		if (Instance == null || Instance._busy || !IsOpen)
		{
			return;
		}
		if (instant)
		{
			// The instant path skips the fade and is used when another screen or a world load
			// takes over at once.
			Instance.SetOpen(false);
		}
		else
		{
			Instance.StartCoroutine(Instance.Transition(false));
		}
	}

	IEnumerator Transition(bool open)
	{
		// _busy stays true for the whole fade, and SetOpen reads it to start the alpha at 0
		// instead of 1.
		_busy = true;
		if (open)
		{
			SetOpen(true);
		}
		float from = open ? 0f : 1f, to = open ? 1f : 0f;
		// Unscaled delta time keeps the fade moving even when Time.timeScale is zero; with
		// FadeSeconds at 0.15, a 60 fps frame rate gives about nine steps.
		for (float t = 0f; t < FadeSeconds; t += Time.unscaledDeltaTime)
		{
			_group.alpha = Mathf.Lerp(from, to, t / FadeSeconds);
			yield return null;
		}
		// The loop stops before t reaches FadeSeconds, so the final alpha is set exactly here.
		_group.alpha = to;
		if (!open)
		{
			// On close the root is only deactivated after the fade, so the fade-out stays visible.
			SetOpen(false);
		}
		_busy = false;
	}

	void SetOpen(bool open)
	{
		// Moving to the last sibling again on every open keeps the screen above menu objects added
		// since it was built.
		transform.SetAsLastSibling();
		_root.gameObject.SetActive(open);
		if (!open)
		{
			RestoreOverlays();
			return;
		}
		_group.alpha = _busy ? 0f : 1f;
		RaiseAboveMenu();
		ShowGuide(_guideFromButton);
		RunStarter.ClearError();
		// Clearing the key and invalidating the board makes the RefreshChrome run inside GoTo
		// reload the leaderboard with fresh data.
		_leaderboardKey = null;
		_board.Invalidate();
		int remembered = PreRunScript.characterSelected;
		// The character last chosen in the menu is kept only while unlocked; otherwise the choice
		// falls back to character 0, which is always unlocked.
		_character = CharacterUnlocked(remembered) ? remembered : 0;
		// Reopening resumes the step that was left, but only once a mode exists, since the later
		// steps read _mode.Value.
		GoTo(_mode == null ? Step.Mode : _step);
	}

	/// <summary>
	/// Our screen goes over every other root canvas, and the GlobalDark black plate (or the
	/// settings console) goes over ours, restored when the screen closes.
	/// </summary>
	void RaiseAboveMenu()
	{
		// The first pass skips this canvas, the overlays and canvases nested under this screen, so
		// that the overlays' own raised orders cannot push this screen higher on every open.
		int top = 0;
		foreach (Canvas other in FindObjectsOfType<Canvas>())
		{
			if (other == _canvas || IsOverlay(other) || other.transform.IsChildOf(transform))
			{
				continue;
			}
			if (other.isRootCanvas || other.overrideSorting)
			{
				top = Mathf.Max(top, other.sortingOrder);
			}
		}
		// Example: root canvases at orders 0 and 5 put this canvas at 6; an overlay at 3 is then
		// raised to 7 and set back to 3 on close.
		_canvas.overrideSorting = true;
		_canvas.sortingOrder = top + 1;
		// Putting back any overlays still raised from an earlier open means the list below records
		// only their real orders, never a value this method set.
		RestoreOverlays();
		foreach (Canvas overlay in FindObjectsOfType<Canvas>())
		{
			if (IsOverlay(overlay) && (overlay.isRootCanvas || overlay.overrideSorting)
				&& overlay.sortingOrder <= _canvas.sortingOrder)
			{
				_raised.Add((overlay, overlay.sortingOrder));
				overlay.sortingOrder = _canvas.sortingOrder + 1;
			}
		}
	}

	/// <summary>
	/// A canvas counts as an overlay when it shares GlobalDark's root canvas or sits anywhere under
	/// the console canvas's root transform.
	/// </summary>
	static bool IsOverlay(Canvas c)
	{
		if (c == null)
		{
			return false;
		}
		Canvas root = c.rootCanvas;
		if (GlobalDark.main != null && GlobalDark.main.canvas != null
			&& root == GlobalDark.main.canvas.rootCanvas)
		{
			return true;
		}
		ConsoleScript console = ConsoleScript.instance;
		return console != null && console.consoleCanvas != null
			&& c.transform.IsChildOf(console.consoleCanvas.transform.root);
	}

	void RestoreOverlays()
	{
		// Canvases destroyed since they were raised compare equal to null and are skipped.
		foreach ((Canvas canvas, int order) in _raised)
		{
			if (canvas != null)
			{
				canvas.sortingOrder = order;
			}
		}
		_raised.Clear();
	}

	void Build()
	{
		// The inner root is the part that is shown and hidden; the outer object keeps this
		// component active so that Update runs while the screen is closed.
		_root = UiKit.Stretch(UiKit.Rect("Root", transform), 0f, 0f, 0f, 0f);
		_canvas = _root.gameObject.AddComponent<Canvas>();
		_root.gameObject.AddComponent<GraphicRaycaster>();
		_group = _root.gameObject.AddComponent<CanvasGroup>();
		Image veil = _root.gameObject.AddComponent<Image>();
		veil.sprite = UiKit.White;
		veil.color = new Color(0.02f, 0.02f, 0.04f, 0.94f);
		veil.raycastTarget = true;
		// The left three quarters hold the steps and run buttons; the board fills the right
		// quarter from 0.75 to 1.
		RectTransform left = UiKit.Anchor(UiKit.Rect("Prepare", _root), 0f, 0f, 0.75f, 1f);
		Band(UiKit.FitText(left, "Title", "SEEDED RUNS", 56f, TextAlignmentOptions.BottomLeft,
			UiKit.Gold).rectTransform, 40f, 70f, 80f, 60f);
		Band(UiKit.FitText(left, "Subtitle",
			"Everyone plays the same world. Pick a mode, a difficulty and a character.", 24f,
			TextAlignmentOptions.TopLeft, UiKit.Dim).rectTransform, 120f, 36f, 82f, 60f);
		RectTransform chips = Band(UiKit.Rect("Steps", left), 185f, 56f, 80f, 60f);
		for (int i = 0; i < 3; i++)
		{
			int index = i;
			// Copying the loop counter into index gives each closure its own value; capturing i
			// would hand every chip the final value 3.
			_chips[i] = UiKit.Panel(chips, "Step" + i, () => OnChip(index), out Image chipBack);
			_chipTexts[i] = UiKit.FitText(_chips[i].transform, "Label", "", 22f, TextAlignmentOptions.MidlineLeft);
			UiKit.Stretch(_chipTexts[i].rectTransform, 14f, 10f, 4f, 4f);
			// Each chip takes a third of the row, with 8-unit insets on inner edges only; chip 1,
			// for example, spans anchors 1/3 to 2/3 with offsets +8 and -8.
			UiKit.Anchor(_chips[i].transform as RectTransform, i / 3f, 0f, (i + 1) / 3f, 1f);
			(_chips[i].transform as RectTransform).offsetMin = new Vector2(i == 0 ? 0f : 8f, 0f);
			(_chips[i].transform as RectTransform).offsetMax = new Vector2(i == 2 ? 0f : -8f, 0f);
		}
		_content = UiKit.Stretch(UiKit.Rect("Content", left), 80f, 60f, 275f, 175f);
		RectTransform footer = UiKit.Rect("Footer", left);
		footer.anchorMin = new Vector2(0f, 0f);
		footer.anchorMax = new Vector2(1f, 0f);
		footer.offsetMin = new Vector2(80f, 50f);
		footer.offsetMax = new Vector2(-60f, 150f);
		_notes = UiKit.Text(footer, "Notes", "", 24f, TextAlignmentOptions.MidlineLeft);
		// The 600-unit right inset keeps the notes clear of the Back and Start buttons at the
		// right of the footer.
		UiKit.Stretch(_notes.rectTransform, 0f, 600f, -18f, -32f);
		_notes.enableAutoSizing = true;
		_notes.fontSizeMax = 24f;
		_notes.fontSizeMin = 13f;
		_notes.overflowMode = TextOverflowModes.Ellipsis;
		_back = UiKit.TextButton(footer, "Back", Loc("back", "Back"), 32f, Back, out _);
		UiKit.Place(_back.transform as RectTransform, new Vector2(1f, 0.5f), new Vector2(-360f, 0f), new Vector2(220f, 90f));
		// The verb comes from the vanilla locale when available.
		_start = UiKit.TextButton(footer, "Start", Loc("startrun", "Start"), 36f, Primary, out _startText);
		UiKit.Place(_start.transform as RectTransform, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(340f, 90f));
		_offline = UiKit.TextButton(footer, "Offline", "Play offline", 24f,
			() => StartRun(offline: true), out _);
		// The offline button sits 72 units above Start; it stays hidden until RefreshChrome finds
		// a run ready and offline play offered.
		UiKit.Place(_offline.transform as RectTransform, new Vector2(1f, 0.5f), new Vector2(0f, 72f), new Vector2(340f, 48f));
		UiKit.Tooltip(_offline.gameObject, "Offline run",
			"Local seed, not ranked. The result stays on this computer.");
		_offline.gameObject.SetActive(false);

		RectTransform board = UiKit.Anchor(UiKit.Rect("Leaderboard", _root), 0.75f, 0f, 1f, 1f);
		UiKit.Stretch(UiKit.Image(board, "Background", UiKit.White,
			new Color(0.06f, 0.06f, 0.09f, 0.95f)).rectTransform, 0f, 0f, 0f, 0f);
		Image edge = UiKit.Image(board, "Edge", UiKit.White, new Color(UiKit.Gold.r, UiKit.Gold.g, UiKit.Gold.b, 0.35f));
		edge.rectTransform.anchorMin = new Vector2(0f, 0f);
		edge.rectTransform.anchorMax = new Vector2(0f, 1f);
		edge.rectTransform.offsetMin = Vector2.zero;
		edge.rectTransform.offsetMax = new Vector2(2f, 0f);
		Band(UiKit.FitText(board, "Header", "LEADERBOARD", 40f, TextAlignmentOptions.BottomLeft,
			UiKit.Gold).rectTransform, 40f, 80f, 40f, 30f);
		_lbTitle = UiKit.Text(board, "Board", "", 24f, TextAlignmentOptions.TopLeft, UiKit.Dim);
		Band(_lbTitle.rectTransform, 128f, 70f, 40f, 30f);
		RectTransform rows = UiKit.Stretch(UiKit.Rect("Board", board), 30f, 24f, 205f, 40f);
		_board = rows.gameObject.AddComponent<LeaderboardPanel>();
		// The rows area starts 205 units down, under the header band (40 to 120) and the board
		// title band (128 to 198).
		_board.Build(rows);
		UiKit.Place(UiKit.TextButton(left, "Info", "?  How it works", 24f,
			() => ShowGuide(true), out _).transform as RectTransform, new Vector2(1f, 1f), new Vector2(-60f, -50f),
			new Vector2(260f, 56f));
		BuildGuide();
		_root.gameObject.SetActive(false);
	}

	/// <summary>
	/// Pins a rect to the top edge, stretched across with side insets, covering vertically from top
	/// down to top + height below the parent's top. Example: top 40 and height 70 give offsetMin.y
	/// = -110 and offsetMax.y = -40.
	/// </summary>
	static RectTransform Band(RectTransform rt, float top, float height, float left, float right)
	{
		rt.anchorMin = new Vector2(0f, 1f);
		rt.anchorMax = new Vector2(1f, 1f);
		rt.pivot = new Vector2(0.5f, 1f);
		rt.offsetMin = new Vector2(left, -(top + height));
		rt.offsetMax = new Vector2(-right, -top);
		return rt;
	}

	void GoTo(Step step)
	{
		_step = step;
		// Destroy is deferred to the end of the frame, so the old children still exist while the
		// new step is being built next to them.
		foreach (Transform child in _content)
		{
			Destroy(child.gameObject);
		}
		_live.Clear();
		_selectable.Clear();
		_charGraphics.Clear();
		// The frame, the lookup map and the graphics lists all point into the destroyed content,
		// so they are cleared before anything is rebuilt.
		_selection = null;
		// An armed run replaces every step view until it is cancelled.
		if (RunContext.Pending != null)
		{
			BuildArmed();
		}
		else if (step == Step.Mode)
		{
			BuildModeStep();
		}
		else if (step == Step.Difficulty)
		{
			BuildDifficultyStep();
		}
		else
		{
			BuildCharacterStep();
		}
		// Created after the step's cards, the frame is the last child of the content and so draws
		// over them.
		Image frame = UiKit.SelectionFrame(_content);
		_selection = frame.GetComponent<SelectionPulse>();
		UpdateSelection(true);
		RefreshChrome();
	}

	/// <summary>
	/// A seeded run is already armed. Show what is armed and let the player cancel it.
	/// </summary>
	void BuildArmed()
	{
		RunRecord pending = RunContext.Pending;
		RectTransform card;
		Button keep = Card(_content, "Armed", null, out card);
		UiKit.Anchor(keep.transform as RectTransform, 0f, 0.45f, 1f, 1f);
		// The armed card is only a display, so its button is disabled.
		keep.interactable = false;
		Line(card, $"{pending.Mode} {pending.PeriodId} · {Difficulty.DisplayName(pending.Difficulty)}",
			48f, UiKit.Gold);
		Line(card, "This seeded run is armed and starts when the world loads.", 30f, Color.white);
		Line(card, "In multiplayer it starts when the host launches the run from the lobby.", 26f, UiKit.Dim);
		RectTransform cancel = UiKit.TextButton(_content, "Cancel", "Cancel seeded run", 30f, () =>
		{
			RunStarter.Cancel();
			// After cancelling, the mode step is rebuilt; the mode and difficulty chosen earlier
			// stay set.
			GoTo(Step.Mode);
		}, out _).transform as RectTransform;
		UiKit.Place(cancel, new Vector2(0f, 0.45f), new Vector2(0f, -30f), new Vector2(380f, 80f));
		cancel.pivot = new Vector2(0f, 1f);
	}

	void BuildModeStep()
	{
		float top = 0f;
		// A saved seeded run for the current save adds a continue card above the mode cards.
		RunRecord sidecar = RunStorage.PeekSidecarForCurrentSave();
		if (sidecar != null)
		{
			RectTransform continueCard;
			RectTransform brow = Band(Card(_content, "Continue", ContinueSuspended, out continueCard).transform as RectTransform, 0f, 130f, 0f, 0f);
			brow.offsetMin = new Vector2(0f, brow.offsetMin.y);
			Line(continueCard, $"Continue seeded run: <color=#ffc300>{sidecar.Mode} {sidecar.PeriodId} · {Difficulty.DisplayName(sidecar.Difficulty)}</color>", 32f, Color.white);
			Line(continueCard, $"Saved {sidecar.Suspends} time(s), deepest {sidecar.MaxDepthMeters:0} m. The vanilla Continue button resumes it too.", 24f, UiKit.Dim);
			// The 130-unit continue card plus a 20-unit gap push both mode cards down by 150.
			top = 150f;
		}
		ModeCard(RunMode.Daily, "DAILY", "One attempt per difficulty", 0f, 0.49f, top);
		ModeCard(RunMode.Weekly, "WEEKLY", "Unlimited attempts, best result counts", 0.51f, 1f, top);
	}

	void ModeCard(RunMode mode, string title, string rule, float xMin, float xMax, float top)
	{
		RectTransform card = Card(_content, mode.ToString(),
			() => Select(() => _mode = mode), out RectTransform body).transform as RectTransform;
		UiKit.Anchor(card, xMin, 0f, xMax, 1f);
		card.offsetMax = new Vector2(0f, -top);
		_selectable["mode:" + mode] = card;
		SeedPeriod period = SeedSchedule.Current(mode);
		Line(body, title, 72f, UiKit.Gold);
		Line(body, period.Id, 32f, UiKit.Dim);
		Line(body, rule, 30f, Color.white);
		// The countdown re-reads the current period on each tick, so it follows on into the next
		// period after a rollover.
		Live(Line(body, "", 30f, Color.white), () => "Ends in " +
			FormatLeft(SeedSchedule.Current(mode).TimeLeft(DateTime.UtcNow)));
		if (mode == RunMode.Daily)
		{
			int used = 0;
			// Counts presets attempted in the current daily period; with 5 presets and 2 played
			// the line reads "2 of 5 difficulties played today".
			foreach (RunSettingsPreset preset in RunSettings.presets)
			{
				if (RunStorage.HasAttempted(period.Id, preset.presetName))
				{
					used++;
				}
			}
			Line(body, used == 0 ? "No attempts used today" :
				$"{used} of {RunSettings.presets.Count} difficulties played today", 26f, UiKit.Dim);
		}
	}

	void BuildDifficultyStep()
	{
		PreRunScript menu = PreRunScript.instance;
		List<RunSettingsPreset> presets = RunSettings.presets;
		// Presets go in a grid three columns wide with as many rows as needed; for 7 presets rows
		// = 3, and preset 4 lands in column 1, row 1, with anchors x 1/3 to 2/3 and y 1/3 to 2/3.
		int rows = Mathf.CeilToInt(presets.Count / 3f);
		for (int i = 0; i < presets.Count; i++)
		{
			string preset = presets[i].presetName;
			// _mode is non-null here because this step is only built once a mode is set.
			bool attemptUsed = IsAttemptUsed(_mode.Value, preset);
			Button card = UiKit.Panel(_content, preset, () => Select(() => _difficulty = preset),
				out Image back);
			int col = i % 3, row = i / 3;
			RectTransform rt = card.transform as RectTransform;
			UiKit.Anchor(rt, col / 3f, 1f - (row + 1f) / rows, (col + 1) / 3f, 1f - (float)row / rows);
			// Gaps of 10 units go only between cards, never along the outer edges of the grid.
			rt.offsetMin = new Vector2(col == 0 ? 0f : 10f, row == rows - 1 ? 0f : 10f);
			rt.offsetMax = new Vector2(col == 2 ? 0f : -10f, row == 0 ? 0f : -10f);
			_selectable["difficulty:" + preset] = rt;
			RectTransform icon = UiKit.Anchor(UiKit.Rect("Icon", rt), 0f, 0.30f, 1f, 1f);
			icon.offsetMin = new Vector2(20f, 0f);
			icon.offsetMax = new Vector2(-20f, -18f);
			// The mask clips a copied icon that overflows its area.
			icon.gameObject.AddComponent<RectMask2D>();
			Graphic[] glyph = PresetIcon(menu, i, icon);
			TextMeshProUGUI label = UiKit.FitText(rt, "Name", Difficulty.DisplayName(preset), 40f,
				TextAlignmentOptions.Center, UiKit.Gold);
			UiKit.Anchor(label.rectTransform, 0f, 0.04f, 1f, 0.30f);
			label.rectTransform.offsetMin = new Vector2(16f, 0f);
			label.rectTransform.offsetMax = new Vector2(-16f, 0f);
			// A used card can still be selected so its leaderboard shows, but IsAttemptUsed keeps
			// Next disabled for it.
			if (attemptUsed)
			{
				// Used today stays visible but reads as spent: washed out, greyed label,
				// a stamp over the card.
				foreach (Graphic g in glyph)
				{
					g.color = new Color(0.35f, 0.35f, 0.35f, g.color.a);
				}
				label.color = UiKit.Dim;
				Stamp(rt, "ATTEMPT USED");
			}
			string description = Loc("preset" + preset + "dsc", "");
			string fine = _mode == RunMode.Weekly ? "Unlimited attempts."
				: attemptUsed ? "Today's attempt is used." : "One attempt today.";
			UiKit.Tooltip(card.gameObject, Difficulty.DisplayName(preset), description + "\n\n" + fine);
		}
	}

	/// <summary>
	/// The vanilla preset art, copied out of the hidden menu card. Returns the copied glyph
	/// graphics (for the dim).
	/// </summary>
	static Graphic[] PresetIcon(PreRunScript menu, int index, RectTransform area)
	{
		// An index with no stored menu card, or a null one, just gives a card without art.
		if (menu.presetRects == null || index >= menu.presetRects.Count
			|| menu.presetRects[index] == null)
		{
			return Array.Empty<Graphic>();
		}
		try
		{
			GameObject visual = UiKit.CloneVisual(menu.presetRects[index].gameObject, area);
			// No labels (the vanilla name is replaced by ours).
			foreach (TMP_Text text in visual.GetComponentsInChildren<TMP_Text>(true))
			{
				if (text == null)
				{
					continue;
				}
				// A text component on the clone's root is removed alone, since destroying its
				// object would destroy the whole copy.
				if (text.gameObject == visual)
				{
					DestroyImmediate(text);
				}
				else
				{
					// DestroyImmediate is needed because TMP text is itself a Graphic; a deferred
					// Destroy would leave the labels in the list collected below.
					DestroyImmediate(text.gameObject);
				}
			}
			// Nothing in the copy may press anything.
			foreach (Selectable s in visual.GetComponentsInChildren<Selectable>(true))
			{
				s.enabled = false;
			}
			Graphic[] graphics = visual.GetComponentsInChildren<Graphic>(true);
			foreach (Graphic g in graphics)
			{
				// Raycasts are switched off so that clicks on the art land on the card button
				// behind it.
				g.raycastTarget = false;
			}
			UiKit.FitInto(visual.transform as RectTransform, area.rect.size);
			return graphics;
		}
		catch (Exception ex)
		{
			// A failed copy is logged and leaves the card without art instead of breaking the
			// step.
			DebugLog.Verbose("Preset icon copy failed: " + ex.Message);
			return Array.Empty<Graphic>();
		}
	}

	/// <summary>A red stamp across an already-attempted card.</summary>
	static void Stamp(RectTransform card, string text)
	{
		UiKit.Stretch(UiKit.Image(card, "Veil", UiKit.White,
			new Color(0f, 0f, 0f, 0.45f)).rectTransform, 3f, 3f, 3f, 3f);
		TextMeshProUGUI stamp = UiKit.Text(card, "Stamp", text, 34f, TextAlignmentOptions.Center, UiKit.Red);
		stamp.enableWordWrapping = false;
		Vector2 size = card.rect.size;
		UiKit.Place(stamp.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
			new Vector2(Mathf.Sqrt(size.x * size.x + size.y * size.y), 60f));
		stamp.rectTransform.pivot = new Vector2(0.5f, 0.5f);
		stamp.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(size.y, size.x) * Mathf.Rad2Deg);
	}

	void BuildCharacterStep()
	{
		PreRunScript menu = PreRunScript.instance;
		RectTransform picker = UiKit.Anchor(UiKit.Rect("Characters", _content), 0f, 0f, 0.56f, 1f);
		// Character count follows the menu's portrait list, and zero gives an empty picker.
		int count = menu.charImages != null ? menu.charImages.Count : 0;
		for (int i = 0; i < count; i++)
		{
			int index = i;
			bool unlocked = CharacterUnlocked(i);
			Button card = UiKit.Panel(picker, "Character" + i, () =>
			{
				_character = index;
				UpdateCharacterInfo();
				UpdateSelection(false);
				RefreshChrome();
			}, out Image back);
			// Locked characters are shown and their tooltip still works, but they cannot be
			// clicked.
			card.interactable = unlocked;
			RectTransform rt = card.transform as RectTransform;
			// Cards share the width equally above the 0.12 line; the name labels use the strip
			// from 0 to 0.10 below them.
			UiKit.Anchor(rt, (float)i / count, 0.12f, (float)(i + 1) / count, 1f);
			rt.offsetMin = new Vector2(i == 0 ? 0f : 10f, 0f);
			rt.offsetMax = new Vector2(i == count - 1 ? 0f : -10f, 0f);
			_selectable["character:" + i] = rt;
			// The portrait is a copy of the vanilla option's own object (visual parts only,
			// no buttons or scripts), fitted to the card with its own proportions.
			foreach (Graphic g in Portrait(menu, i, rt))
			{
				_charGraphics.Add((i, g));
			}
			if (!unlocked)
			{
				UiKit.Tooltip(card.gameObject, Loc("characterunlock", "Locked"),
					Loc("characterunlockdsc", ""));
			}
			RectTransform nameRt = UiKit.FitText(picker, "Name" + i, ShortName(i), 24f,
				TextAlignmentOptions.Top, unlocked ? Color.white : UiKit.Dim).rectTransform;
			UiKit.Anchor(nameRt, (float)i / count, 0f, (float)(i + 1) / count, 0.10f);
		}

		RectTransform info = UiKit.Anchor(UiKit.Rect("Info", _content), 0.59f, 0f, 1f, 1f);
		_charName = UiKit.FitText(info, "Name", "", 32f, TextAlignmentOptions.TopLeft, UiKit.Gold);
		Band(_charName.rectTransform, 0f, 42f, 0f, 0f);
		_charStats = UiKit.FitText(info, "Stats", "", 26f, TextAlignmentOptions.TopLeft);
		Band(_charStats.rectTransform, 48f, 34f, 0f, 0f);
		// The vanilla description can run past a small window, so it scrolls.
		RectTransform aboutContent = UiKit.ScrollArea(info, "About", out _charScroll);
		UiKit.Stretch(_charScroll.transform as RectTransform, 0f, 0f, 92f, 0f);
		_charDesc = UiKit.Text(aboutContent, "Desc", "", 22f, TextAlignmentOptions.TopLeft, UiKit.Dim);
		_charQuirks = UiKit.Text(aboutContent, "Quirks", "", 22f, TextAlignmentOptions.TopLeft);
		// Fills in the panel for the current _character straight away, since it is otherwise
		// updated only when a card is clicked.
		UpdateCharacterInfo();
	}

	/// <summary>The vanilla character portrait, copied with its own proportions; the
	/// sprite is the fallback if the copy fails.</summary>
	/// <returns>The copied drawables, so they can be dimmed when locked.</returns>
	static Graphic[] Portrait(PreRunScript menu, int i, RectTransform cell)
	{
		Image original = menu.charImages[i];
		if (original == null)
		{
			return Array.Empty<Graphic>();
		}
		// The 16-unit inset on every side is why 32 is taken off the cell size when fitting below.
		RectTransform area = UiKit.Stretch(UiKit.Rect("Portrait", cell), 16f, 16f, 16f, 16f);
		try
		{
			GameObject visual = UiKit.CloneVisual(original.gameObject, area);
			foreach (Selectable s in visual.GetComponentsInChildren<Selectable>(true))
			{
				s.enabled = false;
			}
			Graphic[] graphics = visual.GetComponentsInChildren<Graphic>(true);
			foreach (Graphic g in graphics)
			{
				g.raycastTarget = false;
			}
			// Keep the proportion, fill the display height.
			UiKit.FitInto(visual.transform as RectTransform, new Vector2(
				Mathf.Max(cell.rect.width - 32f, 200f), Mathf.Max(cell.rect.height - 32f, 300f)));
			return graphics;
		}
		catch (Exception ex)
		{
			DebugLog.Verbose("Character portrait copy failed, using the sprite: " + ex.Message);
			// The fallback is a single aspect-kept sprite image, so Update can still dim it.
			Image icon = UiKit.Image(area, "Sprite", original.sprite, Color.white);
			UiKit.Stretch(icon.rectTransform, 0f, 0f, 0f, 0f);
			icon.preserveAspect = true;
			return new Graphic[] { icon };
		}
	}

	void UpdateCharacterInfo()
	{
		// The info panel exists only on the character step; elsewhere this is a no-op.
		if (_charName == null)
		{
			return;
		}
		_charName.text = Loc($"char{_character}name", "Character " + _character);
		int[] stats = Skills.BaseSkills(_character);
		// Assumes BaseSkills returns at least three values, shown in the order STR, RES, INT.
		_charStats.text = $"[STR] {stats[0]}   [RES] {stats[1]}   [INT] {stats[2]}";
		_charDesc.text = Loc($"char{_character}desc", "");
		_charQuirks.text = Loc($"char{_character}quirks", "");
		if (_charScroll != null)
		{
			// Each newly shown description starts scrolled to the top.
			_charScroll.ResetToTop();
		}
	}

	static string ShortName(int i)
	{
		string full = Loc($"char{i}name", "Character " + i);
		int open = full.IndexOf('"');
		int close = full.LastIndexOf('"');
		// Returns the text between the first and last double quote when both exist in order, so A
		// "B" C gives B; any other name is returned whole.
		return open >= 0 && close > open ? full.Substring(open + 1, close - open - 1) : full;
	}

	void OnChip(int index)
	{
		// While a run is armed the steps are locked; the chips are also made non-interactable by
		// RefreshChrome.
		if (RunContext.Pending != null)
		{
			return;
		}
		// Steps open in order: difficulty needs a mode, character needs a difficulty.
		if (index == 1 && _mode == null)
		{
			return;
		}
		if (index == 2 && !CanEnterCharacterStep())
		{
			return;
		}
		// The cast relies on the Step order Mode = 0, Difficulty = 1, Character = 2, matching the
		// chip order.
		GoTo((Step)index);
	}

	void Select(Action change)
	{
		// The change is applied before the frame and chrome are updated, so both see the new
		// choice.
		change();
		UpdateSelection(false);
		RefreshChrome();
	}

	bool CanEnterCharacterStep()
	{
		// A used daily attempt blocks entry to the character step even when a difficulty is
		// chosen.
		return _mode != null && _difficulty != null && !IsAttemptUsed(_mode.Value, _difficulty);
	}

	void Primary()
	{
		// The same button means Next on the first two steps and Start on the last.
		if (_step == Step.Mode && _mode != null)
		{
			GoTo(Step.Difficulty);
		}
		else if (_step == Step.Difficulty && CanEnterCharacterStep())
		{
			GoTo(Step.Character);
		}
		else if (_step == Step.Character)
		{
			StartRun(offline: false);
		}
	}

	void Back()
	{
		// From the first step, or while a run is armed, Back closes the screen; otherwise it moves
		// back one step.
		if (_step == Step.Mode || RunContext.Pending != null)
		{
			Close();
		}
		else
		{
			GoTo((Step)((int)_step - 1));
		}
	}

	void StartRun(bool offline)
	{
		PreRunScript menu = PreRunScript.instance;
		// Calls are ignored while the menu is loading a world or a connection is in progress, so
		// repeated presses cannot start twice.
		if (menu == null || _mode == null || _difficulty == null || menu.startedLoading
			|| RunStarter.Connecting)
		{
			return;
		}
		// The preset and the character are applied before the run starts.
		menu.ApplyPreset(_difficulty);
		// SelectCharacter is called only when the menu's choice differs from this screen's.
		if (PreRunScript.characterSelected != _character)
		{
			menu.SelectCharacter(_character);
		}
		_awaitingStart = true;
		RunStarter.Start(_mode.Value, offline);
		// Checked at once in case Start finished without connecting; otherwise Update keeps
		// polling until the connection ends.
		CheckStartOutcome();
	}

	/// <summary>
	/// Watches the outcome of a start once connecting has finished: an armed run or an open
	/// tutorial warning closes the screen, anything else refreshes it.
	/// </summary>
	void CheckStartOutcome()
	{
		if (!_awaitingStart || RunStarter.Connecting)
		{
			return;
		}
		_awaitingStart = false;
		PreRunScript menu = PreRunScript.instance;
		// Once the menu has begun loading, the screen is left as it is.
		if (menu == null || menu.startedLoading)
		{
			return;
		}
		if (RunContext.Pending != null
			|| (menu.tutorialWarning != null && menu.tutorialWarning.activeSelf))
		{
			// The warning keeps its own buttons and takes the screen over.
			Close(instant: true);
		}
		else
		{
			// Any other outcome, such as an error in RunStarter.LastError, stays on screen and
			// shows up in the notes.
			RefreshChrome();
		}
	}

	/// <summary>The vanilla Continue action for a suspended seeded run.</summary>
	void ContinueSuspended()
	{
		PreRunScript menu = PreRunScript.instance;
		if (menu == null || menu.startedLoading)
		{
			return;
		}
		menu.LoadRun();
		// The screen is closed at once only when LoadRun did not start loading.
		if (!menu.startedLoading)
		{
			Close(instant: true);
		}
	}

	void Update()
	{
		// Nothing is polled while closed or fading.
		if (!IsOpen || _busy)
		{
			return;
		}
		PreRunScript menu = PreRunScript.instance;
		if (menu != null && menu.startedLoading)
		{
			return;
		}
		// With the guide showing, Escape only closes the guide; otherwise it acts as Back unless a
		// connection is in progress.
		if (Input.GetKeyDown(KeyCode.Escape) && GuideShown)
		{
			CloseGuide();
		}
		else if (Input.GetKeyDown(KeyCode.Escape) && !RunStarter.Connecting)
		{
			Back();
		}
		CheckStartOutcome();
		// Live texts and the chrome refresh once per second rather than every frame, which also
		// picks up period rollovers and a changed error state.
		if (Time.unscaledTime >= _nextTick)
		{
			_nextTick = Time.unscaledTime + 1f;
			foreach ((TextMeshProUGUI text, Func<string> value) in _live)
			{
				if (text != null)
				{
					text.text = value();
				}
			}
			RefreshChrome();
		}
		foreach ((int index, Graphic graphic) in _charGraphics)
		{
			if (graphic == null)
			{
				continue;
			}
			// Locked portraits fade toward dark grey, the selected one toward white and the others
			// toward mid grey.
			Color target = !CharacterUnlocked(index) ? new Color(0.3f, 0.3f, 0.3f)
				: index == _character ? Color.white : new Color(0.5f, 0.5f, 0.5f);
			// Lerping by 5 times the frame time eases toward the target; at 60 fps each frame
			// covers about 8% of the remaining difference.
			graphic.color = Color.Lerp(graphic.color, target, Time.unscaledDeltaTime * 5f);
		}
	}

	void UpdateSelection(bool snap)
	{
		if (_selection == null)
		{
			return;
		}
		// The key follows the current step; with no choice for the step the key is null, the
		// lookup with "" fails and the frame is hidden.
		string key = _step == Step.Mode && _mode != null ? "mode:" + _mode
			: _step == Step.Difficulty && _difficulty != null ? "difficulty:" + _difficulty
			: _step == Step.Character ? "character:" + _character : null;
		_selectable.TryGetValue(key ?? "", out RectTransform target);
		_selection.Target = target;
		_selection.gameObject.SetActive(target != null);
		if (snap && target != null)
		{
			// Forcing a canvas update first gives the target its laid-out position, so the frame
			// jumps straight to the right place after a rebuild.
			Canvas.ForceUpdateCanvases();
			_selection.Snap();
		}
	}

	void RefreshChrome()
	{
		// An armed run freezes every chip and hides Start until it is cancelled.
		bool locked = RunContext.Pending != null; // Cancel first, then change the choice.
		string[] labels =
		{
			"1  MODE" + (_mode != null ? ":  <color=#ffc300>" + _mode + "</color>" : ""),
			"2  DIFFICULTY" + (_difficulty != null ? ":  <color=#ffc300>"
				+ Difficulty.DisplayName(_difficulty) + "</color>" : ""),
			"3  CHARACTER" + (_step == Step.Character ? ":  <color=#ffc300>" + ShortName(_character) + "</color>" : "")
		};
		for (int i = 0; i < 3; i++)
		{
			_chipTexts[i].text = labels[i];
			_chipTexts[i].color = i == (int)_step && !locked ? Color.white : UiKit.Dim;
			// Chip 0 is always reachable, chip 1 once a mode exists, and chip 2 only under the
			// same rule as CanEnterCharacterStep.
			_chips[i].interactable = !locked && (i == 0 || (i == 1 && _mode != null) || (i == 2 && CanEnterCharacterStep()));
		}
		bool ready = _step == Step.Character && !locked && _mode != null && _difficulty != null;
		_start.gameObject.SetActive(!locked);
		string startBlocker = null;
		if (_step == Step.Mode)
		{
			_start.interactable = _mode != null;
			_startText.text = Loc("next", "Next");
		}
		else if (_step == Step.Difficulty)
		{
			// The difficulty step is only reachable with a mode set, so _mode.Value is safe here.
			bool attemptUsed = _difficulty != null && IsAttemptUsed(_mode.Value, _difficulty);
			_start.interactable = _difficulty != null && !attemptUsed;
			_startText.text = Loc("next", "Next");
			if (attemptUsed)
			{
				startBlocker = "Today's " + Difficulty.DisplayName(_difficulty)
					+ " attempt is used. Its leaderboard stays visible.";
			}
		}
		else if (ready)
		{
			// Besides RunStarter's own checks, starting needs the chosen character to be unlocked.
			bool canStart = RunStarter.CanStart(_mode.Value, _difficulty, out startBlocker)
				&& CharacterUnlocked(_character);
			_start.interactable = canStart;
			_startText.text = RunStarter.Connecting ? "Connecting..." : Loc("startrun", "Start") + " " + _mode;
			if (RunStarter.Connecting)
			{
				// While connecting, the button label shows progress and the blocker note is
				// dropped.
				startBlocker = null;
			}
		}
		_offline.gameObject.SetActive(ready && RunStarter.OfflineOffered && !RunStarter.Connecting);
		_notes.text = Notes(startBlocker);
		RefreshLeaderboard();
	}

	string Notes(string startBlocker)
	{
		StringBuilder notes = new StringBuilder();
		// A run error takes precedence, so at most one red status line is shown before the
		// warnings that follow.
		if (!string.IsNullOrEmpty(RunStarter.LastError))
		{
			notes.AppendLine("<color=#ff6060>" + RunStarter.LastError + "</color>");
		}
		else if (!string.IsNullOrEmpty(startBlocker))
		{
			notes.AppendLine("<color=#ff6060>" + startBlocker + "</color>");
		}
		foreach (string problem in IncompatibleMods.DetectLoaded())
		{
			// With AllowIncompatibleMods set, a detected incompatible mod becomes a warning that
			// the run is not ranked instead of a blocking error.
			notes.AppendLine(Plugin.AllowIncompatibleMods.Value
				? "<color=orange>" + problem + ". Allowed for testing (Debug.AllowIncompatibleMods): not ranked.</color>"
				: "<color=#ff6060>" + problem + ". Disable it to play seeded runs.</color>");
		}
		if (MultiplayerProbe.SessionRunning())
		{
			notes.AppendLine("<color=orange>Multiplayer session: results go to the multiplayer leaderboards. Only the host can start.</color>");
		}
		QolOptions.Enabled(out List<string> modded, out List<string> unranked);
		if (unranked.Count > 0)
		{
			notes.AppendLine("<color=#ff6060>QoL Unknown option "
				+ string.Join(", ", unranked) + " is on: the run will not be ranked.</color>");
		}
		// Each modded option name is cut after the "qol.game." prefix, so every name must start
		// with it.
		if (modded.Count > 0)
		{
			notes.AppendLine("<color=orange>QoL Unknown gameplay options on ("
				+ string.Join(", ", modded.ConvertAll(o => o.Substring("qol.game.".Length))) + "): results go to the Modded leaderboards.</color>");
		}
		if (PreparedModDetector.DetectLoaded().Count > 0)
		{
			notes.AppendLine("<color=#80c0ff>Loadout mod detected: results go to the Prepared category (Modded if other gameplay mods are installed).</color>");
		}
		if (!string.IsNullOrEmpty(Plugin.SeedOverride.Value))
		{
			notes.AppendLine("<color=orange>Debug seed override active.</color>");
		}
		// The save warning appears only on the last step, just before starting.
		if (_step == Step.Character && SaveSystem.HasSave())
		{
			notes.AppendLine("<color=#9a9a9a>Starting a new run replaces your current save.</color>");
		}
		// TrimEnd removes the newline left by the last AppendLine.
		return notes.ToString().TrimEnd();
	}

	void RefreshLeaderboard()
	{
		// Before any choice, the board shows the Daily "normal" slice.
		RunMode mode = _mode ?? RunMode.Daily;
		string difficulty = _difficulty ?? "normal";
		SeedPeriod period = SeedSchedule.Current(mode);
		string key = period.Id + "/" + difficulty;
		// Reloads only when the period or difficulty changes, so the one-second tick stays cheap
		// while still catching a new period.
		if (key == _leaderboardKey)
		{
			return;
		}
		_leaderboardKey = key;
		_lbTitle.text = $"{mode} {period.Id}\n{Difficulty.DisplayName(difficulty)}";
		_board.Show(mode, period.Id, difficulty);
	}

	/// <summary>One tappable card: the whole card is the vanilla panel.</summary>
	Button Card(Transform parent, string name, Action onClick, out RectTransform body)
	{
		Button card = UiKit.Panel(parent, name, onClick, out _);
		// The body is inset 26 units top and bottom and 22 units at the sides, and its vertical
		// layout stacks the lines added to it with 8 units between them.
		body = UiKit.Stretch(UiKit.Rect("Body", card.transform), 26f, 26f, 22f, 22f);
		VerticalLayoutGroup vlg = body.gameObject.AddComponent<VerticalLayoutGroup>();
		vlg.childControlWidth = true;
		vlg.childControlHeight = true;
		vlg.childForceExpandHeight = false;
		vlg.childForceExpandWidth = true;
		vlg.spacing = 8f;
		return card;
	}

	static TextMeshProUGUI Line(Transform parent, string text, float size, Color color)
	{
		return UiKit.Text(parent, "Line", text, size, TextAlignmentOptions.TopLeft, color);
	}

	TextMeshProUGUI Live(TextMeshProUGUI text, Func<string> value)
	{
		// The text is filled in at once, so it shows a value before the first tick.
		text.text = value();
		_live.Add((text, value));
		return text;
	}

	static bool IsAttemptUsed(RunMode mode, string difficulty)
	{
		// Only Daily runs have a limit, and the IgnoreAttemptLimit setting lifts it; Weekly never
		// counts as used.
		return mode == RunMode.Daily && !Plugin.IgnoreAttemptLimit.Value
			&& RunStorage.HasAttempted(SeedSchedule.Current(RunMode.Daily).Id, difficulty);
	}

	static bool CharacterUnlocked(int i)
	{
		// Character 0 is always available; character i unlocks once the PlayerPrefs key for i - 1
		// holds a positive value, so index 2 reads "wonchar1".
		return i == 0 || PlayerPrefs.GetInt("wonchar" + (i - 1)) > 0;
	}

	/// <summary>The vanilla outcome words.</summary>
	static string OutcomeName(RunOutcome outcome)
	{
		// Any outcome not listed reads as "In progress".
		return outcome switch
		{
			RunOutcome.Death => "Died",
			RunOutcome.EndingResolved => "<color=#ffc300>Resolved</color>",
			RunOutcome.EndingEscape => "<color=#ffc300>Escaped</color>",
			RunOutcome.EndingMerc => "<color=#ffc300>Merc ending</color>",
			RunOutcome.Abandoned => "Abandoned",
			_ => "In progress"
		};
	}

	static string FormatLeft(TimeSpan t)
	{
		// A negative span is clamped to zero, so a period that has just ended shows 00:00:00.
		if (t < TimeSpan.Zero)
		{
			t = TimeSpan.Zero;
		}
		// One day or more adds a day count: 1 day 2 h 3 m 4 s gives "1d 02:03:04", while 5 hours
		// gives "05:00:00".
		return t.TotalDays >= 1 ? $"{(int)t.TotalDays}d {t.Hours:00}:{t.Minutes:00}:{t.Seconds:00}"
			: $"{t.Hours:00}:{t.Minutes:00}:{t.Seconds:00}";
	}

	/// <summary>A UI.Text key from the global locale, falling back when unavailable.</summary>
	static string Loc(string key, string fallback)
	{
		try
		{
			string text = Locale.GetOther(key);
			// An empty result, or the key echoed back, counts as missing and yields the fallback.
			return string.IsNullOrEmpty(text) || text == key ? fallback : text;
		}
		catch (Exception)
		{
			// A locale that throws, for example before it is loaded, also yields the fallback.
			return fallback;
		}
	}
}
