// Stands in for the leaderboard server: the /v1 calls the plug-in makes (run start, cancel, layer,
// finish, leaderboard, run details), answered from runs kept in memory.
// Usage: DailySeeds.Server <port> [--min-mod-version V] [--game-version V]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DailySeeds.Server
{
    // The message shapes read from the plug-in; System.Text.Json fills the fields.
#pragma warning disable CS0649
    internal sealed class PluginIn
    {
        public string Guid, Name, Version;
    }

    internal sealed class StartIn
    {
        public string Ticket, Mode, Difficulty, ModVersion, GameVersion;
        public int Determinism;
        public bool Multiplayer;
        public List<PluginIn> Plugins = new List<PluginIn>();
        public List<string> ModdedOptions = new List<string>();
    }

    internal sealed class IntegrityIn
    {
        public List<PluginIn> Plugins = new List<PluginIn>();
        public List<string> ModdedOptions = new List<string>(), UnrankedOptions = new List<string>();
        public bool CheatsUsed, CheatsActiveAtStart, HostedMultiplayer, MultiplayerDetected, ModsChangedOnResume, ResumedAfterPeriodEnd,
            RunSettingsModified, SaveRestoreSuspected, SeedOverriddenByMod;
    }

    internal sealed class RecordIn
    {
        public string Outcome, Subcategory;
        public double GameTime, MaxDepthMeters, MaxDescentDepthMeters;
        public int DeepestBiome;
        public List<string> PreparedMods = new List<string>();
        public IntegrityIn Integrity = new IntegrityIn();
    }
#pragma warning restore CS0649

    internal sealed class Run
    {
        public string Id, Token, SteamId, Persona, Mode, PeriodId, Difficulty, AttemptKey;
        public int Determinism;
        public bool Multiplayer, Cancelled, Finished, Replayed;
        public List<PluginIn> Plugins;
        public List<string> ModdedOptions;
        public List<JsonObject> Layers = new List<JsonObject>();
        public DateTime FinishedUtc;
        public long Score;
        public string Category, Subcategory, Outcome;
        public bool Ranked;
        public int MaxDepth, GameTime;
    }

    internal sealed class ApiError : Exception
    {
        public readonly int Status;
        public readonly string Code;

        public ApiError(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    internal static class Program
    {
        static readonly string[] Difficulties = { "normal", "relaxed", "paradise", "desolate", "unchipped", "endless" };
        static readonly string[] PreparedGuids =
        {
            "com.casprepared.loadout", "com.casprepared.standalone", "exampleauthor.casualtiesunknown.starterkits",
        };
        static readonly string[] SafeGuids = { "org.bepinex.plugins.qol_unknown", "CasualtiesMP", "cucorelib" };
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true };
        static readonly JsonSerializerOptions Output = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static readonly Dictionary<string, Run> Runs = new Dictionary<string, Run>();
        static readonly HashSet<string> Attempts = new HashSet<string>();
        static readonly string Salt = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        static Version _minModVersion = new Version(0, 2, 1);
        static string _gameVersion = "1.0.0";

        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: DailySeeds.Server <port> [--min-mod-version V] [--game-version V]");
                return 2;
            }
            for (var i = 1; i < args.Length; i++)
            {
                if (args[i] == "--min-mod-version" && i + 1 < args.Length) _minModVersion = Version.Parse(args[++i]);
                else if (args[i] == "--game-version" && i + 1 < args.Length) _gameVersion = args[++i];
            }

            var prefix = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);

            while (true)
                Serve(listener.GetContext());
        }

        // One request at a time, so the in-memory state needs no locks.
        static void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            int status = 200;
            JsonNode answer;
            string code = null;
            try
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                answer = Route(req.HttpMethod, req.Url.AbsolutePath.TrimEnd('/'), req.QueryString, body);
            }
            catch (ApiError e)
            {
                status = e.Status;
                code = e.Code;
                answer = new JsonObject { ["error"] = e.Code, ["message"] = e.Message };
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is FormatException || e is ArgumentException)
            {
                status = 400;
                code = "bad_request";
                answer = new JsonObject { ["error"] = code, ["message"] = "Bad JSON: " + e.Message };
            }
            Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} -> {status}{(code != null ? " " + code : "")}");
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString(Output));
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException) { }
        }

        static JsonNode Route(string method, string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (method == "POST" && path == "/v1/runs/start")
                return Start(Read<StartIn>(body));
            if (method == "GET" && path == "/v1/leaderboard")
                return Leaderboard(query);
            if (parts.Length == 3 && parts[0] == "v1" && parts[1] == "runs" && method == "GET")
                return Details(Find(parts[2]));
            if (parts.Length == 4 && parts[0] == "v1" && parts[1] == "runs" && method == "POST")
            {
                switch (parts[3])
                {
                    case "cancel": return Cancel(Open(parts[2], body, out _));
                    case "layer":
                        var run = Open(parts[2], body, out var layer);
                        return Layer(run, layer);
                    case "finish":
                        var finished = Open(parts[2], body, out var msg);
                        return Finish(finished, msg["record"].Deserialize<RecordIn>(Json) ?? throw new JsonException("no record"));
                }
            }
            throw new ApiError(404, "not_found", "No such call: " + method + " " + path);
        }

        static T Read<T>(string body) where T : class
        {
            return JsonSerializer.Deserialize<T>(body, Json) ?? throw new JsonException("empty body");
        }

        static Run Find(string id)
        {
            return Runs.TryGetValue(id, out var run) ? run : throw new ApiError(404, "not_found", "Unknown run " + id);
        }

        // A run a message may still change: known, right token, neither finished nor cancelled.
        static Run Open(string id, string body, out JsonObject message)
        {
            message = JsonNode.Parse(body) as JsonObject ?? throw new JsonException("not a JSON object");
            var run = Find(id);
            if ((string)message["token"] != run.Token)
                throw new ApiError(403, "bad_token", "Wrong token for run " + id);
            if (run.Finished || run.Cancelled)
                throw new ApiError(409, "already_finished", "Run " + id + " is already " + (run.Finished ? "finished" : "cancelled"));
            return run;
        }

        static JsonNode Start(StartIn s)
        {
            var (steamId, persona) = ReadTicket(s.Ticket);
            if (s.Mode != "Daily" && s.Mode != "Weekly")
                throw new ApiError(400, "bad_request", "Unknown mode " + s.Mode);
            if (Array.IndexOf(Difficulties, s.Difficulty) < 0)
                throw new ApiError(400, "bad_request", "Unknown difficulty " + s.Difficulty);
            if (s.GameVersion != _gameVersion)
                throw new ApiError(426, "outdated_game", $"The leaderboard wants game version {_gameVersion} (you have {s.GameVersion}).");
            if (!Version.TryParse(s.ModVersion, out var mod) || mod < _minModVersion)
                throw new ApiError(426, "outdated_mod", $"The leaderboard wants Daily Seeds {_minModVersion} or newer (you have {s.ModVersion}).");

            var now = DateTime.UtcNow;
            var periodId = s.Mode == "Daily"
                ? now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : $"{ISOWeek.GetYear(now)}-W{ISOWeek.GetWeekOfYear(now):D2}";
            string attemptKey = null;
            if (s.Mode == "Daily")
            {
                attemptKey = $"{steamId}|{periodId}|{s.Difficulty}|{s.Multiplayer}";
                if (!Attempts.Add(attemptKey))
                    throw new ApiError(409, "attempt_used", "Today's attempt on this difficulty is already used.");
            }
            var run = new Run
            {
                Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
                Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                SteamId = steamId,
                Persona = persona,
                Mode = s.Mode,
                PeriodId = periodId,
                Difficulty = s.Difficulty,
                Determinism = s.Determinism,
                Multiplayer = s.Multiplayer,
                AttemptKey = attemptKey,
                Plugins = s.Plugins ?? new List<PluginIn>(),
                ModdedOptions = s.ModdedOptions ?? new List<string>(),
            };
            Runs[run.Id] = run;
            var seed = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes($"{Salt}|{periodId}|{s.Difficulty}|{(s.Multiplayer ? "mp" : "solo")}")));
            return new JsonObject
            {
                ["runId"] = run.Id,
                ["token"] = run.Token,
                ["periodId"] = periodId,
                ["seed"] = seed.ToString("x16"),
            };
        }

        // The ticket is hex of UTF-8 "steam:<steamId>:<persona>".
        static (string SteamId, string Persona) ReadTicket(string ticket)
        {
            // Unlike a real Steam session ticket, which is an opaque binary blob that Steam's Web
            // API checks, this ticket is only hex-decoded and split on colons. The Steam ID and
            // persona are then taken straight from its text.
            try
            {
                var parts = Encoding.UTF8.GetString(Convert.FromHexString(ticket ?? "")).Split(':', 3);
                // A SteamID64 of an individual account: 17 digits starting 7656119.
                if (parts.Length == 3 && parts[0] == "steam" && parts[1].Length == 17 && parts[1].StartsWith("7656119"))
                    return (parts[1], parts[2]);
            }
            catch (FormatException) { }
            throw new ApiError(401, "bad_ticket", "The Steam ticket is not valid.");
        }

        static JsonNode Cancel(Run run)
        {
            run.Cancelled = true;
            if (run.AttemptKey != null)
                Attempts.Remove(run.AttemptKey);
            return new JsonObject { ["cancelled"] = true };
        }

        static JsonNode Layer(Run run, JsonObject layer)
        {
            var biome = (int?)layer["biome"] ?? throw new JsonException("no biome");
            var replayed = run.Layers.Any(l => (int)l["biome"] == biome);
            if (replayed)
                run.Replayed = true;
            run.Layers.Add(layer);
            return new JsonObject { ["replayed"] = replayed };
        }

        static JsonNode Finish(Run run, RecordIn r)
        {
            var integrity = r.Integrity ?? new IntegrityIn();
            var plugins = integrity.Plugins ?? new List<PluginIn>();
            // The guide's Score rules.
            long score;
            if (run.Difficulty == "endless")
                score = (long)Math.Floor(10 * r.MaxDepthMeters);
            else
                score = (long)Math.Floor(10 * r.MaxDescentDepthMeters)
                        + (r.DeepestBiome >= 10 ? 20000 : 0)
                        + (r.Outcome is "EndingResolved" or "EndingEscape" or "EndingMerc" ? 2000 : 0)
                        - (long)Math.Floor(r.GameTime);
            run.Score = Math.Max(0, score);

            // Modded beats prepared: any mod the server does not know, or a QoL gameplay option.
            var modded = (integrity.ModdedOptions?.Count ?? 0) > 0 || plugins.Any(p => ModCategory(p.Guid) == "unknown");
            var prepared = (r.PreparedMods?.Count ?? 0) > 0 || plugins.Any(p => ModCategory(p.Guid) == "prepared");
            run.Category = modded ? "modded" : prepared ? "prepared" : "vanilla";
            run.Subcategory = r.Subcategory;

            var reasons = new List<string>();
            if (integrity.CheatsUsed || integrity.CheatsActiveAtStart) reasons.Add("cheats");
            if (integrity.RunSettingsModified) reasons.Add("settings changed");
            if (integrity.ModsChangedOnResume) reasons.Add("mods changed");
            if (integrity.SaveRestoreSuspected) reasons.Add("save copy");
            if (integrity.ResumedAfterPeriodEnd) reasons.Add("period ended");
            if (integrity.SeedOverriddenByMod) reasons.Add("seed replaced");
            if ((integrity.UnrankedOptions?.Count ?? 0) > 0) reasons.Add("unranked options");
            if (run.Replayed) reasons.Add("layer replayed");
            if (r.Outcome == null || r.Outcome == "InProgress") reasons.Add("not finished");
            run.Ranked = reasons.Count == 0;

            run.Multiplayer |= integrity.HostedMultiplayer || integrity.MultiplayerDetected;
            run.Outcome = r.Outcome;
            run.MaxDepth = (int)Math.Floor(r.MaxDepthMeters);
            run.GameTime = (int)Math.Floor(r.GameTime);
            run.Finished = true;
            run.FinishedUtc = DateTime.UtcNow;
            return new JsonObject
            {
                ["score"] = run.Score,
                ["category"] = run.Category,
                ["subcategory"] = run.Subcategory,
                ["ranked"] = run.Ranked,
                ["reasons"] = new JsonArray(reasons.Select(x => (JsonNode)x).ToArray()),
            };
        }

        static string ModCategory(string guid)
        {
            if (Array.IndexOf(PreparedGuids, guid) >= 0) return "prepared";
            return Array.IndexOf(SafeGuids, guid) >= 0 ? "" : "unknown";
        }

        static JsonNode Leaderboard(System.Collections.Specialized.NameValueCollection q)
        {
            var period = q["period"] ?? "";
            DateTime start;
            bool weekly;
            if (DateTime.TryParseExact(period, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out start))
                weekly = false;
            else if (period.Length == 8 && period[4] == '-' && period[5] == 'W'
                     && int.TryParse(period.AsSpan(0, 4), out var year) && int.TryParse(period.AsSpan(6, 2), out var week)
                     && week >= 1 && week <= ISOWeek.GetWeeksInYear(year))
            {
                start = ISOWeek.ToDateTime(year, week, DayOfWeek.Monday);
                weekly = true;
            }
            else
                throw new ApiError(400, "bad_request", "Unknown period " + period);
            var end = start.AddDays(weekly ? 7 : 1);
            var multiplayer = q["multiplayer"] == "1";
            var category = q["category"];
            var difficulty = q["difficulty"];
            var limit = int.TryParse(q["limit"], out var l) && l > 0 ? l : 50;

            var slice = Runs.Values
                .Where(r => r.Finished && r.Ranked && r.PeriodId == period && r.Multiplayer == multiplayer
                            && (string.IsNullOrEmpty(category) || r.Category == category)
                            && (string.IsNullOrEmpty(difficulty) || r.Difficulty == difficulty))
                .OrderByDescending(r => r.Score).ThenBy(r => r.FinishedUtc)
                .ToList();
            var generation = Runs.Count == 0 ? 3 : Math.Max(3, Runs.Values.Max(r => r.Determinism));
            var partValues = slice.Select(r => r.Determinism).Distinct().OrderBy(d => d).ToList();
            if (partValues.Count == 0) partValues.Add(generation);
            // One entry per player: their best (the first in score order).
            var entries = slice.GroupBy(r => r.SteamId).Select(g => g.First()).Take(limit)
                .Select((r, i) => (JsonNode)new JsonObject
                {
                    ["id"] = r.Id,
                    ["rank"] = i + 1,
                    ["persona"] = r.Persona,
                    ["avatar"] = null,
                    ["score"] = r.Score,
                    ["maxDepth"] = r.MaxDepth,
                    ["gameTime"] = r.GameTime,
                    ["outcome"] = r.Outcome,
                }).ToArray();
            return new JsonObject
            {
                ["entries"] = new JsonArray(entries),
                ["final"] = DateTime.UtcNow >= end,
                ["parts"] = new JsonArray(partValues.Select(d => (JsonNode)d).ToArray()),
                ["generation"] = generation,
            };
        }

        static JsonNode Details(Run run)
        {
            return new JsonObject
            {
                ["persona"] = run.Persona,
                ["score"] = run.Score,
                ["maxDepth"] = run.MaxDepth,
                ["gameTime"] = run.GameTime,
                ["outcome"] = run.Outcome,
                ["mods"] = new JsonArray(run.Plugins.Select(p => (JsonNode)new JsonObject
                {
                    ["name"] = p.Name ?? p.Guid,
                    ["version"] = p.Version,
                    ["category"] = ModCategory(p.Guid),
                }).ToArray()),
                ["moddedOptions"] = new JsonArray(run.ModdedOptions.Select(o => (JsonNode)o).ToArray()),
                ["layers"] = new JsonArray(run.Layers.Select(x => (JsonNode)new JsonObject
                {
                    ["biome"] = (int)x["biome"],
                    ["gameTime"] = (int)Math.Floor((double?)x["gameTime"] ?? 0),
                }).ToArray()),
            };
        }
    }
}
