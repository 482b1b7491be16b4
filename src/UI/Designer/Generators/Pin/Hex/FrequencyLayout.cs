/*
 * Pins hex cells in a lattice of evenly spaced rows and columns, sometimes adding one cell in the
 * top and bottom rows. Generate derives the usable grid extent from the width and height, lists
 * the divisors of each extent and draws one as the spacing. Compatible repeats that arithmetic and
 * passes only when both divisor lists are non-empty, which the list indexing in Generate needs.
 */
using ColorMatch.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.UI.Designer.Generators.Pin.Hex
{
    /// <summary>
    /// Pins shapes at wrapping intervals.
    /// e.g. All rows except the bottommost are a multiple of interval, and all cols except rightmost row are a multiple of interval, when interval > 1
    /// ↓
    ///     o o . o
    ///      o . o o . o .
    ///     o o . o   o 
    ///      o . o o . o .
    ///     o o . o
    /// </summary>
    public class FrequencyLayout : PinnedLayout
    {
        public override IEnumerable<Util.Point> Generate(int width, int height)
        {
            List<Util.Point> pinIndexes = new List<Point>();

            bool useHalf = random.NextDouble() > 0.2;
            bool verticalCap = random.NextDouble() > 0.7;

            // For width 7, height 13: xMax = 4 and yMax = (13 - 6) / 2 + 1 = 4, so x spacing comes
            // from the divisors of 3 including 1, [1, 3], and y spacing from those from 2 upward,
            // [3].
            int xMax = (width / 2) + 1;
            int yMax = (height - 2 * (xMax - 1)) / 2 + 1;

            IList<int> xIntervalOpts = FindDivisors(xMax - 1, true);
            IList<int> yIntervalOpts = FindDivisors(yMax - 1, false);
            // Without useHalf the largest divisor is left out of the draw; Math.Max keeps the
            // upper bound at least 1, so a one-option list still yields index 0.
            int xIntervalIndex = random.Next(0, Math.Max(xIntervalOpts.Count()- (useHalf ? 0 : 1), 1));
            int yIntervalIndex = random.Next(0, Math.Max(yIntervalOpts.Count() - (useHalf ? 0 : 1), 1));
            int xInterval = xIntervalOpts[xIntervalIndex];
            int yInterval = yIntervalOpts[yIntervalIndex];

            int xOffset = 1 - (width / 2) % 2;

            for (int y = width / 2; y < height - (width / 2); y += 2) // rows
            {
                int maxWidth = ((width + 1) / 2) - ((y % 2) == xOffset ? 1 : 0);
                for (int x = 0; x < maxWidth; x++)
                {
                    if ((x % xInterval == 0) && ((y - (width / 2)) / 2 % yInterval == 0))
                    {
                        pinIndexes.Add(new Util.Point(x, y));
                    }
                }
            }

            if (verticalCap)
            {
                // The cap cell sits near the middle column, e.g. column 1 for width 7.
                pinIndexes.Add(new Util.Point((xMax / 2) + xOffset - 1, 0));
                pinIndexes.Add(new Util.Point((xMax / 2) + xOffset - 1, height - 1));
            }

            return pinIndexes;
        }

        private IList<int> FindDivisors(int num, bool includeOne)
        {
            List<int> options = new List<int>();
            for (int i = includeOne ? 1 : 2; i <= num; i++)
            {
                if (num % i == 0)
                {
                    options.Add(i);
                }
            }
            return options;
        }

        public override bool Compatible(int width, int height)
        {
            int xMax = (width / 2) + 1;
            int yMax = (height - 2 * (xMax - 1)) / 2 + 1;
            bool xInter = FindDivisors(xMax - 1, true).Count() >= 1;
            bool yInter = FindDivisors(yMax - 1, false).Count() >= 1;

            return xInter && yInter;
        }
    }
}
