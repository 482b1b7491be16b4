/*
 * Pins hex cells on two opposite edges, chosen with equal chance. One option pins the first and
 * last cell of alternate middle rows. The other pins widening runs at the top and bottom.
 */
using System;
using System.Collections.Generic;
using ColorMatch.Util;

namespace ColorMatch.UI.Designer.Generators.Pin.Hex
{
  public class OppositeEdgeLayout : PinnedLayout
  {
    public override IEnumerable<Point> Generate(int width, int height)
    {
      if (!(random.NextDouble() > 0.5))
      {
        return TopBottomLayout(width, height);
      }
      
      return LeftRightLayout(width, height);
    }

    private IEnumerable<Point> LeftRightLayout(int width, int height)
    {
      List<Point> indexes = new List<Point>();
      for (int y = width / 2; y < height - width / 2; y += 2)
      {
        int oddSpacing = 1 - width / 2 % 2;
        // Row length is (width+1)/2, one less on rows whose parity equals oddSpacing. Width 7
        // gives oddSpacing 0, so starting at y 3 visits only odd rows of 4 cells.
        int maxWidth = (width + 1) / 2 - (y % 2 == oddSpacing ? 1 : 0);

        indexes.Add(new Point(0, y));
        indexes.Add(new Point(maxWidth - 1, y));
      }
      return indexes;
    }

    private IEnumerable<Point> TopBottomLayout(int width, int height)
    {
      List<Point> indexes = new List<Point>();

      for (int y = 0; y <= width / 2; y++)
      {
        int oddSpacing = 1 - width / 2 % 2;
        int maxWidth = (width + 1) / 2 - (y % 2 == oddSpacing ? 1 : 0);

        // Centred runs widen by one cell per row. Width 7 pins (1,0) on row 0 and (1,1) and (2,1)
        // on row 1, mirrored from the bottom.
        int rowSize = Math.Min(Math.Min(y + 1, height - y), maxWidth);
        int rowOffset = maxWidth / 2 - rowSize / 2;

        int sX = rowOffset;
        int eX = rowOffset + (rowSize - 1);

        //upper
        indexes.Add(new Point(sX, y));
        if (sX != eX)
        {
          indexes.Add(new Point(eX, y));
        }

        // lower
        indexes.Add(new Point(sX, height - 1 - y));
        if (sX != eX)
        {
          indexes.Add(new Point(eX, height - 1 - y));
        }
      }

      return indexes;
    }
  }
}
