using ColorMatch.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.UI.Designer.Generators.Pin.Rect
{
    /// <summary>
    /// Pins shapes at wrapping intervals.
    /// e.g. All rows except bottom row are a multiple of interval, and all cols except rightmost row are a multiple of interval, when interval > 1
    /// ↓
    /// o o | o o
    /// ~ ~ ~ ~ ~
    /// o o | o o
    /// ~ ~ ~ ~ ~
    /// o o | o o
    /// </summary>
    public class FrequencyLayout : PinnedLayout
    {
        public override IEnumerable<Util.Point> Generate(int width, int height)
        {
            List<Util.Point> pinIndexes = new List<Point>();

            // Only about 25% of the time can the largest interval, the size minus 1 itself, be
            // picked; it pins only the first and last line.
            bool useHalf = random.NextDouble() < 0.25;

            // Intervals divide width - 1 so pins reach the last column too: width 7 gives 2, 3 and
            // 6.
            IList<int> xIntervalOpts = FindDivisors(width - 1);
            IList<int> yIntervalOpts = FindDivisors(height - 1);

            var xIntervalIndex = random.Next(0, Math.Max(xIntervalOpts.Count() - (useHalf ? 0 : 1), 1));
            var yIntervalIndex = random.Next(0, Math.Max(yIntervalOpts.Count() - (useHalf ? 0: 1), 1));
            int xInterval = xIntervalOpts[xIntervalIndex];
            int yInterval = yIntervalOpts[yIntervalIndex];

            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                {
                    if (((col % xInterval) == 0) &&
                        ((row % yInterval) == 0))
                    {
                        pinIndexes.Add(new Util.Point(col, row));
                    }
                }
            }

            return pinIndexes;
        }

        private IList<int> FindDivisors(int num)
        {
            List<int> options = new List<int>();
            for (int i = 2; i <= num; i++)
            {
                if (num % i == 0)
                {
                    options.Add(i);
                }
            }
            return options;
        }

        /// <summary>
        /// Each side needs an interval of 2 or more, and one side needs two options so that
        /// dropping the largest still leaves a choice. A 3 by 3 grid has one option per side and is
        /// rejected.
        /// </summary>
        public override bool Compatible(int width, int height)
        {
            int xOpts = FindDivisors(width - 1).Count();
            int yOpts = FindDivisors(height - 1).Count();

            return xOpts >= 1 && yOpts >= 1 && (xOpts > 1 || yOpts > 1);
        }
    }
}
