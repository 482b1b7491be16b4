/*
 * Editable puzzle definition for the designer. It can be deserialised directly, have its layout,
 * size, colours and pins replaced in place, and receive an id once. It also scores its difficulty
 * lazily. DifficultyEstimate lays the puzzle out through the layout engine and indexes the shapes
 * in a Width×Height grid. It then sums a per-shape neighbour similarity built from GetNeighbours
 * and ColorDifference, and caches that sum until Update zeroes it.
 */
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Data;
using ColorMatch.Game;
using ColorMatch.Game.Layout;
using ColorMatch.Util;
using Godot;
using Newtonsoft.Json;

namespace ColorMatch.UI.Designer.Data
{
  /// <summary>
  /// Mutable storage of a Puzzle's Definition.
  /// </summary>
  public class MutablePuzzleDefinition : PuzzleDefinition
  {
    /// <summary>
    /// Cached difficulty sum. 0 means not yet computed, so a puzzle whose real sum is 0 is
    /// recomputed on every read.
    /// </summary>
    private float difficulty;

    public MutablePuzzleDefinition(PuzzleDefinition def) : base(
      def.Id, def.Layout, def.Width, def.Height, def.ColorPoints, def.PinnedIndexes)
    {
    }

    [JsonConstructor]
    protected MutablePuzzleDefinition(
      int id,
      LayoutAlgorithm layout,
      int width,
      int height,
      IList<Godot.Color> colors,
      IEnumerable<Point> pinned)
    : base(id, layout, width, height, colors, pinned)
    { }

    /// <summary>
    /// Overwrites the layout properties of this same instance, so chapter lists and id maps that
    /// already hold it see the change without re-registration.
    /// </summary>
    public void Update(
      LayoutAlgorithm layout,
      int width,
      int height,
      IList<Godot.Color> colors,
      IEnumerable<Point> pinned)
    {
      Layout = layout;
      Width = width;
      Height = height;
      ColorPoints = colors;
      PinnedIndexes = pinned;

      // These base calls follow the assignments so anything they derive uses the new values.
      // Zeroing difficulty forces DifficultyEstimate to rebuild.
      PopulatePinnedMap();
      InvalidateHash();

      difficulty = 0;
    }

    public void AssignId(int id)
    {
      // An Id of 0 marks a puzzle with no id yet. A second assignment throws rather than changing
      // an id the manager's maps may already be keyed on.
      if (Id != 0)
      {
        throw new System.InvalidOperationException($"PuzzleDefinition already had an id ({Id})");
      }

      Id = id;
    }

    public float DifficultyEstimate
    {
      get
      {
        if (difficulty == 0)
        {
          var area = new Node2D();
          var layoutEngine = LayoutEngineFactory.CreateLayoutEngine(this, area, null);

          var shapes = layoutEngine.CreateShapesAndPosition();

          MatchShapeBase[,] grid = new MatchShapeBase[Width, Height];
          foreach (var shapePos in shapes)
          {
            grid[shapePos.Position.x, shapePos.Position.y] = shapePos.MatchShape;
          }

          int edgeLength;
          int heightUsed;

          // Steps here per side
          if (Layout == LayoutAlgorithm.Rect)
          {
            // Rect example: a 5×4 grid has 4 steps along the top and bottom edges and 3 down each
            // side.
            edgeLength = Width - 1;
            heightUsed = Height - 1;
          }
          else if (Layout == LayoutAlgorithm.Hex)
          {
            // Hex example: Width 7 and Height 17 give edgeLength 7/2+1 = 4 and heightUsed
            // (8+1)-(4-1) = 6.
            edgeLength = Width / 2 + 1;
            heightUsed = (Height / 2 + 1) - (edgeLength - 1);
          }
          else
          {
            throw new System.NotImplementedException();
          }

          // Colour change per step along each side, going corner 0→1, 1→2, 2→3 and 3→0. For
          // example, a corner difference of 0.3 over 3 steps is 0.1 per step.
          float tlDiff = (ColorDifference(ColorPoints[0], ColorPoints[1])) / edgeLength;
          float rtDiff = (ColorDifference(ColorPoints[1], ColorPoints[2])) / heightUsed;
          float brDiff = (ColorDifference(ColorPoints[2], ColorPoints[3])) / edgeLength;
          float lbDiff = (ColorDifference(ColorPoints[3], ColorPoints[0])) / heightUsed;
          // Similarity of the smallest per-step change. Steps of 0.1, 0.05, 0.2 and 0.08 give
          // 0.95.
          float pointMin = 1f - new[] { tlDiff, rtDiff, brDiff, lbDiff }.Min();

          for (int y = 0; y < Height; y++)
          {
            for (int x = 0; x < Width; x++)
            {
              var shape = grid[x, y];
              float estimate = 0;
              // Empty and pinned cells add nothing. Each other shape adds its mean similarity (1
              // minus ColorDifference) to its neighbours, and a missing neighbour counts as
              // 0.8×pointMin.
              if (shape != null && !shape.Pinned)
              {
                var neighbours = GetNeighbours(grid, x, y);
                foreach (var neighbour in neighbours)
                {
                  if (neighbour == null)
                  {
                    estimate += pointMin * 0.8f;
                  }
                  else
                  {
                    estimate += (1f - ColorDifference(shape.Color, neighbour.Color));
                  }
                }

                estimate /= neighbours.Count();

                difficulty += estimate;
              }
            }
          }

          area.QueueFree();
        }

        return difficulty;
      }
    }

    /// <summary>
    /// Rect returns four neighbours. Hex returns six: two at the same x two rows away, and four one
    /// row away at x shifted by oddSpacing or oddSpacing-1. Off-grid positions are null.
    /// </summary>
    private MatchShapeBase[] GetNeighbours(MatchShapeBase[,] grid, int x, int y)
    {
      if (Layout == LayoutAlgorithm.Rect)
      {
        var top = y == 0 ? null : grid[x, y - 1];
        var bot = y == Height - 1 ? null : grid[x, y + 1];
        var lef = (x == 0) ? null : grid[x - 1, y];
        var rig = (x == Width - 1) ? null : grid[x + 1, y];

        return new[] { top, rig, bot, lef };
      }
      else if (Layout == LayoutAlgorithm.Hex)
      {
        int edgeLength = Width / 2 + 1;
        int oddSpacing = Width / 2 % 2;

        var top = y < 2 ? null : grid[x, y - 2];
        var tr = x == edgeLength - 1 || y < 1 ? null : grid[x + oddSpacing, y - 1];
        var br = x == edgeLength - 1 || y > Height - 2 ? null : grid[x + oddSpacing, y + 1];
        var bot = y >= Height - 2 ? null : grid[x, y + 2];
        var tl = ((x == 0 && oddSpacing == 0) || y < 1) ? null : grid[x - 1 + oddSpacing, y - 1];
        var bl = ((x == 0 && oddSpacing == 0) || y > Height - 2) ? null : grid[x - 1 + oddSpacing, y + 1];

        return new[] { top, tr, br, bot, tl, bl };
      }

      throw new System.NotImplementedException();
    }

    private float ColorDifference(Godot.Color a, Godot.Color b)
    {
      // Mean absolute RGB difference. For example, (1,0,0) against (0,0,0) gives 1/3.
      return ((Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b)) / 3);
    }
  }
}
