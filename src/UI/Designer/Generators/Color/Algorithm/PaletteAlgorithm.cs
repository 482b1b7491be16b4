/*
 * Picks four distinct shades from a fixed list of 18 colours grouped in adjacent pairs, never
 * taking two shades from the same pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Data;
using ColorMatch.Util;

namespace ColorMatch.UI.Designer.Generators.Color.Algorithm
{
  /// <summary>
  /// Select from a set palette of nice colours
  /// </summary>
  public class PaletteAlgorithm : ColorAlgorithm
  {
    public override IList<Godot.Color> Generate(PuzzleDefinition.LayoutAlgorithm layout)
    {
      List<Godot.Color> colors = new List<Godot.Color>();

      // Take 4 colour shades out of the shared availble pool
      var availableShades = ColorOptions.ToList();
      for (int i = 0; i < 4; i++)
      {
        var idx = random.Next(0, availableShades.Count());
        colors.Add(availableShades[idx]);

        // Both removals drop the picked shade's pair. For idx 5 they remove 5 then 4. For idx 4
        // they remove 4, then the former 5, which has shifted into slot 4. After four picks, nine
        // pairs shrink to five.
        availableShades.RemoveAt(idx);
        availableShades.RemoveAt(idx - (idx % 2));
      }
      return colors;
    }

    /// <summary>
    /// Entries form pairs (0,1), (2,3) and so on. The removal at idx - idx % 2 depends on this
    /// pairing and on an even count.
    /// </summary>
    private static Godot.Color[] ColorOptions = new[] {
        new Godot.Color(0x43BC9AFF),
        new Godot.Color(0x38A086FF),
        new Godot.Color(0x4ECC6CFF),
        new Godot.Color(0x42AE5EFF),
        new Godot.Color(0x4999DEFF),
        new Godot.Color(0x427CBAFF),
        new Godot.Color(unchecked((int)0x9758B7FF)),
        new Godot.Color(unchecked((int)0x8B44AFFF)),
        new Godot.Color(0x37495FFF),
        new Godot.Color(0x2F3E51FF),
        new Godot.Color(unchecked((int)0x97A5A5FF)),
        new Godot.Color(0x7F8C8DFF),
        new Godot.Color(unchecked((int)0xDF4A38FF)),
        new Godot.Color(unchecked((int)0xB93726FF)),
        new Godot.Color(unchecked((int)0xDF7D0DFF)),
        new Godot.Color(unchecked((int)0xCA5300FF)),
        new Godot.Color(unchecked((int)0xECC300FF)),
        new Godot.Color(unchecked((int)0xEC9B00FF)),
    };
  }
}
