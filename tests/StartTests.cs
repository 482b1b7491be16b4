using System.Linq;
using ColorMatch.UI.PuzzleSelect;
using Godot;
using Xunit;

namespace ColorMatch.Tests
{
	public class StartTests
	{
		[Fact]
		public void MainStartsWithThePuzzleSelectFilledForTheChapterToPlay()
		{
			using var program = new Program("Main");
			program.Step(1);

			var select = program.Find<PuzzleSelect>();
			Assert.NotNull(select.FocusedItem);
			Assert.Equal(1, select.FocusedItem.PuzzleDefinition.Id);
			Assert.NotNull(program.Tree.Root.GetNodeOrNull("BackgroundCaller"));
		}

		[Fact]
		public void DesignerStartsOnTheManifest()
		{
			using var program = new Program("DesignerMain");
			program.Step(1);

			// The designer stops at ChapterDesigner's TopBar, which only a scene file would hold, after loading the manifest.
			var manager = Program.Field<ColorMatch.UI.Designer.Data.MutablePuzzleManager>(program.Main, "puzzleManager");
			Assert.Equal(4, manager.Chapters.Count);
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
