/*
 * Checks the ratings prompt after the first qualifying solve, with the Android review plugin
 * registered as an engine singleton. SolveQualifyingPuzzle writes a save with puzzles 1 to 14
 * completed, sets the simulated platform, registers the plugin, starts Main, and solves puzzle 15.
 * Recorder logs each SolvedAnimationCompleted so the tests can see when the game moves on. Dispose
 * restores the platform and the singleton for later tests.
 */
using System;
using System.Collections.Generic;
using ColorMatch.UI.GameArea;
using ColorMatch.UI.PuzzleSelect;
using Godot;
using Xunit;

namespace ColorMatch.Tests
{
	public class RatingsTests : IDisposable
	{
		/// <summary>The device's part: Android's in-app review plugin.</summary>
		private class ReviewPlugin : Godot.Object
		{
			[Signal] public delegate void review_flow_finished();
			[Signal] public delegate void review_info_request_unsuccessful();

			/// <summary>
			/// Counts startInAppReview calls, so a test can check the review opened exactly once.
			/// </summary>
			public int Started;

			public void startInAppReview() => Started++;
		}

		private class Recorder : Godot.Object
		{
			public readonly List<int> Solved = new List<int>();
			public void OnSolvedAnimationCompleted(PuzzleDefinition def) => Solved.Add(def.Id);
		}

		/// <summary>
		/// Starts the game on its third session, with over an hour played over puzzles 1 to 14, and solves puzzle 15
		/// (the 15th, not its chapter's last), the first puzzle that qualifies for the ratings prompt.
		/// </summary>
		private static (Program, ReviewPlugin, Recorder) SolveQualifyingPuzzle(string platform)
		{
			var user = Program.Save((persistence, puzzles) =>
			{
				persistence.RestoreState();
				for (var id = 1; id <= 14; id++)
				{
					persistence.PuzzleCompleted(puzzles.GetPuzzleDefinitionByPuzzleId(id), 20, 300);
				}
				// Marking 15 started is meant to make it the focused card, which the assertion
				// after startup checks.
				persistence.PuzzleStarted(puzzles.GetPuzzleDefinitionByPuzzleId(15));
			});
			var plugin = new ReviewPlugin();
			OS.SimulatedName = platform;
			// Registered before the program is built, so the plugin is in place from its first
			// frame.
			Engine.RegisterSingleton("ReviewPlugin", plugin);
			var program = new Program("Main", user);
			program.Step(1);

			Assert.Equal(15, program.Find<PuzzleSelect>().FocusedItem.PuzzleDefinition.Id);
			var recorder = new Recorder();
			program.Find<GameArea>().Connect(nameof(GameArea.SolvedAnimationCompleted), recorder, nameof(Recorder.OnSolvedAnimationCompleted));
			program.Solve(program.OpenFocusedPuzzle());
			return (program, plugin, recorder);
		}

		public void Dispose()
		{
			// Puts back X11 and no plugin, so later tests start without a prompt.
			OS.SimulatedName = "X11";
			Engine.RegisterSingleton("ReviewPlugin", null);
		}

		[Fact]
		public void OnAndroidAQualifyingSolvedPuzzleStartsTheReviewAndGoesOnWhenItEnds()
		{
			var (program, plugin, recorder) = SolveQualifyingPuzzle("Android");
			using (program)
			{
				program.StepUntil(() => plugin.Started > 0);
				// Two more seconds with no SolvedAnimationCompleted show that the game holds while
				// the review is open.
				program.Step(2);
				Assert.Empty(recorder.Solved);

				plugin.EmitSignal("review_flow_finished");
				program.StepUntil(() => program.Find<PuzzleSelect>().FocusedItem.PuzzleDefinition.Id == 16);
				Assert.Equal(new[] { 15 }, recorder.Solved);
				Assert.Equal(1, plugin.Started);
			}
		}

		[Fact]
		public void OnOtherPlatformsThereIsNoPrompt()
		{
			var (program, plugin, recorder) = SolveQualifyingPuzzle("X11");
			using (program)
			{
				program.StepUntil(() => program.Find<PuzzleSelect>().FocusedItem.PuzzleDefinition.Id == 16);
				Assert.Equal(new[] { 15 }, recorder.Solved);
				Assert.Equal(0, plugin.Started);
			}
		}
	}
}
