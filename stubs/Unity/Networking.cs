// Stands in for the Unity engine: web requests (real HTTP through HttpClient, finished on the main thread).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        internal virtual void Receive(byte[] body, long status)
        {
            data = body;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; private set; }

        internal override void Receive(byte[] body, long status)
        {
            base.Receive(body, status);
            if (status != 200 || body == null)
                return;
            // Only the size of a PNG is read; any other body gives a 1x1 texture.
            texture = new Texture2D(1, 1);
            texture.LoadImage(body);
        }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task<(long Status, byte[] Body, string Error, string Reason)> task;

        public UnityWebRequest webRequest { get; internal set; }

        /// <summary>Done once the answer (or the failure) has been handed to the request on the main thread.</summary>
        public override bool isDone
        {
            get
            {
                // In this stub the request's responseCode, result and error stay unset until
                // isDone is read after the HTTP task has ended, and that read also drops the
                // operation from Engine.requests; in Unity the engine fills them in without anyone
                // having to poll isDone.
                if (!done && task.IsCompleted)
                {
                    done = true;
                    webRequest.Complete(task.Result);
                    Engine.requests.Remove(this);
                }
                return done;
            }
        }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        readonly CancellationTokenSource _abort = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _operation;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _operation = new UnityWebRequestAsyncOperation { webRequest = this, task = Send() };
            Engine.requests.Add(_operation);
            return _operation;
        }

        async Task<(long, byte[], string, string)> Send()
        {
            try
            {
                using (var message = new HttpRequestMessage(new HttpMethod(method), url))
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token))
                {
                    if (uploadHandler?.data != null)
                    {
                        message.Content = new ByteArrayContent(uploadHandler.data);
                        if (uploadHandler.contentType != null)
                            message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                    }
                    foreach (var header in _headers)
                    {
                        if (message.Content != null && header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                        else if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                            message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    if (timeout > 0)
                        limit.CancelAfter(TimeSpan.FromSeconds(timeout));
                    using (HttpResponseMessage response = await Client.SendAsync(message, limit.Token).ConfigureAwait(false))
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        return ((long)response.StatusCode, body, null, response.ReasonPhrase);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return (0, null, _abort.IsCancellationRequested ? "Request aborted" : "Request timeout", null);
            }
            catch (Exception e)
            {
                return (0, null, "Cannot connect to destination host (" + (e.InnerException ?? e).Message + ")", null);
            }
        }

        internal void Complete((long Status, byte[] Body, string Error, string Reason) answer)
        {
            responseCode = answer.Status;
            if (answer.Error != null)
            {
                result = Result.ConnectionError;
                error = answer.Error;
                return;
            }
            downloadHandler?.Receive(answer.Body, answer.Status);
            if (answer.Status >= 400)
            {
                result = Result.ProtocolError;
                error = "HTTP/1.1 " + answer.Status + " " + answer.Reason;
            }
            else
            {
                result = Result.Success;
            }
        }

        public void Dispose()
        {
            // Only an unfinished send is cancelled here; Unity's Dispose also disposes the
            // request's upload and download handlers by default, while this stub leaves them as
            // they are.
            if (_operation != null && !_operation.done)
                _abort.Cancel();
        }
    }
}
