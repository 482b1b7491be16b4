using Godot;
using Xunit;

namespace ColorMatch.Tests
{
	public class StartTests
	{
		[Fact]
		public void TheStartRunsMainAndShowsTheChapterToPlay()
		{
			// The variable is saved so the finally block can restore it for other tests.
			var user = System.Environment.GetEnvironmentVariable("COLORMATCH_USER");
			System.Environment.SetEnvironmentVariable("COLORMATCH_USER", Program.NewFolder());
			GD.ClearLog();
			try
			{
				Assert.Equal(0, ColorMatch.Example.Start.Main(new[] { "Main", "1" }));
			}
			finally
			{
				System.Environment.SetEnvironmentVariable("COLORMATCH_USER", user);
				// Main sets the global paths, so they are cleared here.
				ProjectSettings.ResPath = ProjectSettings.UserPath = null;
			}

			// The catalogs' texts, filled from the manifest's first chapter.
			Assert.Contains("  /root/Main/PuzzleSelect/ChapterButtonLabel: Chapter 1", GD.LogLines);
			// A fresh save: none of the first chapter's three puzzles is solved.
			Assert.Contains("  /root/Main/PuzzleSelect/ChapterProgressLabel: 0 of 3 solved", GD.LogLines);
		}

		[Fact]
		public void DesignerStartsOnTheManifest()
		{
			using var program = new Program("DesignerMain");
			program.Step(1);

			// The designer stops at ChapterDesigner's TopBar, which only a scene file would hold, after loading the manifest.
			var manager = Program.Field<ColorMatch.UI.Designer.Data.MutablePuzzleManager>(program.Main, "puzzleManager");
			// The manifest holds four chapters.
			Assert.Equal(4, manager.Chapters.Count);

			// An empty manifest parses to nothing: the start says so.
			var res = Program.CopyOfRes();
			System.IO.File.WriteAllText(System.IO.Path.Combine(res, "Puzzles.json"), "");
			using var empty = new Program("DesignerMain", resFolder: res);
			Assert.Contains(empty.Errors, e => e.Contains("PuzzleManager got 0 Chapters after parsing"));
		}

		[Fact]
		public void DemoStartsWithTheMainPuzzle()
		{
			using var program = new Program("DemoMain");
			program.Step(10.5f);

			Assert.NotNull(program.Find<ColorMatch.Game.MatchAreaDemo>());
		}
	}
}
