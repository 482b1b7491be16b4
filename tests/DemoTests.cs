/*
 * Runs the DemoMain scene and records what the demo shows, through a Godot.Object whose handlers
 * append to an event list. The StepUntil predicate runs at each step: it notices every new match
 * area, records the area's layout and size, and connects the area's signals to the recorder. The
 * run ends once four areas have been seen and the last one has reported hidden. The test then
 * checks the full sequence, checks that the last area uses the colour points of the special chroma
 * logo, and checks that no errors were logged.
 */
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Game;
using ColorMatch.UI.Designer.Demo;
using Xunit;

namespace ColorMatch.Tests
{
	public class DemoTests
	{
		/// <summary>
		/// A Godot.Object, since Connect takes a target object and the name of a handler method on
		/// it.
		/// </summary>
		private class Recorder : Godot.Object
		{
			public readonly List<string> Events = new List<string>();
			public void OnRevealed() => Events.Add("revealed");
			public void OnShuffled() => Events.Add("shuffled");
			public void OnSolved(PuzzleDefinition def, uint moves) => Events.Add("solved");
			public void OnTick(PuzzleDefinition def) => Events.Add("tick");
			public void OnHidden(MatchAreaDemo source) => Events.Add("hidden");
		}

		[Fact]
		public void DemoPlaysTheMainPuzzleThenRevealsAndHidesEachPreview()
		{
			using var program = new Program("DemoMain");
			var gameArea = program.Find<GameAreaDemo>();
			var recorder = new Recorder();
			// Ticks come from the game area's SolvedAnimationCompleted signal, which sits between
			// "solved" and "hidden" in the expected order.
			gameArea.Connect(nameof(GameAreaDemo.SolvedAnimationCompleted), recorder, nameof(Recorder.OnTick));

			// Each match area the demo shows, and what it goes through; the last preview ends the demo.
			var areas = new List<MatchArea>();
			program.StepUntil(() =>
			{
				var area = Program.Field<MatchArea>(gameArea, "matchArea");
				if (area != null && !areas.Contains(area))
				{
					areas.Add(area);
					var def = area.PuzzleDefinition;
					recorder.Events.Add($"{def.Layout} {def.Width}x{def.Height}");
					area.Connect(nameof(MatchAreaDemo.RevealCompleted), recorder, nameof(Recorder.OnRevealed));
					area.Connect(nameof(MatchArea.ShuffleCompleted), recorder, nameof(Recorder.OnShuffled));
					area.Connect(nameof(MatchArea.Solved), recorder, nameof(Recorder.OnSolved));
					area.Connect(nameof(MatchAreaDemo.HideCompleted), recorder, nameof(Recorder.OnHidden));
				}
				// The count check comes first, so Last is called only after an area has been
				// recorded, when Events can't be empty.
				return areas.Count == 4 && recorder.Events.Last() == "hidden";
			}, 90);

			Assert.Equal(new[] {
				"Hex 7x17", "revealed", "shuffled", "solved", "tick", "hidden",
				"Hex 7x19", "revealed", "hidden",
				"Hex 9x25", "revealed", "hidden",
				"Hex 9x17", "revealed", "hidden",
			}, recorder.Events);
			// A new PuzzleManager supplies the logo definition whose colours the last preview must
			// use.
			var logo = new PuzzleManager().GetSpecialChromaLogoDefinition();
			Assert.Equal(logo.ColorPoints, areas.Last().PuzzleDefinition.ColorPoints);
			Assert.Empty(program.Errors);
		}
	}
}
