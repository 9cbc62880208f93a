/*
 * Builds and drives a leaderboard view inside a given area: a Solo/Multiplayer switch, three
 * category tabs, twelve reusable rows, a status line, a run-details overlay and a local "your
 * runs" summary. Show sets the period and difficulty. Refresh turns the selection into a key,
 * skips the fetch when the key is unchanged unless forced, and sends a GET whose callback fills
 * the rows through SetRows. Clicking a row hides the rows and opens the overlay, whose run is
 * fetched once per id into a static cache; clicking the overlay closes it and redraws the stored
 * entries. Build must run before Show, Update or any click, since they all use the widgets it
 * creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DailySeeds.Core;
using DailySeeds.Integrity;
using DailySeeds.Net;
using DailySeeds.Run;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DailySeeds.UI
{
    // Leaderboard view: the Solo/Multiplayer toggle plus the lists (Vanilla /
    // Prepared / Modded) for the selected period and difficulty. Refreshes every 60
    // seconds while shown and on changes; each row can open that player's run.
    internal sealed class LeaderboardPanel : MonoBehaviour
    {
        /// <summary>
        /// MaxRows sets both the number of row widgets and the limit sent to the server, so at most
        /// twelve entries are ever shown.
        /// </summary>
        private const int MaxRows = 12;
        private const float RowHeight = 46f;
        private const float RefreshSeconds = 60f;
        /// <summary>
        /// Rows start 96 units below the top, under the play toggle (0 to 40) and tabs (48 to 86).
        /// Row i spans 96 + 46i to 96 + 46(i+1), so row 0 covers 96 to 142 and row 11 ends at 648.
        /// </summary>
        private const float RowsTop = 96f;

        /// <summary>
        /// Display name plus the category string sent in the query; _tab indexes this array.
        /// </summary>
        private static readonly (string Name, string Category)[] Tabs =
        {
            ("Vanilla", "vanilla"),
            ("Prepared", "prepared"),
            ("Modded", "modded"),
        };

        /// <summary>
        /// Static, so cached avatars and run details outlive this panel and are shared by every
        /// instance; nothing evicts them.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Avatars = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, JObject> Details = new Dictionary<string, JObject>();
        /// <summary>
        /// The avatar url each row image shows now, so a late download for a row's previous
        /// player is not shown; and the downloads still running, released when the panel goes.
        /// </summary>
        private readonly Dictionary<RawImage, string> _avatarUrls = new Dictionary<RawImage, string>();
        private readonly HashSet<UnityWebRequest> _avatarLoads = new HashSet<UnityWebRequest>();

        private readonly Button[] _tabs = new Button[Tabs.Length];
        private readonly TMP_Text[] _tabTexts = new TMP_Text[Tabs.Length];
        private readonly Button[] _play = new Button[2];
        private readonly TMP_Text[] _playTexts = new TMP_Text[2];
        /// <summary>
        /// Starts on Multiplayer when MultiplayerProbe.TogetherInstalled is true at construction,
        /// otherwise on Solo.
        /// </summary>
        private bool _multiplayer = MultiplayerProbe.TogetherInstalled;
        private readonly List<(RectTransform Root, RawImage Avatar, TMP_Text Rank, TMP_Text Name, TMP_Text Stats)>
            _rows = new List<(RectTransform, RawImage, TMP_Text, TMP_Text, TMP_Text)>();
        /// <summary>
        /// Run id and rank text per row slot, filled by SetRows and read by OpenDetails; a null id
        /// makes that row's click do nothing.
        /// </summary>
        private readonly string[] _rowIds = new string[MaxRows];
        private readonly string[] _rowRanks = new string[MaxRows];
        private TMP_Text _status;
        private TMP_Text _mine;
        /// <summary>
        /// Last entries handed to SetRows, kept so CloseDetails can redraw the rows without
        /// refetching.
        /// </summary>
        private JArray _entries;

        private Button _details;
        private TMP_Text _detailsText;
        /// <summary>
        /// Id of the run whose details are open, or null; while set, SetRows keeps every row hidden
        /// and replies for other runs are ignored.
        /// </summary>
        private string _detailsId;

        private int _tab;
        private RunMode _mode;
        private string _periodId;
        private string _difficulty;
        /// <summary>
        /// Key of the selection last fetched; null after Invalidate, so the next Show fetches
        /// again.
        /// </summary>
        private string _shownKey;
        /// <summary>
        /// Unscaled time of the last fetch; Update refetches once more than 60 seconds have passed
        /// since it.
        /// </summary>
        private float _fetchedAt = -999f;
        /// <summary>
        /// Bumped for each leaderboard request; a reply whose captured number no longer matches is
        /// dropped, so only the newest request fills the rows.
        /// </summary>
        private int _request;

        public void Build(RectTransform area)
        {
            // The play toggle takes the top 40 units, split into halves with a 3-unit gap on each
            // inner side.
            var toggle = UiKit.Rect("Play", area);
            toggle.anchorMin = new Vector2(0f, 1f);
            toggle.anchorMax = new Vector2(1f, 1f);
            toggle.pivot = new Vector2(0.5f, 1f);
            toggle.offsetMin = new Vector2(0f, -40f);
            toggle.offsetMax = Vector2.zero;
            string[] playNames = { "Solo", "Multiplayer" };
            for (var i = 0; i < 2; i++)
            {
                var mp = i == 1;
                _play[i] = UiKit.Panel(toggle, "Play" + i, () => SelectPlay(mp), out _);
                // Button i spans i/2 to (i+1)/2 of the width: Solo 0 to 0.5, Multiplayer 0.5 to 1.
                UiKit.Anchor(_play[i].transform as RectTransform, i / 2f, 0f, (i + 1) / 2f, 1f);
                (_play[i].transform as RectTransform).offsetMin = new Vector2(i == 0 ? 0f : 3f, 0f);
                (_play[i].transform as RectTransform).offsetMax = new Vector2(i == 1 ? 0f : -3f, 0f);
                _playTexts[i] = UiKit.FitText(_play[i].transform, "Label", playNames[i], 20f);
                UiKit.Stretch(_playTexts[i].rectTransform, 4f, 4f, 2f, 2f);
            }
            // Tabs sit 48 to 86 units below the top, each a third of the width with the same inner
            // 3-unit gaps.
            var tabWidget = UiKit.Rect("Tabs", area);
            tabWidget.anchorMin = new Vector2(0f, 1f);
            tabWidget.anchorMax = new Vector2(1f, 1f);
            tabWidget.pivot = new Vector2(0.5f, 1f);
            tabWidget.offsetMin = new Vector2(0f, -86f);
            tabWidget.offsetMax = new Vector2(0f, -48f);
            for (var i = 0; i < Tabs.Length; i++)
            {
                // A for-loop variable is shared across iterations, so this copy lets each handler
                // select its own tab instead of the final value.
                var index = i;
                _tabs[i] = UiKit.Panel(tabWidget, "Tab" + i, () => SelectTab(index), out _);
                UiKit.Anchor(_tabs[i].transform as RectTransform, i / (float)Tabs.Length, 0f, (i + 1) / (float)Tabs.Length, 1f);
                (_tabs[i].transform as RectTransform).offsetMin = new Vector2(i == 0 ? 0f : 3f, 0f);
                (_tabs[i].transform as RectTransform).offsetMax = new Vector2(i == Tabs.Length - 1 ? 0f : -3f, 0f);
                _tabTexts[i] = UiKit.FitText(_tabs[i].transform, "Label", Tabs[i].Name, 18f);
                UiKit.Stretch(_tabTexts[i].rectTransform, 4f, 4f, 2f, 2f);
            }

            for (var i = 0; i < MaxRows; i++)
            {
                var index = i;
                // Each row is a button that opens its slot's run; rows start hidden and SetRows
                // shows only filled ones.
                var rowButton = UiKit.Panel(area, "Row" + i, () => OpenDetails(index), out _);
                rowButton.gameObject.SetActive(false);
                var rowColors = rowButton.colors;
                // Nearly transparent, and the selected colour is set equal to it so a clicked row
                // does not stay tinted.
                rowColors.normalColor = new Color(0.32f, 0.32f, 0.36f, 0.08f);
                rowColors.selectedColor = rowColors.normalColor;
                rowButton.colors = rowColors;
                var row = (RectTransform)rowButton.transform;
                row.anchorMin = new Vector2(0f, 1f);
                row.anchorMax = new Vector2(1f, 1f);
                row.pivot = new Vector2(0.5f, 1f);
                // offsetMin is the bottom edge and offsetMax the top, both measured down from the
                // top anchor.
                row.offsetMin = new Vector2(0f, -(RowsTop + (i + 1) * RowHeight));
                row.offsetMax = new Vector2(0f, -(RowsTop + i * RowHeight));

                // Rank fills the left 34 units, right-aligned; the 38-unit avatar starts at 42;
                // name and stats start at 88, name in the upper half and stats in the lower.
                var rank = UiKit.FitText(row, "Rank", "", 20f, TextAlignmentOptions.MidlineRight, UiKit.Gold);
                UiKit.Anchor(rank.rectTransform, 0f, 0f, 0f, 1f);
                rank.rectTransform.offsetMax = new Vector2(34f, 0f);
                var avatarBox = UiKit.Place(UiKit.Rect("Avatar", row),
                    new Vector2(0f, 0.5f), new Vector2(42f, 0f), new Vector2(38f, 38f));
                avatarBox.pivot = new Vector2(0f, 0.5f);
                var avatar = avatarBox.gameObject.AddComponent<RawImage>();
                // Without raycasts the avatar does not block clicks meant for the row button.
                avatar.raycastTarget = false;
                var name = UiKit.FitText(row, "Name", "", 20f, TextAlignmentOptions.TopLeft);
                UiKit.Stretch(name.rectTransform, 88f, 0f, 2f, 20.7f);
                var stats = UiKit.FitText(row, "Stats", "", 16f, TextAlignmentOptions.BottomLeft, UiKit.Dim);
                UiKit.Stretch(stats.rectTransform, 88f, 0f, 23f, 4f);
                row.gameObject.SetActive(false);
                _rows.Add((row, avatar, rank, name, stats));
            }

            // Status text uses the band from 96 to 180 below the top, the same place as the first
            // rows.
            _status = UiKit.Text(area, "Status", "", 20f, TextAlignmentOptions.TopLeft, UiKit.Dim);
            _status.rectTransform.anchorMin = new Vector2(0f, 1f);
            _status.rectTransform.anchorMax = new Vector2(1f, 1f);
            _status.rectTransform.pivot = new Vector2(0.5f, 1f);
            _status.rectTransform.offsetMin = new Vector2(0f, -180f);
            _status.rectTransform.offsetMax = new Vector2(0f, -96f);

            // The overlay is itself a button whose click closes it; it covers the row region from
            // 96 below the top down to 196 above the bottom, leaving the 190-unit "your runs"
            // block visible.
            _details = UiKit.Panel(area, "Details", CloseDetails, out _);
            var detailsRect = (RectTransform)_details.transform;
            detailsRect.anchorMin = Vector2.zero;
            detailsRect.anchorMax = Vector2.one;
            detailsRect.offsetMin = new Vector2(0f, 196f);
            detailsRect.offsetMax = new Vector2(0f, -96f);
            _detailsText = UiKit.FitText(_details.transform, "Text", "", 18f);
            UiKit.Stretch(_detailsText.rectTransform, 12f, 12f, 10f, 10f);
            _details.gameObject.SetActive(false);
            _mine = UiKit.Text(area, "Mine", "", 18f);
            _mine.rectTransform.anchorMin = new Vector2(0f, 0f);
            _mine.rectTransform.anchorMax = new Vector2(1f, 0f);
            _mine.rectTransform.pivot = new Vector2(0.5f, 0f);
            _mine.rectTransform.offsetMin = Vector2.zero;
            _mine.rectTransform.offsetMax = new Vector2(0f, 190f);
        }

        // Set the list's period (anything that changes invalidates it).
        public void Show(RunMode mode, string periodId, string difficulty)
        {
            _mode = mode;
            _periodId = periodId;
            _difficulty = difficulty;
            // Not forced: if the resulting key matches the one shown, only the highlight colours
            // change and nothing is fetched.
            Refresh(force: false);
        }

        public void Invalidate()
        {
            // With the key cleared, the next Refresh fetches and also closes any open details.
            _shownKey = null;
        }

        private void SelectTab(int index)
        {
            _tab = index;
            // Forced, so reselecting the current tab refetches too.
            Refresh(force: true);
        }

        private void SelectPlay(bool multiplayer)
        {
            _multiplayer = multiplayer;
            Refresh(force: true);
        }

        private void Update()
        {
            // Runs only after Show has set a period, and forced so an unchanged key is still
            // refetched.
            if (_periodId != null && Time.unscaledTime - _fetchedAt > RefreshSeconds)
                Refresh(force: true);
        }

        private void Refresh(bool force)
        {
            if (_periodId == null)
                return;
            // The key combines the play toggle, period, tab index and difficulty; _mode is not
            // part of it.
            var key = $"{_multiplayer}/{_periodId}/{_tab}/{_difficulty}";
            for (var i = 0; i < _tabs.Length; i++)
                _tabTexts[i].color = i == _tab ? UiKit.Gold : UiKit.Dim;
            for (var i = 0; i < 2; i++)
                _playTexts[i].color = i == 1 == _multiplayer ? UiKit.Gold : UiKit.Dim;
            // Colours are set before this return so they follow the selection even when nothing is
            // fetched.
            if (!force && key == _shownKey)
                return;
            // A changed selection closes open details; a forced refresh of the same key, such as
            // the 60-second one, leaves them open.
            if (key != _shownKey)
                CloseDetails();
            _shownKey = key;
            // Stamped when sending, so a failed or slow request also waits the full 60 seconds
            // before the next timed refresh.
            _fetchedAt = Time.unscaledTime;
            // The local summary is rebuilt on every fetch, whether or not the server is enabled.
            ShowMine();
            if (!ServerClient.Enabled || ServerClient.Instance == null)
            {
                SetRows(null);
                _status.text = "Server disabled in the config (Server.Enabled).";
                return;
            }
            _status.text = "Loading...";
            var category = Tabs[_tab].Category;
            // Captured by the callback to recognise replies that a newer request has superseded.
            var request = ++_request;
            // The period is URL-escaped; limit asks for at most MaxRows entries.
            var path = $"/v1/leaderboard?multiplayer={(_multiplayer ? 1 : 0)}&period={Uri.EscapeDataString(_periodId)}&category={category}"
                       + $"&difficulty={_difficulty}&limit={MaxRows}";
            ServerClient.Instance.Get(path, res =>
            {
                // Drops replies to older requests and replies arriving after the panel was
                // destroyed, using Unity's overloaded null check.
                if (request != _request || this == null)
                    return;
                if (!res.Ok)
                {
                    SetRows(null);
                    _status.text = res.Unreachable ? "Leaderboard server unreachable." : $"Leaderboard error: {res.Message}";
                    return;
                }
                // A missing or non-array entries field becomes null, which SetRows treats as an
                // empty list.
                var entries = res.Body["entries"] as JArray;
                SetRows(entries);
                var final = res.Body.Value<bool?>("final") ?? false;
                // Game-update versions this period has leaderboard data for; say which one is shown.
                var parts = res.Body["parts"] as JArray;
                // Example: parts [3, 5] with generation 5 gives IndexOf 1, shown as part 2 of 2.
                var partLabel = parts != null && parts.Count > 1
                    ? $"Game updated this period: part {parts.Values<int>().ToList().IndexOf(res.Body.Value<int>("generation")) + 1} of {parts.Count}. "
                    : "";
                // With entries present and not final, the status is only the part label or empty.
                _status.text = partLabel + (entries == null || entries.Count == 0
                    ? "No ranked runs yet. Be the first."
                    : final
                    ? "Final results."
                    : "");
            });
        }

        private void SetRows(JArray entries)
        {
            // Stored even when null, so CloseDetails redraws exactly this state.
            _entries = entries;
            for (var i = 0; i < _rows.Count; i++)
            {
                var (row, avatar, rank, name, stats) = _rows[i];
                // Slots past the end of entries get a null id and stay hidden.
                var entry = entries != null && i < entries.Count ? entries[i] : null;
                _rowIds[i] = entry?.Value<string>("id");
                // Rows stay hidden while the overlay is open; CloseDetails calls back here to show
                // them again.
                row.gameObject.SetActive(entry != null && _detailsId == null);
                if (entry == null)
                    continue;
                rank.text = $"#{entry.Value<int>("rank")}";
                _rowRanks[i] = rank.text;
                name.text = entry.Value<string>("persona") ?? "Player";
                // Missing gameTime shows as 00:00:00. The hh format shows hours within a day, so
                // 3725 seconds renders as 01:02:05.
                var gameTime = entry.Value<int?>("gameTime") ?? 0;
                stats.text = $"<color=#ffc300>{entry.Value<int>("score")}</color>  {entry.Value<int>("maxDepth")} m  "
                             + $"{TimeSpan.FromSeconds(gameTime):hh\\:mm\\:ss}  {OutcomeShort(entry.Value<string>("outcome"))}";
                // Called for every filled row; SetAvatar resets the image first, so the previous
                // player's avatar never lingers.
                SetAvatar(avatar, entry.Value<string>("avatar"));
            }
        }

        // Open the selected player's run in the panel (cached per run id).
        private void OpenDetails(int index)
        {
            // Empty slots have a null id, so clicking them does nothing; the same holds when there
            // is no server client.
            var id = _rowIds[index];
            if (string.IsNullOrEmpty(id) || ServerClient.Instance == null)
                return;
            _detailsId = id;
            foreach (var row in _rows)
                row.Root.gameObject.SetActive(false);
            _details.gameObject.SetActive(true);
            // Rank is read now from the slot, since the list may be redrawn before the reply
            // arrives.
            var rank = _rowRanks[index];
            // Cached runs show at once; entries are added only on success, so a failed load is
            // retried on the next click.
            if (Details.TryGetValue(id, out var cached))
            {
                _detailsText.text = DetailsText(cached, rank);
                return;
            }
            _detailsText.text = "Loading...";
            ServerClient.Instance.Get("/v1/runs/" + id, res =>
            {
                // Ignores the reply if the panel is gone or the overlay was closed or switched to
                // another run meanwhile.
                if (this == null || _detailsId != id)
                    return;
                if (!res.Ok)
                {
                    _detailsText.text = (res.Unreachable ? "Leaderboard server unreachable."
                                                         : $"Could not load the run: {res.Message}")
                                        + "\n<color=#9a9a9a>Click to close.</color>";
                    return;
                }
                Details[id] = res.Body;
                _detailsText.text = DetailsText(res.Body, rank);
            });
        }

        private void CloseDetails()
        {
            // Does nothing when no overlay is open, so Refresh can call it freely.
            if (_detailsId == null)
                return;
            _detailsId = null;
            _details.gameObject.SetActive(false);
            // Redraws from the stored entries now that _detailsId is null, which shows the rows
            // again and reapplies each avatar.
            SetRows(_entries);
        }

        /// <summary>
        /// Formats a run as rich text: rank and persona, the score line, mods with version and
        /// category tag, modded options, then layer reach times. Persona, mod names and versions
        /// are wrapped in noparse so any tags in them show literally.
        /// </summary>
        private static string DetailsText(JObject d, string rank)
        {
            var b = new StringBuilder();
            b.Append($"<color=#ffc300>{rank}</color> <noparse>{d.Value<string>("persona")}</noparse>   "
                     + $"<color=#9a9a9a><size=80%>click to close</size></color>\n");
            b.Append($"<color=#ffc300>{d.Value<int>("score")}</color>  {d.Value<int>("maxDepth")} m  "
                     + $"{TimeSpan.FromSeconds(d.Value<int>("gameTime")):hh\\:mm\\:ss}  {OutcomeShort(d.Value<string>("outcome"))}\n\n");
            b.Append("<color=#ffc300>MODS</color>\n");
            var mods = d["mods"] as JArray;
            if (mods == null || mods.Count == 0)
                b.Append("<color=#9a9a9a>none</color>\n");
            else
                foreach (var mod in mods)
                {
                    b.Append("<noparse>").Append(mod.Value<string>("name")).Append("</noparse>");
                    var version = mod.Value<string>("version");
                    if (!string.IsNullOrEmpty(version))
                        b.Append(" <color=#9a9a9a><noparse>").Append(version).Append("</noparse></color>");
                    b.Append(ModTag(mod.Value<string>("category"))).Append('\n');
                }
            var options = d["moddedOptions"] as JArray;
            if (options != null && options.Count > 0)
                b.Append("<color=orange>QoL gameplay options: ")
                    .Append(string.Join(", ", options.Values<string>()
                        .Select(o => o.StartsWith("qol.game.", StringComparison.Ordinal) ? o.Substring(9) : o)))
                    .Append("</color>\n");
            var layers = d["layers"] as JArray;
            if (layers != null && layers.Count > 0)
            {
                b.Append("\n<color=#ffc300>LAYERS</color>  <color=#9a9a9a><size=80%>reached at</size></color>\n");
                var perLine = 0;
                foreach (var layer in layers)
                {
                    // biome is shown one-based, so biome 0 is listed as 1.
                    b.Append($"{layer.Value<int>("biome") + 1}: {TimeSpan.FromSeconds(layer.Value<int>("gameTime")):hh\\:mm\\:ss}");
                    // Four layers per line: a newline after the 4th, 8th and so on, otherwise a
                    // 4-space gap.
                    b.Append(++perLine % 4 == 0 ? "\n" : "    ");
                }
            }
            // TrimEnd drops the trailing newline or gap left by the last section.
            return b.ToString().TrimEnd();
        }

        /// <summary>
        /// Null or unrecognised categories get no tag.
        /// </summary>
        private static string ModTag(string category)
        {
            return category switch
            {
                "prepared" => "  <color=#80c0ff><size=80%>Prepared</size></color>",
                "modded" => "  <color=orange><size=80%>Modded</size></color>",
                "banned" => "  <color=#ff6060><size=80%>Banned</size></color>",
                "unknown" => "  <color=#9a9a9a><size=80%>not reviewed</size></color>",
                _ => "",
            };
        }

        // Fetch a player's avatar once and keep it (per url).
        private void SetAvatar(RawImage img, string url)
        {
            // Reset to a faint placeholder first, so a row reused for another player never shows
            // the old texture.
            img.texture = null;
            img.color = new Color(1f, 1f, 1f, 0.15f);
            // Recorded even for empty or rejected urls, so a download still running for this
            // image's previous url is not applied.
            _avatarUrls[img] = url;
            // Only https urls are fetched; anything else keeps the placeholder.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.Ordinal))
                return;
            if (Avatars.TryGetValue(url, out var cached))
            {
                img.texture = cached;
                img.color = Color.white;
                return;
            }
            // The coroutine runs on this panel, so it stops if the panel's object is destroyed or
            // deactivated.
            StartCoroutine(LoadAvatar(img, url));
        }

        private IEnumerator LoadAvatar(RawImage img, string url)
        {
            // Disposed on every exit of the coroutine, including the yield breaks; a coroutine
            // stopped while waiting leaves it to OnDestroy.
            using var req = UnityWebRequestTexture.GetTexture(url);
            // Gives up after 10 seconds.
            req.timeout = 10;
            // Tracked while in flight so OnDestroy can dispose it if the coroutine never resumes.
            _avatarLoads.Add(req);
            yield return req.SendWebRequest();
            _avatarLoads.Remove(req);
            if (req.result != UnityWebRequest.Result.Success)
                yield break;
            var tex = DownloadHandlerTexture.GetContent(req);
            if (tex == null)
                yield break;
            // Cached even when the row has moved on, so a later SetAvatar for this url uses it
            // directly.
            Avatars[url] = tex;
            // Unity's null check: the row image may have been destroyed while downloading, or
            // reused meanwhile for another player.
            if (img != null && _avatarUrls[img] == url)
            {
                img.texture = tex;
                img.color = Color.white;
            }
        }

        private void OnDestroy()
        {
            // Only requests still in flight remain here; finished ones were removed and disposed
            // by the using.
            foreach (var req in _avatarLoads)
                req.Dispose();
        }

        private void ShowMine()
        {
            var b = new StringBuilder("<color=#ffc300>YOUR RUNS</color>\n");
            // Local results for the current period and difficulty.
            var results = RunStorage.ListResults(_periodId, _difficulty);
            if (results.Count == 0)
                b.Append("<color=#9a9a9a>No runs yet.</color>");
            var n = 0;
            foreach (var r in results)
            {
                // n counts iterations, and the fifth one breaks, so at most four runs are listed.
                if (n++ == 4)
                    break;
                string status;
                // Checked in order: offline or never registered, waiting for a server result,
                // ranked with its score, then unranked with the server's reasons.
                if (r.Offline || r.ServerRunId == null)
                    status = "<color=#9a9a9a>offline</color>";
                else if (r.Server == null)
                    status = "<color=#9a9a9a>sending...</color>";
                else if (r.Server.Ranked)
                    status = $"<color=#ffc300>{r.Server.Score}</color>";
                else
                    status = $"<color=#ff6060>unranked</color> <size=80%>{string.Join(", ", r.Server.Reasons)}</size>";
                // Depth is formatted with no decimals.
                b.Append($"{status}  {r.MaxDescentDepthMeters:0} m  {TimeSpan.FromSeconds(r.GameTime):hh\\:mm\\:ss}  {OutcomeShort(r.Outcome.ToString())}\n");
            }
            _mine.text = b.ToString();
        }

        private static string OutcomeShort(string outcome)
        {
            // Null or unknown outcomes show nothing.
            return outcome switch
            {
                "Death" => "died",
                "EndingResolved" => "<color=#ffc300>resolved</color>",
                "EndingEscape" => "<color=#ffc300>escaped</color>",
                "EndingMerc" => "<color=#ffc300>merc</color>",
                "Abandoned" => "left",
                _ => "",
            };
        }
    }
}
