using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.Game.Layout
{
    /// <summary>
    /// Responsible for laying out matching shapes within the container for this
    /// puzzle definition.
    /// </summary>
    public abstract class LayoutEngine : Godot.Object
    {
        /// <summary>
        /// Created on first use and shared by all engines.
        /// </summary>
        private static Lazy<Random> Random = new Lazy<Random>();

        /// <summary>
        /// Dimensions of the screen the level was originally designed for.
        /// Ensures the layout adjusts based on size and positions relative to this design size. 
        /// </summary>
        internal static Vector2 SourceDimensions = new Vector2(750,1334);

        protected readonly PuzzleDefinition puzzleDefinition;
        protected Node2D container;
        protected readonly NodePool<MatchShapeBase> matchShapePool;

        public LayoutEngine(PuzzleDefinition def, Node2D container, NodePool<MatchShapeBase> matchShapePool)
        {
            this.puzzleDefinition = def;
            this.container = container;
            this.matchShapePool = matchShapePool;

            // With inherit set to true, a subclass without its own attribute uses its base class's
            // attribute.
            var attribute = this.GetType()
                .GetCustomAttributes(typeof(SupportedLayoutAlgorithmAttribute), true)
                .SingleOrDefault() as SupportedLayoutAlgorithmAttribute;
            if (attribute == null) {
                throw new Exception($"{this.GetType()} had no {nameof(SupportedLayoutAlgorithmAttribute)}");
            }
            // Checked before the subclass constructor body runs, so a mismatched definition fails
            // before any layout work.
            if(attribute.Algorithm != def.Layout)
            {
                throw new Exception($"Definition (id:{def.Id}) with layout {def.Layout} is not supported by {this.GetType()}");
            }
        }

        /// <summary>
        /// Renders all the shapes in the given layout, into the container provided in the constructor.
        /// </summary>
        /// <returns>The coordinates and vertices of all the created shapes.</returns>
        public IEnumerable<MatchShapePosition> CreateShapesAndPosition()
        {
            // Colouring and marker rescaling walk every child of the container, so leftover
            // children would be recoloured or break the cast there.
            if (container.GetChildCount() > 0) {
                throw new InvalidOperationException("The given container was not empty");
            }

            return CreateShapesAndPositionInternal();
        }

        /// <summary>
        /// Initialises a new MatchShape or uses the pool to retrieve one.
        /// </summary>
        protected MatchShapeBase CreateMatchShape(Vector2[] vertices, Color color)
        {
            MatchShapeBase ret;
            if (this.matchShapePool != null)
            {
                // A pooled shape only gets new vertices and a new colour. Callers set Position and
                // Pinned themselves.
                ret = this.matchShapePool.FromPool();
                ret.Vertices = vertices;
                ret.Color = color;
            }
            else
            {
                ret = new MatchShape(vertices, color);
            }

            return ret;
        }

        /// <summary>
        /// Colours the MatchShape children within a rectangle, using the given colour in the corner.
        /// The children will be mixed with the colours of each corner based on their distance towards each corner.
        /// </summary>
        protected void ColorChildrenWithinRect(Rect2 area, Color cTopLeft, Color cBottomLeft, Color cBottomRight, Color cTopRight)
        {
            foreach (Node child in container.GetChildren()) {
                var shape = child as MatchShapeBase;
                if (
                    shape != null
                    && shape.Position.x >= area.Position.x
                    && shape.Position.y >= area.Position.y
                    && shape.Position.x <= area.End.x
                    && shape.Position.y <= area.End.y
                ) {
                    // Blends vertically along both sides first, then horizontally between them,
                    // which is bilinear interpolation. At the area's centre each corner
                    // contributes a quarter. The bounds are inclusive and tested against the
                    // shape's top left.
                    var colourLeft = ColorFromGradientDistance(cTopLeft, cBottomLeft, area.Size.y, shape.Position.y - area.Position.y);
                    var colourRight = ColorFromGradientDistance(cTopRight, cBottomRight, area.Size.y, shape.Position.y - area.Position.y);
                    shape.Color = ColorFromGradientDistance(colourLeft, colourRight, area.Size.x, shape.Position.x - area.Position.x);
                }
            }
        }

        /// <summary>
        /// Returns the resultant color from two colors with respect to the distance between them, and the inverse distance to that second color. The alpha of the returned color will always be one.
        /// </summary>
        /// <param name="a">Color at the start of the gradient length.</param>
        /// <param name="b">Color at the end of the gradient length.</param>
        /// <param name="length">The length of the gradient.</param>
        /// <param name="point">A point on the gradient where the gredient of the two colors meet.</param>
        /// <returns>A mixed color of (b-a)*(point/length)+a</returns>
        protected Color ColorFromGradientDistance(Color a, Color b, float length, float point)
        {
            var delta = new Color(b.r - a.r, b.g - a.g, b.b - a.b, 1.0f);
            // Not clamped. A point outside 0 to length extrapolates beyond a or b, and a length of
            // 0 gives infinite or NaN weights. For example, a = (0,0,0), b = (1,0.5,0), length 2
            // and point 1 give (0.5,0.25,0).
            var amount = point / length;
            return new Color(a.r + (delta.r * amount), a.g + (delta.g * amount), a.b + (delta.b * amount), 1.0f);
        }

        protected struct ColorTriangle {
            public ColorVertex A;
            public ColorVertex B;
            public ColorVertex C;

            public ColorTriangle(ColorVertex a, ColorVertex b, ColorVertex c)
            {
                A = a;
                B = b;
                C = c;
            }
        }

        protected struct ColorVertex
        {
            public Vector2 Position;
            public Color Color;

            public ColorVertex(Vector2 position, Color color)
            {
                this.Position = position;
                this.Color = color;
            }

            public ColorVertex(float x, float y, Color color) : this(new Vector2(x, y), color)
            { }
        }

        /// <summary>
        /// Colours the MatchShape children within a triangle defined by three points, using the given colour for each vertex
        /// </summary>
        protected void ColorChildrenWithinTriangles(IEnumerable<ColorTriangle> triangles)
        {
            foreach (Node child in this.container.GetChildren()) {
                if (child is MatchShapeBase)
                {
                    var shape = (MatchShapeBase)child;
                    // The first containing triangle wins. A shape in no triangle keeps its current
                    // colour.
                    foreach (var triangle in triangles)
                    {
                        var bary = GetBarycentricCoordinates(shape.Position, triangle.A.Position, triangle.B.Position, triangle.C.Position);
                        if (bary != null)
                        {
                            shape.Color = ColorFromBarycentricCoordinates(triangle, (Vector3)bary);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the barycentric coordinates for a given 2D point and a triangle.
        /// The triangle will be ordered A B C with the first coordinate being u=A
        /// </summary>
        /// <returns>Null if the point lies outside the triangle. Nullable vector3 otherwise</returns>
        private Vector3? GetBarycentricCoordinates(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            Vector2 v0 = c - a, v1 = b - a, v2 = p - a;
            var dot00 = v0.Dot(v0);
            var dot01 = v0.Dot(v1);
            var dot02 = v0.Dot(v2);
            var dot11 = v1.Dot(v1);
            var dot12 = v1.Dot(v2);
            // Collinear points make this infinite, giving infinite or NaN weights. Those fail the
            // checks below, so such a triangle matches nothing.
            var invDenom = 1 / (dot00 * dot11 - dot01 * dot01);
            var u = (dot11 * dot02 - dot01 * dot12) * invDenom;
            var v = (dot00 * dot12 - dot01 * dot02) * invDenom;

            // Allow little bit of imprecision due to floating point rounding
            var epsilon = 0.000002f;
            var valid = u >= (0 - epsilon) && v >= (0 - epsilon) && (u + v) <= (1 + epsilon);
            // x weights C (from v0 = c - a), y weights B and z weights A.
            // ColorFromBarycentricCoordinates relies on this order.
            return valid ? new Vector3(u, v, 1.0f - u - v) : (Vector3?)null;
        }

        protected Color ColorFromBarycentricCoordinates(ColorTriangle triangle, Vector3 bary)
        {
            // The weights sum to 1, so a point at a vertex gets that vertex's colour, up to
            // rounding.
            var r = triangle.A.Color.r * bary.z + triangle.B.Color.r * bary.y + triangle.C.Color.r * bary.x;
            var g = triangle.A.Color.g * bary.z + triangle.B.Color.g * bary.y + triangle.C.Color.g * bary.x;
            var b = triangle.A.Color.b * bary.z + triangle.B.Color.b * bary.y + triangle.C.Color.b * bary.x;
            return new Color(r, g, b, 1.0f);
        }

        /// <summary>
        /// Creates a linear extrapolation relative to Y. First uses the raw values, then clamps the result to at most 1 if necessary
        /// </summary>
        protected Color ColorLinearExtrapolate(ColorVertex a, ColorVertex b, float val)
        {
            // Each channel is a line in y through a and b, so a and b must have different y. For
            // example, red 0.2 at y 100 and 0.6 at y 300 gives a slope of 0.002, so red is 1.0 at
            // y 500 and -0.2 at y -100.
            var rM = (a.Color.r - b.Color.r) / (a.Position.y - b.Position.y);
            var rC = a.Color.r - (rM * a.Position.y);
            var gM = (a.Color.g - b.Color.g) / (a.Position.y - b.Position.y);
            var gC = a.Color.g - (gM * a.Position.y);
            var bM = (a.Color.b - b.Color.b) / (a.Position.y - b.Position.y);
            var bC = a.Color.b - (bM * a.Position.y);

            var ret = new Color(rM * val + rC, gM * val + gC, bM * val + bC, 1.000f);

            // Only the upper bound is clamped. Negative channels pass through unchanged.
            if (ret.r > 1 || ret.g > 1 || ret.b > 1)
            {
                ret.r = Mathf.Min(ret.r, 1);
                ret.g = Mathf.Min(ret.g, 1);
                ret.b = Mathf.Min(ret.b, 1);
            }

            return ret;
        }

        protected Color RandomColorForShape()
        {
            // Only the red channel is random. Green and blue are always 0.
            return new Color(
                (float)Random.Value.NextDouble(),
                0,
                0,
                1
            );
        }

        protected abstract IEnumerable<MatchShapePosition> CreateShapesAndPositionInternal();

        public abstract void ResizeLayout(float width, float height);

        /// <summary>
        /// Rescales all of the pinned markers so they retain a similar proportion
        /// to the parent node after scaling.
        /// </summary>
        protected void RescalePinnedMarkers(float areaWidth, float areaHeight)
        {
            var scale = Mathf.Min(
                areaWidth / SourceDimensions.x,
                areaHeight / SourceDimensions.y
            );
            // Cast throws InvalidCastException if the container holds any child that is not a
            // MatchShapeBase.
            foreach(var child in container.GetChildren().Cast<MatchShapeBase>()) {
                child.RescalePinnedMarker(scale);
            }
        }
    }

    /// <summary>
    /// Indicates the LayoutAlgorithm that is supported by this container.
    /// </summary>
    public class SupportedLayoutAlgorithmAttribute : Attribute
    {
        public PuzzleDefinition.LayoutAlgorithm Algorithm { get; set; }
    }
}
