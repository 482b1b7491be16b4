using ColorMatch.Util;
using System.Collections.Generic;

namespace ColorMatch.UI.Designer.Generators.Pin.Rect
{
    /// <summary>
    /// Pins a hollow box along the edge of the game area
    /// </summary>
    public class EdgeBoxLayout : InnerBoxLayout
    {
        public override IEnumerable<Util.Point> Generate(int width, int height)
        {
            // Offset 0 puts the box on the outermost rows and columns.
            return BoxWithOffset(width, height, 0);
        }
    }
}
