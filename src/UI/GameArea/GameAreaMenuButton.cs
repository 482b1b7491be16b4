/*
 * Draws the button as a filled circle whose diameter is the smaller side. The colour comes from
 * the flat style box for the current state, falling back to "normal" and then red. [Tool] makes it
 * draw in the editor as well.
 */
using Godot;

namespace ColorMatch.UI.GameArea
{
    [Tool]
    public class GameAreaMenuButton : Button
    {
        public override void _Draw()
        {
            var color = new Color(1, 0, 0, 1);
            var styleBox = GetStyleboxForDrawMode(GetDrawMode()) as StyleBoxFlat;
            if (styleBox != null)
            {
                color = styleBox.BgColor;
            }

            var radius = Mathf.Min(RectSize.x, RectSize.y) / 2.0f;
            DrawCircle(RectSize / 2.0f, radius, color);
        }

        private StyleBox GetStyleboxForDrawMode(DrawMode drawMode)
        {
            StyleBox inMode = null;
            switch (drawMode)
            {
                case DrawMode.Hover:
                    inMode = GetStylebox("hover");
                    break;
                case DrawMode.Pressed:
                case DrawMode.HoverPressed:
                    inMode = GetStylebox("pressed");
                    break;
            }

            return inMode ?? GetStylebox("normal");
        }
    }
}
