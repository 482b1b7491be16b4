/*
 * Holds a polygon and a hidden pinned-marker circle under one Node2D. Whenever the vertices
 * change, it keeps the polygon, its cached bounding box and the marker's position in step. The
 * marker sits at the floored bounding-box centre, its visibility is the Pinned state, and its
 * scale can be corrected for the parent's scale.
 */
using Godot;

namespace ColorMatch.Game
{
    /// <summary>
    /// A base class for a 2D shape that occupies a position in the match area.
    /// </summary>
    public class MatchShapeBase : Node2D
    {
        protected Polygon2D shape;
        private MatchShapePinnedMarker pinnedMarker;
        /// <summary>
        /// Cached so subclasses can size their animations without scanning the vertices again.
        /// </summary>
        protected Rect2 boundingRect;

        virtual public Vector2[] Vertices
        {
            set
            {
                this.shape.Polygon = value;
                // The box is recomputed before the marker position below reads it.
                this.boundingRect = this.GetBoundingBox2DFromVertices(value);
                this.pinnedMarker.Position = new Vector2(
                    Mathf.Floor(this.boundingRect.Size.x / 2),
                    Mathf.Floor(this.boundingRect.Size.y / 2)
                );
            }
        }

        public MatchShapeBase(Vector2[] vertices, Color color)
        {
            this.boundingRect = GetBoundingBox2DFromVertices(vertices);

            this.shape = new Polygon2D {
                Polygon = vertices,
                Color = color,
            };
            AddChild(this.shape);

            this.pinnedMarker = new MatchShapePinnedMarker {
                Position = new Vector2(
                    Mathf.Floor(this.boundingRect.Size.x / 2),
                    Mathf.Floor(this.boundingRect.Size.y / 2)
                ),
                Visible = false
            };
            AddChild(this.pinnedMarker);
        }

        public MatchShapeBase() : this(
            new Vector2[] {
                new Vector2(0, 0),
                new Vector2(10, 5),
                new Vector2(0, 10)
            },
            new Color(1, 0, 0, 1))
        { }

        private Rect2 GetBoundingBox2DFromVertices(Vector2[] vertices)
        {
            // Min and max start at zero, so the box always includes the origin: vertices (2,3),
            // (10,5), (4,8) give a rect at (0,0) of size 10 by 8.
            var minX = 0f;
            var minY = 0f;
            var maxX = 0f;
            var maxY = 0f;

            for (var i = 0; i < vertices.Length; i++) {
                if (vertices[i].x < minX) {
                    minX = vertices[i].x;
                }
                if (vertices[i].x > maxX) {
                    maxX = vertices[i].x;
                }
                if (vertices[i].y < minY) {
                    minY = vertices[i].y;
                }
                if (vertices[i].y > maxY) {
                    maxY = vertices[i].y;
                }
            }

            return new Rect2(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Rescale the pinned marker so it retains a similar proportion
        /// to the parent node after scaling.
        /// </summary>
        public void RescalePinnedMarker(float areaScale)
        {
            // The parent must be a Node2D here. With parent scale 0.5 and areaScale 0.5 the marker
            // gets scale 2*0.5 = 1, so its on-screen scale equals areaScale whatever the parent's
            // scale.
            var parent = (Node2D)this.GetParent();

            var parentScale = parent.Scale;
            var inversedParentScale = new Vector2(1 / parentScale.x, 1 / parentScale.y);

            this.pinnedMarker.Scale = inversedParentScale * areaScale;
        }

        public bool Pinned
        {
            get => this.pinnedMarker.Visible;
            set => this.pinnedMarker.Visible = value;
        }

        public Color Color
        {
            get => this.shape.Color;
            set => this.shape.Color = value;
        }

        public Vector2 Bounds => boundingRect.Size;
    }
}
