/*
 * Plays the last remaining puzzle through Program and checks what reaches Amplitude. A save is
 * prepared where every puzzle but id 1 is completed, and the endpoint is redirected to a local
 * HttpListener. The puzzle is then restarted, solved and followed to the Ending. After a focus-out
 * notification, the posted events of this save's user are read back and their order, properties
 * and session id are checked. The static endpoint is restored in a finally block, so a failing
 * assertion does not leave it pointing at the closed listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ColorMatch.UI.GameArea;
using ColorMatch.Util.Analytics.Amplitude;
using Godot;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ColorMatch.Tests
{
	public class AnalyticsTests
	{
		/// <summary>Listens on a free port of this machine for the posts that Amplitude would receive.</summary>
		private static HttpListener Listen()
		{
			// Port 0 makes the operating system pick a free port. The probe is stopped so the
			// HttpListener can take that port, with the trailing '/' that HttpListener prefixes
			// require.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			return listener;
		}

		/// <summary>The events of the given user in the posts received, waiting until the last expected one is among them.</summary>
		private static List<JToken> Received(HttpListener listener, string userId, string last)
		{
			// Events can arrive spread over several posts, so bodies are read until one of them
			// holds the event type named by last. Only events whose user_id matches are kept.
			var events = new List<JToken>();
			// One deadline covers all the posts together, so the whole wait is ten seconds, not
			// ten seconds per post.
			var deadline = DateTime.UtcNow.AddSeconds(10);
			while (!events.Any(e => (string)e["event_type"] == last))
			{
				var context = listener.GetContextAsync();
				Assert.True(context.Wait(deadline - DateTime.UtcNow), "no post of the events in time");
				using (var reader = new System.IO.StreamReader(context.Result.Request.InputStream))
				{
					events.AddRange(JObject.Parse(reader.ReadToEnd())["events"].Where(e => (string)e["user_id"] == userId));
				}
				// Closing the response answers the post, so the sender is not left waiting for a
				// reply.
				context.Result.Response.Close();
			}
			return events;
		}

		[Fact]
		public void TrackedEventsArePostedToAmplitudeWhenTheGameLosesFocus()
		{
			// The last puzzle left to solve is puzzle 1, so solving it ends the game.
			var user = Program.Save((persistence, puzzles) =>
			{
				foreach (var puzzle in puzzles.Chapters.SelectMany(c => c.Puzzles).Where(p => p.Id != 1))
				{
					persistence.PuzzleCompleted(puzzle, 20, 60);
				}
				persistence.PuzzleStarted(puzzles.GetPuzzleDefinitionByPuzzleId(1));
			});
			var endpoint = AmplitudeService.Endpoint;
			using var listener = Listen();
			// Single returns the one prefix added in Listen, which becomes the address the service
			// posts to.
			AmplitudeService.Endpoint = listener.Prefixes.Single();
			try
			{
				using var program = new Program("Main", user);
				program.Step(1);
				var gameArea = program.Find<GameArea>();
				var matchArea = program.OpenFocusedPuzzle();
				// Waits until the match area takes input before the menu is used.
				program.StepUntil(() => matchArea.Enabled);

				// Restart from the game's menu, confirmed by the back request (the popup's ConfirmButton is a scene node).
				program.Press(Program.Field<Button>(gameArea, "menuButton"));
				program.Press(Program.Field<Button>(program.Find<GameAreaMenu>(), "restartButton"));
				program.Step(0.5f);
				program.Back();

				// Solve is called only once the restarted puzzle is enabled and at least one tile
				// is away from its target position.
				program.StepUntil(() => matchArea.Enabled && Program.Tiles(matchArea).Values.Any(t => t.Position != t.TargetPosition));
				program.Solve(matchArea);
				program.StepUntil(() => program.Find<Ending>() != null);
				// The focus-out notification is expected to send the queued events;
				// Application.FocusOut is the last event Received waits for.
				program.Tree.Notification(MainLoop.NotificationWmFocusOut);

				// The user id is read from the persistence.json that Program.Save wrote, so that
				// Received can filter the posted events down to this save.
				var userId = (string)JObject.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(user, "persistence.json")))["UserId"];
				var events = Received(listener, userId, "Application.FocusOut");
				Assert.Equal(new[] { "Application.Start", "Puzzle.Start", "Puzzle.Restart", "Puzzle.Solved", "Ending.Start", "Application.FocusOut" },
					events.Select(e => (string)e["event_type"]));
				var solved = events.Single(e => (string)e["event_type"] == "Puzzle.Solved")["event_properties"];
				// The Puzzle.Solved properties must carry position 1 and a move count above zero.
				Assert.Equal(1, (int)solved["position"]);
				Assert.True((int)solved["moves"] > 0);
				// Every event is compared with the first one's session id, so the whole run counts
				// as a single session.
				Assert.All(events, e => Assert.Equal((long)events[0]["session_id"], (long)e["session_id"]));
			}
			finally
			{
				AmplitudeService.Endpoint = endpoint;
			}
		}
	}
}
