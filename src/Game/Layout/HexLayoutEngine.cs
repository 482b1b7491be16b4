using ColorMatch.Util;
using Godot;
using System;
using System.Collections.Generic;

namespace ColorMatch.Game.Layout
{
    /// <summary>
    /// Lays out flat-topped hexagons in half-rows, forming a large hexagon with a tile at its top and bottom.
    /// Width is the number of columns (odd); row y holds every other column, the columns of the next row
    /// sit between them, half a hexagon lower. A cell (x, y) is the x-th cell of its half-row, counted from
    /// the left of the full half-row, as the hex pinned layouts number them.
    /// The top and bottom Width / 2 rows narrow to one cell; a regular hexagon of side s is 2s - 1 by 4s - 3.
    /// The colour points are the four side corners (upper left, upper right, lower right, lower left).
    /// </summary>
    [SupportedLayoutAlgorithm(Algorithm = PuzzleDefinition.LayoutAlgorithm.Hex)]
    public class HexLayoutEngine : LayoutEngine
    {
        private static readonly float Sqrt3 = Mathf.Sqrt(3);

        // Side length of a hexagon, and the top left of the whole layout, at scale 1.
        private float side;
        private Vector2 origin;

        public HexLayoutEngine(PuzzleDefinition def, Node2D container, NodePool<MatchShapeBase> matchShapePool)
            : base(def, container, matchShapePool)
        {
            var columns = def.Width;
            var rows = def.Height;

            // Columns are 1.5 sides apart and a hexagon is 2 sides wide;
            // half-rows are half a hexagon (sqrt(3) sides) apart.
            var widthInSides = 1.5f * (columns - 1) + 2;
            // This is (rows - 1) half-row steps of sqrt(3)/2 plus one full hexagon height of
            // sqrt(3). For example, Height 9 gives 5 * sqrt(3), about 8.66 sides.
            var heightInSides = Sqrt3 * (rows + 1) / 2;
            // Takes the smaller fit so the whole grid fits the design size in both directions. The
            // origin then centres the spare space on the other axis.
            side = Mathf.Min(SourceDimensions.x / widthInSides, SourceDimensions.y / heightInSides);
            origin = new Vector2(
                (SourceDimensions.x - widthInSides * side) / 2,
                (SourceDimensions.y - heightInSides * side) / 2
            );
        }

        /// <summary>
        /// Whether row y is one cell shorter than the full (Width + 1) / 2.
        /// The rows that hold the middle column are full when Width / 2 is even.
        /// </summary>
        private bool IsShortRow(int y)
        {
            // This parses as 1 - ((Width / 2) % 2). For Width 5, oddSpacing is 1, so odd rows are
            // short with columns 1 and 3, and even rows hold 0, 2 and 4. For Width 7, even rows
            // are short. In both cases row 0 holds the middle column, where the top tile sits.
            int oddSpacing = 1 - puzzleDefinition.Width / 2 % 2;
            return y % 2 == oddSpacing;
        }

        /// <summary>
        /// Number of cells in the full half-row y.
        /// </summary>
        private int MaxRowWidth(int y)
        {
            return (puzzleDefinition.Width + 1) / 2 - (IsShortRow(y) ? 1 : 0);
        }

        /// <summary>
        /// The first cell and number of cells that exist in row y, narrowing towards the top and bottom.
        /// </summary>
        private (int offset, int size) RowCells(int y)
        {
            int maxWidth = MaxRowWidth(y);
            // The cap rows grow by one cell per row from both ends until they reach the row's full
            // width. For Width 5 and Height 9, rows 0 to 3 have 1, 2, 3 and 2 cells.
            int rowSize = Math.Min(Math.Min(y + 1, puzzleDefinition.Height - y), maxWidth);
            // Centres the row within its full half-row using integer division. For example, row 0
            // with maxWidth 3 and size 1 gets offset 1, which is column 2.
            int rowOffset = maxWidth / 2 - rowSize / 2;
            return (rowOffset, rowSize);
        }

        /// <summary>
        /// Position (top left of the bounding box) of the hexagon in the given column of the full grid, in half-row y.
        /// </summary>
        private Vector2 PositionOf(int column, int y)
        {
            // Columns are 1.5 sides apart horizontally, and half-rows are sqrt(3)/2 sides apart
            // vertically.
            return origin + new Vector2(column * 1.5f * side, y * Sqrt3 * side / 2);
        }

        /// <summary>
        /// Column in the full grid of the cell (x, y).
        /// </summary>
        private int ColumnOf(int x, int y)
        {
            // Short rows sit in the odd columns, between the cells of the full rows.
            return 2 * x + (IsShortRow(y) ? 1 : 0);
        }

        protected override IEnumerable<MatchShapePosition> CreateShapesAndPositionInternal()
        {
            var height = Sqrt3 * side;
            // Replaced by the gradient below; transparent, so a tile the gradient missed would show.
            var uncoloured = new Color(0, 0, 0, 0);

            var positions = new List<MatchShapePosition>();
            for (var y = 0; y < puzzleDefinition.Height; y++)
            {
                var (rowOffset, rowSize) = RowCells(y);
                for (var x = rowOffset; x < rowOffset + rowSize; x++)
                {
                    // A flat-topped hexagon, listed clockwise from the top-left corner and
                    // measured from the bounding box's top left. It is 2 sides wide and sqrt(3)
                    // sides high.
                    var vertices = new Vector2[] {
                        new Vector2(side / 2, 0),
                        new Vector2(side * 1.5f, 0),
                        new Vector2(side * 2, height / 2),
                        new Vector2(side * 1.5f, height),
                        new Vector2(side / 2, height),
                        new Vector2(0, height / 2)
                    };
                    var shape = CreateMatchShape(vertices, uncoloured);
                    shape.Position = PositionOf(ColumnOf(x, y), y);
                    // Pinning uses the cell coordinates, not the full-grid column.
                    shape.Pinned = puzzleDefinition.IsPinned(x, y);
                    container.AddChild(shape);

                    positions.Add(new MatchShapePosition(shape, new Point(x, y), new Point(x, y)));
                }
            }

            // The triangles are tested against shape.Position, which is the bounding box's top
            // left. That is why the triangles are also built from PositionOf.
            ColorChildrenWithinTriangles(CreateColorTriangles());

            // Barycentric weights can be off in the last bit at a triangle's vertices:
            // the side corner tiles take their corner's colour exactly.
            var colors = puzzleDefinition.ColorPoints;
            var corners = SideCorners();
            for (var i = 0; i < corners.Length; i++)
            {
                // Index i matches because SideCorners and ColorPoints share the same corner order.
                positions.Find(p => p.Position == corners[i]).MatchShape.Color = colors[i];
            }

            return positions;
        }

        /// <summary>
        /// The cells at the hexagon's side corners: upper left, upper right, lower right, lower left.
        /// </summary>
        private Point[] SideCorners()
        {
            // Width / 2 is the first row that reaches its full width. For Width 5 and Height 9,
            // the upper row is 2 and the lower row is 6.
            var upperRow = puzzleDefinition.Width / 2;
            var lowerRow = puzzleDefinition.Height - 1 - puzzleDefinition.Width / 2;
            return new[] {
                new Point(0, upperRow),
                new Point(MaxRowWidth(upperRow) - 1, upperRow),
                new Point(MaxRowWidth(lowerRow) - 1, lowerRow),
                new Point(0, lowerRow)
            };
        }

        /// <summary>
        /// Triangles over the tiles' positions, covering the whole hexagon: the upper and lower caps,
        /// and the part between the side corners as a fan from its centre.
        /// The side corners get the colour points, the centre their average, and the top and bottom
        /// are extrapolated from the middle of the upper and lower edges.
        /// </summary>
        private IEnumerable<ColorTriangle> CreateColorTriangles()
        {
            var colors = puzzleDefinition.ColorPoints;
            var corners = SideCorners();
            var cornerPositions = new Vector2[corners.Length];
            for (var i = 0; i < corners.Length; i++)
            {
                cornerPositions[i] = PositionOf(ColumnOf(corners[i].x, corners[i].y), corners[i].y);
            }

            var upperLeft = new ColorVertex(cornerPositions[0], colors[0]);
            var upperRight = new ColorVertex(cornerPositions[1], colors[1]);
            var lowerRight = new ColorVertex(cornerPositions[2], colors[2]);
            var lowerLeft = new ColorVertex(cornerPositions[3], colors[3]);

            // A gradient of length 2 evaluated at 1 gives the average of the two colours, with
            // alpha 1.
            var upperMiddle = new ColorVertex(
                (upperLeft.Position + upperRight.Position) / 2,
                ColorFromGradientDistance(colors[0], colors[1], 2, 1)
            );
            var lowerMiddle = new ColorVertex(
                (lowerLeft.Position + lowerRight.Position) / 2,
                ColorFromGradientDistance(colors[3], colors[2], 2, 1)
            );
            // The average of the two edge middles is the average of all four colour points.
            var centre = new ColorVertex(
                (upperMiddle.Position + lowerMiddle.Position) / 2,
                ColorFromGradientDistance(upperMiddle.Color, lowerMiddle.Color, 2, 1)
            );

            var middleColumn = puzzleDefinition.Width / 2;
            var topPosition = PositionOf(middleColumn, 0);
            var bottomPosition = PositionOf(middleColumn, puzzleDefinition.Height - 1);
            // Extrapolated along y only. Values above 1 are clamped, but values below 0 are not.
            var top = new ColorVertex(topPosition, ColorLinearExtrapolate(upperMiddle, lowerMiddle, topPosition.y));
            var bottom = new ColorVertex(bottomPosition, ColorLinearExtrapolate(upperMiddle, lowerMiddle, bottomPosition.y));

            // Where triangles share an edge, a tile takes the colour of the first triangle in this
            // list that contains it.
            return new[] {
                new ColorTriangle(top, upperLeft, upperRight),
                new ColorTriangle(upperLeft, upperRight, centre),
                new ColorTriangle(upperRight, lowerRight, centre),
                new ColorTriangle(lowerRight, lowerLeft, centre),
                new ColorTriangle(lowerLeft, upperLeft, centre),
                new ColorTriangle(bottom, lowerRight, lowerLeft)
            };
        }

        /// <summary>
        /// Scales the layout uniformly to fit the given size, so the hexagons stay regular, and centres it.
        /// </summary>
        public override void ResizeLayout(float width, float height)
        {
            // This is the same scale that RescalePinnedMarkers computes, so the markers stay
            // proportional.
            var scale = Mathf.Min(width / SourceDimensions.x, height / SourceDimensions.y);
            container.Scale = new Vector2(scale, scale);
            container.Position = new Vector2(
                (width - SourceDimensions.x * scale) / 2,
                (height - SourceDimensions.y * scale) / 2
            );

            RescalePinnedMarkers(width, height);
        }
    }
}
