/*
 * Draws a translucent dark grey filled circle of Radius, centred on its own origin, to mark a
 * pinned shape.
 */
using Godot;
using ColorMatch.Util;
using ColorMatch.Data;

namespace ColorMatch.Game
{
    public class MatchShapePinnedMarker : Node2D
    {
        [Export]
        public float Radius = 8f;

        public override void _Draw()
        {
            DrawCircle(new Vector2(0, 0), Radius, new Color(0.140f, 0.140f, 0.140f, 0.62f));
        }
    }
}
