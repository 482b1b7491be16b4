/*
 * Track stamps each event with the current user id, session id and time, then appends it to a list
 * under a lock. FlushAsync swaps that list for an empty one, serializes the batch with the API
 * key, and posts it on a thread-pool task through one HttpClient shared by every instance.
 * Identify and NewSession change only the values stamped on later events; events already queued
 * keep theirs. Flush starts the post without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Godot;
using Newtonsoft.Json;

namespace ColorMatch.Util.Analytics.Amplitude
{
    /// <summary>
    /// Queues analytics events and posts them to Amplitude's HTTP API on Flush.
    /// </summary>
    public class AmplitudeService : IAnalyticsService
    {
        public const string DefaultEndpoint = "https://api2.amplitude.com/2/httpapi";

        /// <summary>
        /// Where events are posted. Set by the environment variable COLORMATCH_AMPLITUDE_ENDPOINT if present.
        /// </summary>
        public static string Endpoint { get; set; } =
            Environment.GetEnvironmentVariable("COLORMATCH_AMPLITUDE_ENDPOINT") ?? DefaultEndpoint;

        /// <summary>
        /// One client serves every instance and every post, and each request times out after 30
        /// seconds.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string apiKey;
        private readonly object queueLock = new object();
        private List<object> queue = new List<object>();
        private string userId;
        private long sessionId;

        public AmplitudeService(string apiKey)
        {
            this.apiKey = apiKey;
            NewSession();
        }

        public void Identify(string userId)
        {
            this.userId = userId;
        }

        public void NewSession()
        {
            // The session id is the session's start time in Unix milliseconds, so each call to
            // NewSession gives a later id.
            sessionId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        public void Track(string eventName, object properties)
        {
            var amplitudeEvent = new
            {
                user_id = userId,
                session_id = sessionId,
                event_type = eventName,
                event_properties = properties,
                time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };

            lock (queueLock)
            {
                queue.Add(amplitudeEvent);
            }
        }

        public void Flush()
        {
            _ = FlushAsync();
        }

        /// <summary>
        /// Posts the queued events. A failure is reported as a warning and the events are dropped.
        /// </summary>
        public Task FlushAsync()
        {
            List<object> events;
            lock (queueLock)
            {
                if (queue.Count == 0)
                {
                    return Task.CompletedTask;
                }

                // The full list is taken and a new one is put in its place inside the lock. Events
                // tracked while a post is running go into the new list, so none is lost or sent
                // twice.
                events = queue;
                queue = new List<object>();
            }

            // Null fields are left out, such as user_id before Identify or event_properties when
            // Track got none.
            var body = JsonConvert.SerializeObject(new { api_key = apiKey, events = events },
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            // Endpoint is read once, so the warning names the address this batch was actually
            // posted to.
            var endpoint = Endpoint;
            return Task.Run(() => PostAsync(endpoint, body, events.Count));
        }

        private async Task PostAsync(string endpoint, string body, int count)
        {
            try
            {
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var response = await client.PostAsync(endpoint, content))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        GD.PushWarning($"Amplitude rejected {count} analytics events ({(int)response.StatusCode} {response.ReasonPhrase}).");
                    }
                }
            }
            catch (Exception e)
            {
                // Timeouts and network failures end here. The batch has already left the queue, so
                // it is dropped, not retried.
                GD.PushWarning($"Unable to send {count} analytics events to Amplitude at '{endpoint}' ({e.Message}).");
            }
        }
    }
}
