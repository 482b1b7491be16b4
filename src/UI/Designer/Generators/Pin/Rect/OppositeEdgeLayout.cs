/*
 * Pins two opposite borders of a rectangular grid, either the top and bottom rows or the left and
 * right columns, chosen at random on each call.
 */
using ColorMatch.Util;
using System.Collections.Generic;

namespace ColorMatch.UI.Designer.Generators.Pin.Rect
{
    /// <summary>
    /// Pins a horizontal or vertical column along the entire width / height
    /// </summary>
    public class OppositeEdgeLayout : PinnedLayout
    {
        public override IEnumerable<Util.Point> Generate(int width, int height)
        {
            List<Util.Point> pinIndexes = new List<Point>();
            // Next(0, 2) returns 0 or 1; 1 pins rows 0 and height - 1 across every column, giving
            // 2 × width points, and 0 pins columns 0 and width - 1, giving 2 × height.
            int orientation = random.Next(0, 2);

            if (orientation == 1)
            {
                for (int col = 0; col < width; col++)
                {
                    pinIndexes.Add(new Util.Point(col, 0));
                    pinIndexes.Add(new Util.Point(col, height - 1));
                }
            }
            else
            {
                for (int row = 0; row < height; row++)
                {
                    pinIndexes.Add(new Util.Point(0, row));
                    pinIndexes.Add(new Util.Point(width - 1, row));
                }
            }
            return pinIndexes;
        }
    }
}
