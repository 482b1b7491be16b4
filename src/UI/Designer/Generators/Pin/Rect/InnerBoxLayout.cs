using ColorMatch.Util;
using System.Collections.Generic;

namespace ColorMatch.UI.Designer.Generators.Pin.Rect
{
    /// <summary>
    /// Pins a hollow inner box around the edge with variable thickness
    /// e.g.
    ///
    /// o o o o
    /// o     o
    /// o     o
    /// o o o o
    /// </summary>
    public class InnerBoxLayout : PinnedLayout
    {
        public override IEnumerable<Util.Point> Generate(int width, int height)
        {
            // The upper bound is exclusive, so offset runs from 1 to width/2 - 1. For width 8 that
            // is 1..3. Width below 2 makes Next throw.
            int offset = random.Next(1, width / 2);
            return BoxWithOffset(width, height, offset);
        }

        /// <summary>
        /// Returns the ring `offset` cells in from each edge. Its top and bottom rows are full, and
        /// each row between adds only its two end cells. A 4x4 grid with offset 0 gives 12 points.
        /// </summary>
        protected IEnumerable<Util.Point> BoxWithOffset(int width, int height, int offset)
        {
            List<Util.Point> pinIndexes = new List<Point>();

            for (int row = offset; row < height - offset; row++)
            {
                if (row == offset || row == height - (offset + 1))
                {
                    for (int col = offset; col < (width - offset); col++)
                    {
                        pinIndexes.Add(new Util.Point(col, row));
                    }
                }
                else
                {
                    pinIndexes.Add(new Util.Point(offset, row));
                    pinIndexes.Add(new Util.Point(width - (offset + 1), row));
                }
            }

            return pinIndexes;
        }
    }
}
