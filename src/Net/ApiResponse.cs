using Newtonsoft.Json.Linq;

namespace DailySeeds.Net
{
    // Outcome of one server call: HTTP status, parsed JSON body, and the
    // transport error when there was no answer at all.
    internal sealed class ApiResponse
    {
        public long Status;
        public JObject Body;
        public string NetworkError;

        /// <summary>
        /// Any 2xx status counts as success.
        /// </summary>
        public bool Ok => Status >= 200 && Status < 300;

        // No answer, or a server-side failure.
        public bool Unreachable => Status == 0 || Status >= 500;

        /// <summary>
        /// Falls back from the body's "error" field to the network error, then to e.g. "HTTP 404".
        /// </summary>
        public string Error => Body?.Value<string>("error") ?? NetworkError ?? "HTTP " + Status;

        public string Message => Body?.Value<string>("message") ?? Error;
    }
}
