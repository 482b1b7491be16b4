/*
 * Lays out puzzles through LayoutEngineFactory with four colour points and a single pinned cell at
 * (1,1). It then checks the cells created, the colours blended from the corners, and where
 * ResizeLayout puts the shapes. AssertCells requires exactly the expected cells, one container
 * child per shape, (1,1) as the only pinned shape and a distinct colour on every shape. Near
 * compares colours and positions within a tolerance because blends are computed in floats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Game;
using ColorMatch.Game.Layout;
using ColorMatch.Util;
using Godot;
using Xunit;
using Layout = ColorMatch.PuzzleDefinition.LayoutAlgorithm;

namespace ColorMatch.Tests
{
	public class LayoutTests
	{
		private static readonly Color[] ColorPoints = { new Color("d03030"), new Color("30c050"), new Color("3050e0"), new Color("e0c020") };

		/// <summary>Lays a puzzle out as MutablePuzzleDefinition does: a new container, no pool.</summary>
		private static (LayoutEngine, Dictionary<Point, MatchShapeBase>) Lay(Layout layout, int width, int height, Node2D container)
		{
			var def = new PuzzleDefinition(1, layout, width, height, ColorPoints, new[] { new Point(1, 1) });
			var engine = LayoutEngineFactory.CreateLayoutEngine(def, container, null);
			return (engine, engine.CreateShapesAndPosition().ToDictionary(p => p.Position, p => p.MatchShape));
		}

		private static void AssertCells(IEnumerable<Point> expected, Dictionary<Point, MatchShapeBase> shapes, Node2D container)
		{
			// Both sides are sorted row by row, so the comparison ignores the order in which the
			// engine returns cells.
			Assert.Equal(expected.OrderBy(p => p.y).ThenBy(p => p.x), shapes.Keys.OrderBy(p => p.y).ThenBy(p => p.x));
			Assert.Equal(shapes.Count, container.GetChildCount());
			Assert.Equal(new[] { new Point(1, 1) }, shapes.Where(s => s.Value.Pinned).Select(s => s.Key));
			Assert.Equal(shapes.Count, shapes.Values.Select(s => s.Color).Distinct().Count());
		}

		/// <summary>The corner tiles carry the colour points exactly (a blend can be off in the last bit).</summary>
		private static void AssertCorners(Dictionary<Point, MatchShapeBase> shapes, params Point[] corners)
		{
			Assert.Equal(ColorPoints, corners.Select(c => shapes[c].Color));
		}

		private static void Near(Color expected, Color actual)
		{
			// The sum of absolute channel differences, alpha included, must stay below 1e-4.
			Assert.True(Math.Abs(expected.r - actual.r) + Math.Abs(expected.g - actual.g) + Math.Abs(expected.b - actual.b) + Math.Abs(expected.a - actual.a) < 1e-4, $"{expected} expected, got {actual}");
		}

		private static void Near(Vector2 expected, Vector2 actual)
		{
			Assert.True(expected.DistanceTo(actual) < 1e-2, $"{expected} expected, got {actual}");
		}

		[Fact]
		public void RectBlendsTheCornersOverAGridThatAResizeStretches()
		{
			var container = new Node2D();
			var (engine, shapes) = Lay(Layout.Rect, 3, 4, container);

			AssertCells(from y in Enumerable.Range(0, 4) from x in Enumerable.Range(0, 3) select new Point(x, y), shapes, container);
			// Corners clockwise from the top left, bilinear in between.
			AssertCorners(shapes, new Point(0, 0), new Point(2, 0), new Point(2, 3), new Point(0, 3));
			foreach (var (cell, shape) in shapes)
			{
				// Bilinear blend traced: cell (1,2) has u = 1/2 and v = 2/3, so its colour lies
				// two thirds of the way from the top edge's middle colour to the bottom edge's.
				var u = cell.x / 2f;
				var top = ColorPoints[0].LinearInterpolate(ColorPoints[1], u);
				var bottom = ColorPoints[3].LinearInterpolate(ColorPoints[2], u);
				Near(top.LinearInterpolate(bottom, cell.y / 3f), shape.Color);
			}

			// The stretched grid must start at the origin and end with the bottom-right shape's
			// far corner exactly at (600, 800).
			engine.ResizeLayout(600, 800);
			Near(new Vector2(0, 0), container.ToGlobal(shapes[new Point(0, 0)].Position));
			var last = shapes[new Point(2, 3)];
			Near(new Vector2(600, 800), container.ToGlobal(last.Position + last.Bounds));
		}

		[Theory]
		[InlineData(5, 9, "1 01 012 01 012 01 012 01 1")]
		[InlineData(7, 13, "1 12 012 0123 012 0123 012 0123 012 0123 012 12 1")]
		public void HexIsAHexagonColouredFromItsSideCornersThatAResizeKeepsRegular(int width, int height, string rows)
		{
			// Regular hexagons of side 3 and 4; the short half-rows are the odd ones for 5 columns, the even ones for 7.
			var container = new Node2D();
			var (engine, shapes) = Lay(Layout.Hex, width, height, container);

			// Each space-separated group is one row and each digit an x in it: for width 5, row 0
			// holds only x = 1 and row 2 holds x = 0 to 2.
			AssertCells(rows.Split(' ').SelectMany((row, y) => row.Select(x => new Point(x - '0', y))), shapes, container);
			Assert.All(shapes.Values, s => Assert.Equal(1f, s.Color.a));
			// Upper left to upper right, lower left to lower right: the side corners' colours and the blend between them.
			var side = width / 2;
			AssertCorners(shapes, new Point(0, side), new Point(side, side), new Point(side, height - 1 - side), new Point(0, height - 1 - side));
			for (var x = 0; x <= side; x++)
			{
				Near(ColorPoints[0].LinearInterpolate(ColorPoints[1], (float)x / side), shapes[new Point(x, side)].Color);
				Near(ColorPoints[3].LinearInterpolate(ColorPoints[2], (float)x / side), shapes[new Point(x, height - 1 - side)].Color);
			}

			engine.ResizeLayout(1500, 1000);
			// A uniform scale of 1000/1334, about 0.75, with x shifted so that a width of 750
			// times that scale, about 562, sits centred in 1500, an offset near 469.
			var scale = 1000f / 1334;
			var offset = new Vector2((1500 - 750 * scale) / 2, 0);
			foreach (var shape in shapes.Values)
			{
				Near(offset + shape.Position * scale, container.ToGlobal(shape.Position));
			}
		}
	}
}
