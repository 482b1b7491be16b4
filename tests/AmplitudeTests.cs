/*
 * Checks AmplitudeService against a local HttpListener instead of the real service. xUnit builds a
 * new instance for each test, so the constructor points the static AmplitudeService.Endpoint at a
 * fresh free loopback port for every test, and Dispose puts the old value back. One test flushes
 * queued events and reads the posted JSON. The other stops the listener and expects the failed
 * post to end as a warning in the Godot log, not as an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ColorMatch.Util.Analytics.Amplitude;
using Godot;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ColorMatch.Tests
{
	public class AmplitudeTests : IDisposable
	{
		/// <summary>
		/// Upper bound used by Within, so a flush that hangs fails the test after ten seconds
		/// instead of blocking the run.
		/// </summary>
		private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
		/// <summary>
		/// Read before the constructor overwrites the static endpoint, so Dispose can restore it
		/// for later tests.
		/// </summary>
		private readonly string endpoint = AmplitudeService.Endpoint;
		private readonly HttpListener listener = new HttpListener();

		public AmplitudeTests()
		{
			// Binding port 0 lets the operating system choose a free loopback port. The probe is
			// stopped at once so that HttpListener can bind the same port.
			var port = new TcpListener(IPAddress.Loopback, 0);
			port.Start();
			// HttpListener only accepts prefixes that end in '/', hence the trailing slash.
			AmplitudeService.Endpoint = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
			port.Stop();
			listener.Prefixes.Add(AmplitudeService.Endpoint);
			listener.Start();
			// The log is cleared so that assertions on GD.LogLines see only lines written during
			// this test.
			GD.ClearLog();
		}

		public void Dispose()
		{
			listener.Close();
			AmplitudeService.Endpoint = endpoint;
		}

		/// <summary>Waits for the task, failing after a while.</summary>
		private static async Task Within(Task task)
		{
			// WhenAny completes with whichever task ends first; if the delay wins, the assertion
			// fails with "timed out". The second await rethrows any exception of the task itself.
			Assert.True(await Task.WhenAny(task, Task.Delay(Wait)) == task, "timed out");
			await task;
		}

		[Fact]
		public async Task FlushPostsTheQueuedEventsAsJson()
		{
			var amplitude = new AmplitudeService("test-key");
			amplitude.Identify("user-1");
			amplitude.Track("Puzzle.Completed", new { Moves = 12 });
			amplitude.Track("Application.FocusOut", null);

			// The flush is started before the listener accepts. The flushed task is awaited only
			// after the response is closed, because closing the response is what answers the post.
			var flushed = amplitude.FlushAsync();
			var received = listener.GetContextAsync();
			await Within(received);
			var context = await received;
			var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
			context.Response.Close();
			await Within(flushed);

			Assert.Equal("POST", context.Request.HttpMethod);
			Assert.Equal("test-key", (string)body["api_key"]);
			var events = body["events"].ToArray();
			Assert.Equal(new[] { "Puzzle.Completed", "Application.FocusOut" }, events.Select(e => (string)e["event_type"]));
			Assert.All(events, e => Assert.Equal("user-1", (string)e["user_id"]));
			Assert.Equal(12, (int)events[0]["event_properties"]["Moves"]);
			// JObject's indexer gives a null reference only for a missing key (a JSON null would
			// be a JValue), so this expects the event tracked with null properties to omit the
			// field.
			Assert.Null(events[1]["event_properties"]);
			// Both events of one service instance are expected to share a session id.
			Assert.Equal((long)events[0]["session_id"], (long)events[1]["session_id"]);
			// Event times are Unix milliseconds and must fall within the last minute.
			Assert.All(events, e => Assert.InRange((long)e["time"], DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
			Assert.Empty(GD.LogLines);
		}

		[Fact]
		public async Task AFailedPostIsAWarning()
		{
			var amplitude = new AmplitudeService("test-key");
			amplitude.Track("Application.Start", null);
			// With the listener stopped, the post cannot be delivered. Within still requires
			// FlushAsync to complete without throwing, and the failure must show up as a WARNING
			// line.
			listener.Stop();

			await Within(amplitude.FlushAsync());
			Assert.Contains(GD.LogLines, l => l.StartsWith("WARNING") && l.Contains("analytics events"));
		}
	}
}
