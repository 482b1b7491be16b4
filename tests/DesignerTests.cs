/*
 * Tests the puzzle designer's classes inside the DesignerMain scene. Areas for shown definitions
 * are built by Show and share one NodePool; their private state is read through Program.Field. The
 * tests cover random generation, pin toggling by tap, the palettes of the colour-hunt generator,
 * the determinism check, and the refusal of bad input in the chapter and puzzle forms. They also
 * cover id assignment and in-place update in MutablePuzzleManager, and saving. The save test
 * rewrites Puzzles.json under program.ResFolder and reads it back with a new PuzzleManager.
 */
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Game;
using ColorMatch.UI.Designer;
using ColorMatch.UI.Designer.Data;
using ColorMatch.UI.Designer.Generators;
using ColorMatch.Util;
using Godot;
using Newtonsoft.Json.Linq;
using Xunit;
using Layout = ColorMatch.PuzzleDefinition.LayoutAlgorithm;

namespace ColorMatch.Tests
{
	// The designer's jobs, done by its own classes made as it makes them; DesignerMain itself stops at
	// ChapterDesigner's TopBar (a scene node), so the tests add the parts under its tree.
	public class DesignerTests
	{
		/// <summary>
		/// Grid positions of every shape the area placed, taken from its private positionMap.
		/// </summary>
		private static List<Point> Cells(MatchAreaDesigner area) =>
			Program.Field<Dictionary<MatchShapeBase, MatchShapePosition>>(area, "positionMap").Values.Select(p => p.Position).ToList();

		/// <summary>
		/// Adds the area under Main and steps once before returning it, so the tests inspect an
		/// area that is already in the tree.
		/// </summary>
		private static MatchAreaDesigner Show(Program program, PuzzleDefinition def, NodePool<MatchShapeBase> pool)
		{
			var area = new MatchAreaDesigner(def, pool);
			program.Main.AddChild(area);
			program.Step();
			return area;
		}

		[Fact]
		public void GeneratedPuzzlesPinCellsOfTheirGridAndTapsTogglePins()
		{
			using var program = new Program("DesignerMain");
			var generator = new DefinitionGenerator();
			// One pool of 500 shapes serves every area in this test; each previous area is handed
			// back with QueueRecycleFree before the next is shown.
			var pool = new NodePool<MatchShapeBase>(500, typeof(MatchShape));
			// Rect sizes as typed in the form; Hex sizes as ChapterDesigner makes them (odd width, height 2w + 3, + 2 from 9),
			// and ones typed in PuzzleDesigner with too few columns or rows for FrequencyLayout's intervals.
			var sizes = new[] { (Layout.Rect, 4, 5), (Layout.Rect, 5, 7), (Layout.Rect, 7, 9), (Layout.Rect, 2, 5), (Layout.Hex, 5, 13), (Layout.Hex, 7, 17), (Layout.Hex, 9, 23), (Layout.Hex, 7, 9) };
			MatchAreaDesigner area = null;
			foreach (var (layout, width, height) in sizes)
			{
				// Fifteen random definitions of each size, since one draw could miss a size where
				// pins or colours go wrong.
				for (var i = 0; i < 15; i++)
				{
					var def = generator.GenerateRandom(0, layout, width, height);
					Assert.Equal(4, def.ColorPoints.Count);
					Assert.All(def.ColorPoints, c => Assert.True(c.r >= 0 && c.r <= 1 && c.g >= 0 && c.g <= 1 && c.b >= 0 && c.b <= 1, $"{layout} {width}x{height}: colour {c}"));
					// On the first pass area is still null, and the null-conditional skips the
					// recycle.
					area?.QueueRecycleFree();
					area = Show(program, def, pool);
					Assert.NotEmpty(def.PinnedIndexes);
					// Subset's first argument is the superset: every pinned index must be a cell
					// of the grid the area built.
					Assert.Subset(Cells(area).ToHashSet(), def.PinnedIndexes.ToHashSet());
					Assert.Equal(def.PinnedIndexes.ToHashSet(), area.GetPinnedIndexes().ToHashSet());
				}
			}

			// A tap on a tile pins it, another unpins it.
			var cell = Cells(area).First(c => !area.GetPinnedIndexes().Contains(c));
			var shape = Program.Field<Dictionary<MatchShapeBase, MatchShapePosition>>(area, "positionMap").Values.Single(p => p.Position == cell).MatchShape;
			// Half of Bounds is the shape's local centre, which is turned into global coordinates
			// for the tap.
			program.Tap(shape.ToGlobal(shape.Bounds / 2));
			Assert.Contains(cell, area.GetPinnedIndexes());
			program.Tap(shape.ToGlobal(shape.Bounds / 2));
			Assert.DoesNotContain(cell, area.GetPinnedIndexes());

			// ColorHuntData.json's palettes are what ColorHuntAlgorithm gives, in some rotation.
			var palettes = JArray.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(program.ResFolder, "UI/Designer/Generators/Color/Algorithm/ColorHuntData.json")))
				.Select(p => (string)p["code"]).ToList();
			var colors = new UI.Designer.Generators.Color.Algorithm.ColorHuntAlgorithm().Generate(Layout.Rect);
			// ToHtml(false) gives six hex digits per colour without alpha, so the palette becomes
			// one string. Doubling a palette string covers its rotations: for colours A B C D,
			// "ABCDABCD" contains "CDAB".
			var code = string.Concat(colors.Select(c => c.ToHtml(false)));
			Assert.Contains(palettes, p => (p + p).Contains(code));

			// Colours too close to tell apart are refused; far apart ones are not.
			var close = new PuzzleDefinition(0, Layout.Rect, 4, 4, new List<Color> { new Color("808080"), new Color("828080"), new Color("828280"), new Color("808280") }, new Point[0]);
			var apart = new PuzzleDefinition(0, Layout.Rect, 4, 4, new List<Color> { new Color("ff0000"), new Color("00ff00"), new Color("0000ff"), new Color("ffffff") }, new Point[0]);
			Assert.False(Show(program, close, pool).IsDeterministic());
			Assert.True(Show(program, apart, pool).IsDeterministic());
		}

		private class GenerateRecorder : Godot.Object
		{
			public readonly List<object[]> Calls = new List<object[]>();
			public void OnGenerate(Layout layout, int minWidth, int maxWidth, int minHeight, int maxHeight, int numPuzzles, float balance) =>
				Calls.Add(new object[] { layout, minWidth, maxWidth, minHeight, maxHeight, numPuzzles, balance });
		}

		[Fact]
		public void NewChapterFormMakesThatManyDeterministicPuzzlesSortedByDifficulty()
		{
			using var program = new Program("DesignerMain");
			var designer = program.Main;
			var manager = Program.Field<MutablePuzzleManager>(designer, "puzzleManager");
			var chapterDesigner = Program.Field<ChapterDesigner>(designer, "chapterDesigner");
			// What InitChapterDesignerUI does after ChapterDesigner.Init, which stopped at the TopBar.
			chapterDesigner.Connect("NewChapter", designer, "OnNewChapter");
			designer.AddChild(chapterDesigner);
			// The New Chapter button's handler (Init stopped before connecting the button).
			chapterDesigner.Call("OnNewChapterButtonPressed");
			program.Step(1);

			var popup = Program.Field<GenerateNewChapterPopup>(chapterDesigner, "generateChapterPopup");
			var recorder = new GenerateRecorder();
			popup.Connect(nameof(GenerateNewChapterPopup.Generate), recorder, nameof(GenerateRecorder.OnGenerate));
			Program.Field<LineEdit>(popup, "widthMinEdit").Text = "8x";
			Program.Field<LineEdit>(popup, "widthMaxEdit").Text = "9";
			Program.Field<LineEdit>(popup, "heightMinEdit").Text = "18";
			Program.Field<LineEdit>(popup, "heightMaxEdit").Text = "19";
			Program.Field<LineEdit>(popup, "numPuzzlesEdit").Text = "6";
			var balance = Program.Field<Slider>(popup, "balanceSlider");
			balance.MaxValue = 1; // the range its scene gives it
			balance.Step = 0.05;
			balance.Value = 0.5;

			// Confirmed by the back request (the popup's ConfirmButton is a scene node): a non-number is refused.
			var errors = program.Errors.Count();
			program.Back();
			// "8x" in the minimum width makes the popup refuse, so Generate is not emitted and no
			// chapter is added.
			Assert.Empty(recorder.Calls);
			Assert.Contains("Invalid min width specificed", GD.LogLines);
			Assert.Equal(errors, program.Errors.Count());
			Assert.Equal(4, manager.Chapters.Count);

			// The puzzle form, made as DesignerMain makes it, refuses a size with other characters too.
			var puzzleForm = PackedSceneResolver.Singleton.Value.Instance<PuzzleDesigner>();
			puzzleForm.Init();
			puzzleForm.New();
			Program.Field<LineEdit>(puzzleForm, "widthEdit").Text = "5x";
			Program.Field<LineEdit>(puzzleForm, "heightEdit").Text = "9";
			program.Press(Program.Field<Button>(puzzleForm, "generateButton"));
			Assert.Contains("Invalid input for width / height", GD.LogLines);
			Assert.Equal(errors, program.Errors.Count());

			// With the width corrected, a second confirmation emits Generate once with the parsed
			// values and the slider's 0.5 as a float.
			Program.Field<LineEdit>(popup, "widthMinEdit").Text = "8";
			program.Back();
			Assert.Equal(new object[] { Layout.Rect, 8, 9, 18, 19, 6, 0.5f }, Assert.Single(recorder.Calls));

			var chapter = (MutableChapterDefinition)manager.Chapters.Last();
			Assert.Equal(5, manager.Chapters.Count);
			Assert.Equal(ChapterDefinition.ChapterGroupIcon.Rect, chapter.Icon);
			// Sorted sizes: the six puzzles are expected to be three at the minimum size and three
			// at the maximum.
			Assert.Equal(new[] { (8, 18), (8, 18), (8, 18), (9, 19), (9, 19), (9, 19) }, chapter.Puzzles.Select(p => (p.Width, p.Height)).OrderBy(s => s));
			// New ids are expected to follow on from 29 for this manifest.
			Assert.Equal(new[] { 29, 30, 31, 32, 33, 34 }, chapter.Puzzles.Select(p => p.Id).OrderBy(id => id));
			var pool = new NodePool<MatchShapeBase>(100, typeof(MatchShape));
			Assert.All(chapter.Puzzles, p => Assert.True(Show(program, p, pool).IsDeterministic()));
			var difficulties = chapter.Puzzles.Select(p => ((MutablePuzzleDefinition)p).DifficultyEstimate).ToList();
			// The puzzles as stored must already be in ascending order of difficulty estimate.
			Assert.Equal(difficulties.OrderBy(d => d), difficulties);
			Assert.All(chapter.Puzzles, p => Assert.Equal(chapter, manager.GetChapterByPuzzle(p)));
		}

		[Fact]
		public void NewPuzzleGetsANewIdAndAnUpdateChangesThePuzzleInPlace()
		{
			using var program = new Program("DesignerMain");
			var manager = Program.Field<MutablePuzzleManager>(program.Main, "puzzleManager");
			var hexChapter = (MutableChapterDefinition)manager.Chapters[2];

			// As DesignerMain.OnPuzzleDesignerAccept does with a definition of id 0.
			var added = new MutablePuzzleDefinition(new DefinitionGenerator().GenerateRandom(0, Layout.Hex, 7, 17));
			manager.AddNewPuzzle(hexChapter, added);
			// Id 0 marks a new definition, and AddNewPuzzle gives it 29. Index 3 shows that it
			// went after the chapter's three earlier puzzles.
			Assert.Equal(29, added.Id);
			Assert.Same(added, hexChapter.Puzzles.Last());
			Assert.Equal(3, hexChapter.GetPuzzleIndexWithinChapter(added));
			// Puzzle 1 belongs to another chapter, so looking it up in this chapter throws
			// ArgumentOutOfRangeException with this message.
			Assert.StartsWith("Puzzle with Id 1 was not found in this chapter", Assert.Throws<System.ArgumentOutOfRangeException>(() => hexChapter.GetPuzzleIndexWithinChapter(manager.GetPuzzleDefinitionByPuzzleId(1))).Message);
			Assert.Same(added, manager.GetPuzzleDefinitionByPuzzleId(29));
			Assert.Same(hexChapter, manager.GetChapterByPuzzle(added));

			var existing = manager.GetPuzzleDefinitionByPuzzleId(5);
			var hash = existing.Hash;
			var colors = new List<Color> { new Color("ff0000"), new Color("00ff00"), new Color("0000ff"), new Color("ffffff") };
			var pins = new[] { new Point(0, 0), new Point(4, 5) };
			// UpdateDefinition is expected to change the stored definition and return that same
			// object, not a replacement.
			var updated = manager.UpdateDefinition(5, new PuzzleDefinition(5, Layout.Rect, 5, 6, colors, pins));
			Assert.Same(existing, updated);
			Assert.Equal((5, 6), (existing.Width, existing.Height));
			Assert.Equal(colors, existing.ColorPoints);
			Assert.True(existing.IsPinned(4, 5) && !existing.IsPinned(3, 5));
			Assert.NotEqual(hash, existing.Hash);
			// The updated puzzle keeps its place, index 1 of chapter 1.
			Assert.Equal(1, manager.Chapters[1].GetPuzzleIndexWithinChapter(existing));
		}

		[Fact]
		public void SaveAllRewritesTheManifestKeepingTheOldOneAsBackup()
		{
			using var program = new Program("DesignerMain");
			var designer = program.Main;
			var manager = Program.Field<MutablePuzzleManager>(designer, "puzzleManager");
			var chapterDesigner = Program.Field<ChapterDesigner>(designer, "chapterDesigner");
			var manifest = System.IO.Path.Combine(program.ResFolder, "Puzzles.json");
			var before = System.IO.File.ReadAllText(manifest);

			var generator = new DefinitionGenerator();
			// Three changes to save: a new puzzle in chapter 0, a new size for puzzle 2, and a new
			// Hex chapter with one puzzle.
			manager.AddNewPuzzle((MutableChapterDefinition)manager.Chapters[0], new MutablePuzzleDefinition(generator.GenerateRandom(0, Layout.Rect, 4, 6)));
			manager.UpdateDefinition(2, generator.GenerateRandom(2, Layout.Rect, 5, 5));
			var chapter = new MutableChapterDefinition(ChapterDefinition.ChapterGroupIcon.Hex, new List<MutablePuzzleDefinition>());
			manager.AddNewChapter(chapter);
			manager.AddNewPuzzle(chapter, new MutablePuzzleDefinition(generator.GenerateRandom(0, Layout.Hex, 7, 17)));

			// The Save button's handler (ChapterDesigner.Init stopped before connecting the button) and
			// DesignerMain's handler of its signal, connected as InitChapterDesignerUI would after Init.
			chapterDesigner.Connect("Save", designer, "OnSaveAll");
			chapterDesigner.Call("OnSaveButtonPressed");
			// The save handler logs "All saved" on success.
			Assert.Contains("All saved", GD.LogLines);

			// The backup next to the manifest must hold the text the manifest had before saving.
			Assert.Equal(before, System.IO.File.ReadAllText(manifest + ".bak"));
			// A text summary of the chapters. Pins are sorted by x, then y, so a different stored
			// order of pins does not count as a difference.
			string Describe(IEnumerable<ChapterDefinition> chapters) => string.Join("\n", chapters.Select(c =>
				$"{c.Icon} {c.UnlockAfter}: " + string.Join("; ", c.Puzzles.Select(p =>
					$"{p.Id} {p.Layout} {p.Width}x{p.Height} {string.Join(",", p.ColorPoints.Select(k => k.ToHtml(false)))} " +
					string.Join(",", p.PinnedIndexes.OrderBy(q => q.x).ThenBy(q => q.y).Select(q => $"{q.x}/{q.y}"))))));
			// A new PuzzleManager is expected to read the rewritten manifest, so its summary must
			// match the edited manager's.
			var loaded = new PuzzleManager();
			Assert.Equal(Describe(manager.Chapters), Describe(loaded.Chapters));
			Assert.Equal((5, 5), (loaded.GetPuzzleDefinitionByPuzzleId(2).Width, loaded.GetPuzzleDefinitionByPuzzleId(2).Height));
			// The first new puzzle gets id 29, and the puzzle of the new chapter gets 30.
			Assert.Equal(new[] { 29, 30 }, new[] { loaded.Chapters[0].Puzzles.Last().Id, loaded.Chapters.Last().Puzzles.Single().Id });
			Assert.Equal(1, loaded.Chapters[1].UnlockAfter);
		}
	}
}
