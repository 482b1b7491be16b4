using ColorMatch.Util;
using System.Collections.Generic;

namespace ColorMatch.UI.Designer.Generators.Pin.Rect
{

    /// <summary>
    /// Pins squares if x + y is odd / even
    /// e.g.
    /// 
    /// o   o   o   o
    /// 
    /// o o o o o o o
    /// 
    /// o   o   o   o
    /// 
    /// o o o o o o o
    ///
    /// o   o   o   o
    /// </summary>
    public class OddSquaresLayout : PinnedLayout
    {
        public override IEnumerable<Util.Point> Generate(int width, int height)
        {
            List<Util.Point> pinIndexes = new List<Point>();
            // Next(0, 2) yields 0 or 1.
            int parity = random.Next(0, 2);
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    // This matches (col + row) % 2, so pins form a checkerboard. Parity 0 includes
                    // cell (0,0).
                    if ((col + (row % 2)) % 2 == parity)
                    {
                        pinIndexes.Add(new Util.Point(col, row));
                    }
                }
            }
            return pinIndexes;
        }
    }
}
