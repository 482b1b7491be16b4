/*
 * Builds four colours that share one saturation and value, with hues spread around the wheel from
 * a random offset by a random step.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Data;

namespace ColorMatch.UI.Designer.Generators.Color.Algorithm
{
  /// <summary>
  /// Generates a random palette of colours within HSV space to a specified range.
  /// </summary>
  public class HSVAlgorithm : ColorAlgorithm
  {
    public override IList<Godot.Color> Generate(PuzzleDefinition.LayoutAlgorithm layout)
    {
      List<Godot.Color> colors = new List<Godot.Color>();
      float intensity = (float)(0.65 + random.NextDouble() * 0.3);
      float saturation = (float)(0.6 + random.NextDouble() * 0.4);
      float offset = (float)random.NextDouble();
      float step = (float)(0.1 + random.NextDouble() * 0.6);
      // Steps above 0.4 jump by 0.2, so step lands in 0.1–0.4 or 0.6–0.9.
      if (step > 0.4f)
      {
        step += 0.2f;
      }
      for (int i = 0; i < 4; i++)
      {
        // Hue i is about offset + step·i, jittered by up to ±0.2·step and wrapped into 0–1. For
        // example, offset 0.9, step 0.2, jitter 1 and i 1 give 1.1, which wraps to 0.1.
        float hue = Mathf.PosMod(offset + (step * (i - 1) + (0.8f + (float)random.NextDouble() * 0.4f) * step), 1);
        Godot.Color c = Godot.Color.FromHsv(hue, saturation, intensity);
        colors.Add(c);
      }

      if ((layout == PuzzleDefinition.LayoutAlgorithm.Rect)
          && (random.NextDouble() <= 0.025))
      {
        //Cause a singleton pin
        int colorIndex = random.Next(0, colors.Count);
        // Only for Rect. The chosen colour keeps its hue but gets a low saturation (0.05 plus up
        // to 0.22 of the old one) and up to 25% more value, capped at 1.
        float newSaturation = 0.05f + (float)random.NextDouble() * 0.22f * (colors[colorIndex]).s;
        float newIntensity = Mathf.Clamp((colors[colorIndex]).v * (1f + (float)random.NextDouble() * 0.25f), 0f, 1f);
        colors[colorIndex] = Godot.Color.FromHsv((colors[colorIndex]).h, newSaturation, newIntensity);
      }

      return colors;
    }
  }
}
