/*
 * Pins the outer border of a rectangular grid plus a cross through its middle row and column.
 */
using ColorMatch.Util;
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.UI.Designer.Generators.Pin.Rect
{
    /// <summary>
    /// Pins a box along the edge with a middle cross
    /// </summary>
    public class PlusBoxLayout : InnerBoxLayout
    {
        public override IEnumerable<Util.Point> Generate(int width, int height)
        {
            List<Util.Point> edgeBoxPoints = BoxWithOffset(width, height, 0).ToList();
            // Cross in middle
            for (int row = 1; row < height - 1; row++)
            {
                edgeBoxPoints.Add(new Util.Point(width / 2, row));
            }
            for (int col = 1; col < width - 1; col++)
            {
                // The vertical loop already pinned the centre cell, so it is skipped here; for a 5
                // × 5 grid the cross adds (2,1), (2,2), (2,3), (1,2) and (3,2).
                if (col != width / 2)
                {
                    edgeBoxPoints.Add(new Util.Point(col, height / 2));
                }
            }
            return edgeBoxPoints;
        }

        public override bool Compatible(int width, int height)
        {
            return width % 2 == 1 && height % 2 == 1 && width > 4 && height > 4;
        }
    }
}
