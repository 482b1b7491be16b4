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
		private static List<Point> Cells(MatchAreaDesigner area) =>
			Program.Field<Dictionary<MatchShapeBase, MatchShapePosition>>(area, "positionMap").Values.Select(p => p.Position).ToList();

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
			var pool = new NodePool<MatchShapeBase>(500, typeof(MatchShape));
			// Rect sizes as typed in the form; Hex sizes as ChapterDesigner makes them (odd width, height 2w + 3, + 2 from 9).
			var sizes = new[] { (Layout.Rect, 4, 5), (Layout.Rect, 5, 7), (Layout.Rect, 7, 9), (Layout.Hex, 5, 13), (Layout.Hex, 7, 17), (Layout.Hex, 9, 23) };
			MatchAreaDesigner area = null;
			foreach (var (layout, width, height) in sizes)
			{
				for (var i = 0; i < 15; i++)
				{
					var def = generator.GenerateRandom(0, layout, width, height);
					Assert.Equal(4, def.ColorPoints.Count);
					Assert.All(def.ColorPoints, c => Assert.True(c.r >= 0 && c.r <= 1 && c.g >= 0 && c.g <= 1 && c.b >= 0 && c.b <= 1, $"{layout} {width}x{height}: colour {c}"));
					area?.QueueRecycleFree();
					area = Show(program, def, pool);
					Assert.NotEmpty(def.PinnedIndexes);
					Assert.Subset(Cells(area).ToHashSet(), def.PinnedIndexes.ToHashSet());
					Assert.Equal(def.PinnedIndexes.ToHashSet(), area.GetPinnedIndexes().ToHashSet());
				}
			}

			// A tap on a tile pins it, another unpins it.
			var cell = Cells(area).First(c => !area.GetPinnedIndexes().Contains(c));
			var shape = Program.Field<Dictionary<MatchShapeBase, MatchShapePosition>>(area, "positionMap").Values.Single(p => p.Position == cell).MatchShape;
			program.Tap(shape.ToGlobal(shape.Bounds / 2));
			Assert.Contains(cell, area.GetPinnedIndexes());
			program.Tap(shape.ToGlobal(shape.Bounds / 2));
			Assert.DoesNotContain(cell, area.GetPinnedIndexes());

			// ColorHuntData.json's palettes are what ColorHuntAlgorithm gives, in some rotation.
			var palettes = JArray.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(program.ResFolder, "UI/Designer/Generators/Color/Algorithm/ColorHuntData.json")))
				.Select(p => (string)p["code"]).ToList();
			var colors = new UI.Designer.Generators.Color.Algorithm.ColorHuntAlgorithm().Generate(Layout.Rect);
			var code = string.Concat(colors.Select(c => c.ToHtml(false)));
			Assert.Contains(palettes, p => (p + p).Contains(code));

			// Colours too close to tell apart are refused; far apart ones are not.
			var close = new PuzzleDefinition(0, Layout.Rect, 4, 4, new List<Color> { new Color("808080"), new Color("828080"), new Color("828280"), new Color("808280") }, new Point[0]);
			var apart = new PuzzleDefinition(0, Layout.Rect, 4, 4, new List<Color> { new Color("ff0000"), new Color("00ff00"), new Color("0000ff"), new Color("ffffff") }, new Point[0]);
			Assert.False(Show(program, close, pool).IsDeterministic());
			Assert.True(Show(program, apart, pool).IsDeterministic());
		}
	}
}
