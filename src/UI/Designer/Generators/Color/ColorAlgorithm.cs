/*
 * Base for palette generators: each instance holds its own Random and returns a colour list for a
 * given layout.
 */
using System;
using System.Collections.Generic;
using ColorMatch.Data;
using ColorMatch.Util;
using Godot;

namespace ColorMatch.UI.Designer.Generators.Color
{
  public abstract class ColorAlgorithm
  {
    protected Random random;

    public ColorAlgorithm()
    {
      random = new Random();
    }

    public abstract IList<Godot.Color> Generate(PuzzleDefinition.LayoutAlgorithm layout);
  }
}
