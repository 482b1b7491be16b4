/*
 * Picks four colours from a JSON list of ColorHunt palettes. The file is read and parsed on the
 * first Generate call and cached in options. Each call then chooses one palette at random and
 * rotates its colour order by a random offset. Each entry's Code string is split into four hex
 * colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Data;
using Godot;
using Newtonsoft.Json;

namespace ColorMatch.UI.Designer.Generators.Color.Algorithm
{
  /// <summary>
  /// Select from a randomly pre-generated selection of palettes
  /// from colorhunt.co.
  /// </summary>
  public class ColorHuntAlgorithm : ColorAlgorithm
  {
    private const string ColorOptionsPath = "res://UI/Designer/Generators/Color/Algorithm/ColorHuntData.json";
    private List<Godot.Color[]> options;

    public override IList<Godot.Color> Generate(PuzzleDefinition.LayoutAlgorithm layout)
    {
      if (options == null)
      {
        LoadOptions();
      }

      // Rotation example: with colours A, B, C, D and rotate 1, the sort keys are 1, 2, 3, 0,
      // giving D, A, B, C.
      var colors = options[random.Next(0, options.Count())];
      var rotate = random.Next(0, colors.Length); // N.B. Only really need to go to 4 here

      return colors
        .Select((c, i) => new { c = c, i = i })
        .OrderBy(a => (a.i + rotate) % colors.Length)
        .Select(a => a.c)
        .ToList();
    }

    private void LoadOptions()
    {
      var file = new File();
      var error = file.Open(ColorOptionsPath, File.ModeFlags.Read);
      if (error != Error.Ok)
      {
        throw new ApplicationException($"Unable to open ColorHunt data file at '{ColorOptionsPath}'. Got error {error}");
      }

      var text = file.GetAsText();
      file.Close();

      // An empty or null parse is rejected, so options always holds at least one palette for the
      // random index.
      var palettes = JsonConvert.DeserializeObject<IEnumerable<ColorHuntData>>(text);
      if (palettes == null || !palettes.Any())
      {
        throw new ApplicationException("ColorHuntAlgorithm got 0 Chapters after parsing data");
      }

      options = palettes.Select(data => data.Colors).ToList();
    }

    protected class ColorHuntData
    {
      public int Id;
      public string Code;
      public DateTime Date;
      public int Likes;

      public Godot.Color[] Colors
      {
        get
        {
          // Code must be exactly 24 characters, read as four consecutive 6-character hex strings.
          if (Code.Length != 24)
          {
            throw new ApplicationException(
              "Unrecognised data format when parsing ColorHunt entry. Got '" + Code + "'. Has the format changed?");
          }

          return new[]
          {
            new Godot.Color(Code.Substring(0, 6)),
            new Godot.Color(Code.Substring(6, 6)),
            new Godot.Color(Code.Substring(12, 6)),
            new Godot.Color(Code.Substring(18, 6))
          };
        }
      }
    }
  }
}
