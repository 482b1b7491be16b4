/*
 * Produces a puzzle's corner colours by choosing one of three algorithms through weighted random
 * selection, with weights 4, 6 and 10. For hex layouts the result goes through
 * NormaliseForHexLayout. That method extrapolates two extra colours from the midpoints of the
 * first and second colour pairs, and rescales the colours if any channel exceeds 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GLayout = ColorMatch.PuzzleDefinition.LayoutAlgorithm;
using Godot;
using ColorAlgs = ColorMatch.UI.Designer.Generators.Color.Algorithm;
using ColorMatch.Util;

namespace ColorMatch.UI.Designer.Generators.Color
{
  public class ColorGenerator
  {
    private List<WeightedOption<ColorAlgorithm>> availableAlgorithms;
    private WeightedRandom<ColorAlgorithm> weightedRandom;

    public ColorGenerator()
    {
      weightedRandom = new WeightedRandom<ColorAlgorithm>();

      availableAlgorithms = new List<WeightedOption<ColorAlgorithm>>
      {
        new WeightedOption<ColorAlgorithm>(4f, new ColorAlgs.HSVAlgorithm()),
        new WeightedOption<ColorAlgorithm>(6f, new ColorAlgs.PaletteAlgorithm()),
        new WeightedOption<ColorAlgorithm>(10f, new ColorAlgs.ColorHuntAlgorithm())
      };
    }

    public IList<Godot.Color> GenerateRandom(GLayout layout, int width, int height)
    {
      IList<Godot.Color> colors = weightedRandom.Random(availableAlgorithms).Generate(layout);
      if (layout == GLayout.Hex)
      {
        colors = NormaliseForHexLayout(colors, width, height);
      }
      return colors;
    }

    private List<Godot.Color> NormaliseForHexLayout(IList<Godot.Color> colors, int width, int height)
    {
      var upperMiddleColor = new Godot.Color((colors[0].r + colors[1].r) / 2, (colors[0].g + colors[1].g) / 2, (colors[0].b + colors[1].b) / 2);
      var lowerMiddleColor = new Godot.Color((colors[2].r + colors[3].r) / 2, (colors[2].g + colors[3].g) / 2, (colors[2].b + colors[3].b) / 2);

      // Example: width 7 and height 17 give rowsToSpreadAround 3, rotateFactor 1.5 and
      // rowsAroundCenter (17-6)/2 = 5.
      int rowsToSpreadAround = width / 2;
      float rotateFactor = rowsToSpreadAround * 0.5f;

      int rowsAroundCenter = (height - 2 * rowsToSpreadAround) / 2;

      // Fourth point
      colors.Add(ColorLinearExtrapolate(upperMiddleColor, lowerMiddleColor, rowsAroundCenter, -rotateFactor));
      // Third point
      colors.Add(ColorLinearExtrapolate(upperMiddleColor, lowerMiddleColor, rowsAroundCenter, rowsAroundCenter + rotateFactor));

      // Renormalise colours
      float maxVal = colors.Select(c => Mathf.Max(c.r, Mathf.Max(c.g, c.b))).Max();
      // The two extrapolated colours come after the original four, so they only affect maxVal.
      // Take(4) returns the first four, divided by maxVal when it exceeds 1.
      if (maxVal > 1)
      {
        colors = colors.Select(c => new Godot.Color(c.r / maxVal, c.g / maxVal, c.b / maxVal)).ToList();
      }

      return colors.Take(4).ToList();
    }

    /// <summary>
    /// Moves from a toward c by aeDistance/acDistance of their difference on each channel. For
    /// example, a.r 0.2, c.r 0.6 and distances 4 and 6 give 0.8. A negative aeDistance goes past a,
    /// away from c.
    /// </summary>
    protected Godot.Color ColorLinearExtrapolate(Godot.Color a, Godot.Color c, float acDistance, float aeDistance)
    {
      float rDiff = a.r - c.r;
      float gDiff = a.g - c.g;
      float bDiff = a.b - c.b;

      float rChange = rDiff / -acDistance;
      float gChange = gDiff / -acDistance;
      float bChange = bDiff / -acDistance;

      return new Godot.Color(
        rChange * aeDistance + a.r,
        gChange * aeDistance + a.g,
        bChange * aeDistance + a.b
      );
    }
  }
}
