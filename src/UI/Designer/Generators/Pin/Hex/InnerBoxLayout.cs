using System;
using System.Collections.Generic;
using ColorMatch.Util;

namespace ColorMatch.UI.Designer.Generators.Pin.Hex
{
  /// <summary>
  /// Pins a rectangle on the inside, going towards centre.
  /// In comparison the <see cref="EdgeBoxLayout"/> is on the edge,
  /// allowing the corners of the grid to be solved.
  /// </summary>
  public class InnerBoxLayout : PinnedLayout
  {
    /// <summary>
    /// Box width is always odd, 1 + 2k, with k from 1 (or from 0 in about 40% of calls) up to width
    /// / 2. Height starts at height - 4 and shrinks in steps of 4, by at least 4 when the box takes
    /// the full width. E.g. 7x17 gives widths 3, 5 or 7 and heights 13 or 9.
    /// </summary>
    public override IEnumerable<Point> Generate(int width, int height)
    {
      bool allowOdd = random.NextDouble() > 0.6;
      int actualWidth = width;
      int actualHeight = height - 4;
      int boxWidth = 1 + random.Next(allowOdd ? 0 : 1, actualWidth / 2 + 1) * 2;
      int boxSizeVariance = (actualHeight - 7) / 4;
      int boxHeight = actualHeight - random.Next(boxWidth == actualWidth ? 1 : 0, boxSizeVariance + 1) * 4;

      // Handle cutting off the dogs ear
      if (boxWidth > boxHeight - 2)
      {
        // Keeps the width at most height - 2 so the tapered ends fit.
        boxWidth = boxHeight - 2;
      }

      return BoxInArea(boxWidth, boxHeight, width, height);
    }


    protected IEnumerable<Point> BoxInArea(int boxWidth, int boxHeight, int width, int height)
    {
      List<Point> indexes = new List<Point>();

      int xOffset = (width - boxWidth) / 2;
      int yOffset = (height - boxHeight) / 2;
      // Opposite sense to oddSpacing in MutablePuzzleDefinition: rows with y % 2 == oddSpacing
      // hold one fewer cell. E.g. width 7 gives rows of 3 and 4 cells alternately, starting with
      // 3.
      int oddSpacing = 1 - width / 2 % 2;

      // Do top and bottom area with a dog's ear
      if (boxWidth > 1)
      {
        // Only the two end cells of each tapered row are pinned, mirrored to the bottom rows.
        for (int y = 0; y < boxWidth / 2; y++)
        {
          int maxWidth = (width + 1) / 2 - (y % 2 == oddSpacing ? 1 : 0);
          int rowSize = Math.Min(Math.Min(y + 1, boxHeight - y), maxWidth);
          int rowOffset = maxWidth / 2 - rowSize / 2;

          int sX = rowOffset;
          int eX = rowOffset + (rowSize - 1);

          //upper
          indexes.Add(new Point(sX, y + yOffset));
          if (sX != eX)
          {
            indexes.Add(new Point(eX, y + yOffset));
          }

          // lower
          indexes.Add(new Point(sX, height - (y + yOffset + 1)));
          if (sX != eX)
          {
            indexes.Add(new Point(eX, height - (y + yOffset + 1)));
          }
        }
      }

      int leftX = xOffset / 2;
      // Sides step two rows at a time, since a column lines up vertically every second row.
      for (int y = boxWidth / 2; y < boxHeight - boxWidth / 2; y += 2)
      {
        indexes.Add(new Point(leftX, y + yOffset));
        if (boxWidth > 1)
        {
          indexes.Add(new Point(leftX + boxWidth / 2, y + yOffset));
        }
      }

      return indexes;
    }

    /// <summary>
    /// Needs width / 2 above 2 (width at least 6) and height at least 11.
    /// </summary>
    public override bool Compatible(int width, int height)
    {
      // check a box can fit in the middle to be at least 1 point wide
      return width / 2 + 1 - 2 > 1 &&
             height >= 11;
    }
  }
}
