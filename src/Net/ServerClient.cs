/*
 * A MonoBehaviour singleton that exchanges JSON with the configured server over UnityWebRequest
 * and keeps a durable outbox of POST messages. Awake loads the outbox from disk and re-queues
 * finished runs that have a server identity but no verdict. Update sends the head item one at a
 * time once sending is enabled and the retry time has passed. Delivered or refused items leave the
 * queue, while unreachable, 408 and 429 answers keep the item at the head with a growing delay.
 * Verdicts from finish messages are written back through RunStorage.UpdateServerVerdict, and each
 * queue change is saved to outbox.json at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using DailySeeds.Core;
using DailySeeds.Run;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DailySeeds.Net
{
    internal sealed class ServerClient : MonoBehaviour
    {
        public static ServerClient Instance { get; private set; }

        public static bool Enabled
        {
            // Enqueue does not check this, so messages are still queued while disabled and wait in
            // Update until the setting and a non-blank URL allow sending.
            get { return Plugin.ServerEnabled.Value && !string.IsNullOrWhiteSpace(Plugin.ServerUrl.Value); }
        }

        /// <summary>
        /// Trailing slashes are trimmed because every path starts with "/".
        /// </summary>
        static string BaseUrl { get { return Plugin.ServerUrl.Value.TrimEnd('/'); } }

        const int TimeoutSeconds = 15;

        void Awake()
        {
            // Instance must be set before ResendUndelivered, because EnqueueFinish goes through
            // Enqueue, which drops messages while Instance is null.
            Instance = this;
            LoadOutbox();
            ResendUndelivered();
        }

        public static IEnumerator Send(string method, string path, object body, Action<ApiResponse> done)
        {
            // String bodies are sent unchanged, so outbox bodies that are already JSON are not
            // encoded a second time as a string literal.
            string json = body is string s ? s : (body != null ? JsonConvert.SerializeObject(body) : null);

            using (var req = new UnityWebRequest(BaseUrl + path, method))
            {
                if (json != null)
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                    req.SetRequestHeader("Content-Type", "application/json");
                }
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = TimeoutSeconds;

                yield return req.SendWebRequest();

                var r = new ApiResponse { Status = req.responseCode };
                // ProtocolError results, meaning HTTP error statuses, keep their real status code
                // and body. Only connection and data-processing errors become status 0.
                if (req.result == UnityWebRequest.Result.ConnectionError ||
                    req.result == UnityWebRequest.Result.DataProcessingError) // NOTE: ProtocolError still carries the body; we read it
                {
                    r.Status = 0;
                    r.NetworkError = req.error;
                }
                try
                {
                    string text = req.downloadHandler?.text;
                    // Only responses that look like a JSON object are parsed. A parse failure
                    // leaves Body null and the status untouched.
                    if (!string.IsNullOrEmpty(text) && text.TrimStart().StartsWith("{")) r.Body = JObject.Parse(text);
                }
                catch { }

                DebugLog.Verbose("Server " + method + " " + path + ": " +
                    (r.Status == 0 ? "no answer (" + r.NetworkError + ")" : r.Status.ToString()));
                // The callback runs on every outcome, before the request is disposed.
                done?.Invoke(r);
            }
        }

        public void Get(string path, Action<ApiResponse> done) { StartCoroutine(Send("GET", path, null, done)); }

        public void Post(string path, object body, Action<ApiResponse> done) { StartCoroutine(Send("POST", path, body, done)); }

        // Offline queue.
        // Durable, ordered, retried when online. A run that is never delivered stays unranked forever, which is why the outbox is on disk.

        sealed class OutboxItem
        {
            public string Kind;          // "session", "layer", "finish"
            public string RunId;
            public string Path;
            public string Body;          // already serialized
            public int Attempts;
        }

        /// <summary>
        /// The list order is the send order, and index 0 is always the next item to go.
        /// </summary>
        List<OutboxItem> _outbox = new List<OutboxItem>();
        /// <summary>
        /// Ensures only one SendNext coroutine runs at a time.
        /// </summary>
        bool _sending;
        /// <summary>
        /// Compared with Time.unscaledTime, so pausing or slowing game time does not delay retries.
        /// 0 means the next Update may send.
        /// </summary>
        float _retryAt;

        static string OutboxPath { get { return Path.Combine(RunStorage.RootDir, "outbox.json"); } }

        /// <summary>Queue a message and try to send it now.</summary>
        public static void Enqueue(string kind, RunRecord record, string path, object body)
        {
            if (Instance == null) return;
            Instance._outbox.Add(new OutboxItem
            {
                Kind = kind,
                RunId = record?.RunId,
                Path = path,
                Body = body is string s ? s : JsonConvert.SerializeObject(body),
            });
            Instance.SaveOutbox();
            // Clears any backoff so the queue head is tried on the next frame. The new item is
            // appended and still waits behind older ones.
            Instance._retryAt = 0f;
        }

        public static int Pending { get { return Instance?._outbox.Count ?? 0; } }

        /// <summary>Serialize the record once, ship it, and ask for the score.</summary>
        public static void EnqueueFinish(RunRecord r)
        {
            // Round-tripping through RunStorage.Serialize makes the sent record match the stored
            // form.
            var record = JObject.Parse(RunStorage.Serialize(r));
            record.Remove("ServerToken"); // the token travels in the envelope, never inside itself

            string body = JsonConvert.SerializeObject(new JObject
            {
                ["token"] = r.ServerToken,
                ["record"] = record,
            }, Formatting.None);

            // The server path uses ServerRunId, while the local RunId on the outbox item is what
            // the verdict is saved under.
            Enqueue("finish", r, "/v1/runs/" + r.ServerRunId + "/finish", body);
            DebugLog.Verbose("Result queued for the server.");
        }

        /// <summary>
        /// Ship every run that has an identity but no answer and is not already queued.
        /// Covers a crash between "finished" and "answer received", and an outbox that was thrown away.
        /// </summary>
        void ResendUndelivered()
        {
            // Finish messages already in the loaded outbox are skipped so they are not queued
            // twice.
            var queued = new HashSet<string>();
            foreach (var item in _outbox)
                if (item.Kind == "finish" && item.RunId != null) queued.Add(item.RunId);

            int n = 0;
            foreach (var r in RunStorage.ListAllResults())
            {
                // Runs with no server identity or with a verdict already stored are skipped.
                if (r.ServerRunId == null || r.ServerToken == null || r.Server != null) continue;
                if (queued.Contains(r.RunId)) continue;
                // Example: a run started ten days ago is skipped, while one started eight days ago
                // is queued again.
                if (r.StartedUtc < DateTime.UtcNow.AddDays(-9)) continue; // too old to resend
                EnqueueFinish(r);
                n++;
            }
            if (n > 0) DebugLog.Info(n + " undelivered result(s) queued for the server again.");
        }

        void Update()
        {
            if (_sending || _outbox.Count == 0 || !Enabled || Time.unscaledTime < _retryAt) return;
            StartCoroutine(SendNext());
        }

        IEnumerator SendNext()
        {
            _sending = true;
            var item = _outbox[0];
            ApiResponse res = null;

            // Unity runs the nested Send coroutine to completion before resuming, and Send always
            // invokes the callback, so res is set here.
            yield return Send("POST", item.Path, item.Body, r => res = r);

            // Example: 200 and 400 both remove the item, and so does a 500. Only an unreachable
            // server, 408 or 429 keeps it at the head for a retry.
            if (res.Ok || (!res.Unreachable && res.Status != 408 && res.Status != 429))
            {
                // Delivered, or refused for good. Either way it leaves the queue; a refusal is logged and the local record stands.
                _outbox.RemoveAt(0);
                // The removal is saved before the verdict is handled.
                SaveOutbox();
                OnDelivered(item, res);
            }
            else
            {
                item.Attempts++;
                SaveOutbox();
                // Example: attempt 1 waits 10 s, attempt 3 waits 30 s, and attempt 30 and later
                // wait 300 s.
                _retryAt = Time.unscaledTime + Mathf.Min(300f, 10f * item.Attempts); // 10s, 20s, ... capped at 5 min
            }
            _sending = false;
        }

        static void OnDelivered(OutboxItem item, ApiResponse res)
        {
            if (!res.Ok)
            {
                DebugLog.Warn("Server refused the " + item.Kind + " of run " + item.RunId + ": " + res.Message);
                // A refused finish is stored as a verdict that holds only the refusal reason,
                // leaving score, category and ranked at their defaults.
                if (item.Kind == "finish")
                    RunStorage.UpdateServerVerdict(item.RunId, new ServerVerdict
                    {
                        Reasons = new List<string> { "refused: " + res.Error },
                    });
                return;
            }

            // A layer answer may carry "replayed": true, which is only logged here.
            if (item.Kind == "layer" && res.Body?["replayed"]?.Value<bool?>() == true)
                DebugLog.Warn("Server: this layer was already played in this run (older save loaded); the run is unranked.");

            if (item.Kind != "finish") return;

            var v = new ServerVerdict
            {
                Score = res.Body?.Value<int?>("score") ?? 0,
                Category = res.Body?.Value<string>("category"),
                Subcategory = res.Body?.Value<string>("subcategory"),
                Ranked = res.Body?.Value<bool?>("ranked") ?? false,
                Reasons = res.Body?["reasons"]?.ToObject<List<string>>() ?? new List<string>(),
            };
            RunStorage.UpdateServerVerdict(item.RunId, v);

            DebugLog.Info("Server: score " + v.Score + ", " + v.Category + (v.Subcategory != null ? "/" + v.Subcategory : "") +
                ", " + (v.Ranked ? "ranked" : "unranked (" + string.Join(", ", v.Reasons) + ")"));
        }

        void LoadOutbox()
        {
            try
            {
                // A missing file keeps the initial empty list, and a JSON null also gives an empty
                // list.
                if (File.Exists(OutboxPath))
                    _outbox = JsonConvert.DeserializeObject<List<OutboxItem>>(File.ReadAllText(OutboxPath)) ?? new List<OutboxItem>();
                if (_outbox.Count > 0)
                    DebugLog.Verbose(_outbox.Count + " unsent server message(s) from an earlier session.");
            }
            catch (Exception e)
            {
                DebugLog.Warn("Outbox unreadable: " + e.Message);
                // An unreadable file starts the queue empty. The next SaveOutbox overwrites that
                // file.
                _outbox = new List<OutboxItem>();
            }
        }

        void SaveOutbox()
        {
            try
            {
                // The storage folder may not exist yet on first use.
                Directory.CreateDirectory(RunStorage.RootDir);
                File.WriteAllText(OutboxPath, JsonConvert.SerializeObject(_outbox, Formatting.Indented));
            }
            catch (Exception e) { DebugLog.Warn("Could not write the outbox: " + e.Message); }
        }
    }
}
