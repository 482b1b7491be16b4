using ColorMatch.Util;
using Godot;
using System.Collections.Generic;

namespace ColorMatch.Game.Layout
{
    /// <summary>
    /// Lays out a grid of Width x Height rectangles filling the match area.
    /// The colour points are the corners, clockwise from the top left;
    /// the tiles in between are a bilinear blend of them.
    /// </summary>
    [SupportedLayoutAlgorithm(Algorithm = PuzzleDefinition.LayoutAlgorithm.Rect)]
    public class RectLayoutEngine : LayoutEngine
    {
        public RectLayoutEngine(PuzzleDefinition def, Node2D container, NodePool<MatchShapeBase> matchShapePool)
            : base(def, container, matchShapePool)
        { }

        protected override IEnumerable<MatchShapePosition> CreateShapesAndPositionInternal()
        {
            var width = puzzleDefinition.Width;
            var height = puzzleDefinition.Height;
            // Tiles split the source area evenly. For example, a source area of 800x600 with a 4x3
            // grid gives 200x200 tiles at multiples of 200, so the grid exactly covers the source
            // area.
            var tileSize = new Vector2(SourceDimensions.x / width, SourceDimensions.y / height);
            // Replaced by the gradient below; transparent, so a tile the gradient missed would show.
            var uncoloured = new Color(0, 0, 0, 0);

            var positions = new List<MatchShapePosition>();
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var vertices = new Vector2[] {
                        new Vector2(0, 0),
                        new Vector2(tileSize.x, 0),
                        new Vector2(tileSize.x, tileSize.y),
                        new Vector2(0, tileSize.y)
                    };
                    var shape = CreateMatchShape(vertices, uncoloured);
                    shape.Position = new Vector2(x * tileSize.x, y * tileSize.y);
                    shape.Pinned = puzzleDefinition.IsPinned(x, y);
                    container.AddChild(shape);

                    // Each tile starts with its target equal to its own cell, so a freshly laid
                    // out grid counts as solved until it is shuffled.
                    positions.Add(new MatchShapePosition(shape, new Point(x, y), new Point(x, y)));
                }
            }

            // The area spans the tiles' positions (their top left), so the corner tiles sit on its corners.
            // A single row or column still gets a non-empty area, and takes the colours of the area's top/left edge.
            var area = new Rect2(
                0,
                0,
                Mathf.Max(width - 1, 1) * tileSize.x,
                Mathf.Max(height - 1, 1) * tileSize.y
            );

            // The colour points go clockwise from the top left: top left, top right, bottom right, bottom left.
            var colors = puzzleDefinition.ColorPoints;
            ColorChildrenWithinRect(area, colors[0], colors[3], colors[2], colors[1]);

            // The blend reaches the far corners as a + (b - a) * 1, which can be off from b in the last bit:
            // the corner tiles take their corner's colour exactly. With a single row or column two corners
            // share a tile, which keeps the colour of the top/left edge as the blend gave it
            // (hence bottom right first, top left last).
            var corners = new[] {
                new Point(0, 0),
                new Point(width - 1, 0),
                new Point(width - 1, height - 1),
                new Point(0, height - 1)
            };
            foreach (var i in new[] { 2, 1, 3, 0 })
            {
                // The list is row-major because the loops run y outer and x inner. For example,
                // the bottom right tile of a 4x3 grid is at index 2 * 4 + 3 = 11.
                positions[corners[i].y * width + corners[i].x].MatchShape.Color = colors[i];
            }

            return positions;
        }

        /// <summary>
        /// Stretches the layout to fill the given size.
        /// </summary>
        public override void ResizeLayout(float width, float height)
        {
            container.Position = new Vector2(0, 0);
            // The two axes scale independently, so the layout stretches to the given size rather
            // than keeping its aspect ratio.
            container.Scale = new Vector2(width / SourceDimensions.x, height / SourceDimensions.y);

            RescalePinnedMarkers(width, height);
        }
    }
}
