using ColorMatch.UI;
using ColorMatch.Util;
using Godot;
using Xunit;

namespace ColorMatch.Tests
{
	public class AspectGridContainerTests
	{
		[Theory]
		// 290 px wide for 3 columns less 2 gaps of 10: cells 90 wide, 45 high; the 2 rows need 45 + 20 + 45.
		[InlineData(AspectScaleMode.WidthSetsHeight, 290, 0, 90, 45, 110)]
		// 130 px high for 2 rows less a gap of 20: cells 55 high, 110 wide; the 3 columns need 3 * 110 + 2 * 10.
		[InlineData(AspectScaleMode.HeightSetsWidth, 0, 130, 110, 55, 350)]
		public void CellsKeepTheAspectRatioAndTheGridTakesTheRoomTheyNeed(AspectScaleMode mode, float width, float height, float cellWidth, float cellHeight, float needed)
		{
			var tree = new SceneTree();
			var grid = new AspectGridContainer { Columns = 3, HSeparation = 10, VSeparation = 20, ScaleMode = mode, AspectRatio = 2 };
			tree.Root.AddChild(grid);
			grid.RectSize = new Vector2(width, height);
			// With 3 columns, five children fill two rows: 3 in the first and 2 in the second.
			for (var i = 0; i < 5; i++)
			{
				grid.AddChild(new Control());
			}
			// One frame lets the container lay out its children before the cells are read.
			tree.Step(1f / 60);

			for (var i = 0; i < 5; i++)
			{
				var cell = grid.GetChild<Control>(i);
				// The column is i % 3 and the row is i / 3. For example, i = 4 in the first case
				// gives x = 1 * (90 + 10) = 100 and y = 1 * (45 + 20) = 65.
				Assert.Equal(new Rect2(i % 3 * (cellWidth + 10), i / 3 * (cellHeight + 20), cellWidth, cellHeight), new Rect2(cell.RectPosition, cell.RectSize));
			}
			// Only the side derived from the other is checked: height for WidthSetsHeight, width
			// for HeightSetsWidth.
			Assert.Equal(needed, mode == AspectScaleMode.WidthSetsHeight ? grid.RectMinSize.y : grid.RectMinSize.x);
		}
	}
}
