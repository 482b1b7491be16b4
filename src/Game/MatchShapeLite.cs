using Godot;
using ColorMatch.UI;

namespace ColorMatch.Game
{
    /// <summary>
    /// A lightweight version of the match shape, for pure rendering.
    /// </summary>
    public class MatchShapeLite : MatchShapeBase
    {
        public MatchShapeLite(Vector2[] vertices, Color color) : base(vertices, color)
        {
        }

        /// <summary>
        /// NodePool needs this parameterless constructor to create pooled shapes.
        /// </summary>
        public MatchShapeLite() : this(
            new Vector2[] {
                new Vector2(0, 0),
                new Vector2(10, 5),
                new Vector2(0, 10)
            },
            new Color(1, 0, 0, 1))
        { }
    }
}
