/*
 * Shows a puzzle in the designer without play: shapes cannot be dragged, and tapping one toggles
 * whether it is pinned, then raises PinnedChanged. The pinned grid positions can be read back, and
 * IsDeterministic tells whether every pair of colours is far enough apart to tell the shapes
 * apart.
 */
using ColorMatch.Game;
using Godot;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Util;

namespace ColorMatch.UI.Designer
{
  public class MatchAreaDesigner : MatchArea
  {
    public MatchAreaDesigner(PuzzleDefinition puzzleDefinition, NodePool<MatchShapeBase> shapePool) : base(puzzleDefinition, null, shapePool)
    {

    }

    protected override Dictionary<MatchShapeBase, MatchShapePosition> CreateChildren(PuzzleDefinition definition,
      NodePool<MatchShapeBase> shapePool)
    {
      // Dragging is switched off on every created shape, so designer taps only select.
      var shapePositions = base.CreateChildren(definition, shapePool);
      foreach (var matchShape in shapePositions.Keys)
      {
        ((MatchShape)matchShape).CanDrag = false;
      }
      return shapePositions;
    }

    [Signal]
    public delegate void PinnedChanged();

    protected override void OnMatchShapeInteracted(MatchShape matchShape)
    {
      // noop
    }

    protected override void OnMatchShapeSelected(MatchShape matchShape)
    {
      // Each tap flips the pin state, so a second tap on the same shape unpins it.
      matchShape.Pinned = !matchShape.Pinned;

      EmitSignal(nameof(PinnedChanged));
    }

    public IEnumerable<Point> GetPinnedIndexes()
    {
      // Returns grid positions, not shapes, as a list built at call time.
      return positionMap.Values
        .Where(msp => msp.MatchShape.Pinned)
        .Select(msp => msp.Position)
        .ToList();
    }

    /// <summary>
    /// Sorts colours by red and compares each with the next ones; a pair whose summed channel
    /// difference is under threshold fails. With 0.025, (0.10, 0.5, 0.5) against (0.11, 0.5, 0.51)
    /// sums to 0.02 and fails. With fewer than two shapes it returns true.
    /// </summary>
    public bool IsDeterministic(float threshold = 0.025f)
    {
      // shapes must not have the same color, nor a color too similar
      Color[] sortedColors = positionMap.Values
        .Select(msp => msp.MatchShape.Color)
        .OrderBy(c => c.r)
        .ToArray();

      for (int i = 0; i < sortedColors.Count() - 1; i++)
      {
        Color prevColor = sortedColors[i];
        int compareIndex = i + 1;
        Color thisColor;
        // The next colour is always compared; further ones only while the red gap stays under
        // threshold, since after that every later colour's red gap alone reaches it.
        do
        {
          thisColor = sortedColors[compareIndex];
          if (Mathf.Abs(thisColor.r - prevColor.r) +
              Mathf.Abs(thisColor.g - prevColor.g) +
              Mathf.Abs(thisColor.b - prevColor.b) < threshold)
          {
            GD.Print("Colour " + thisColor.ToHtml(false) + " was too close to " + prevColor.ToHtml(false));
            // diff too small
            return false;
          }
          compareIndex++;

        } while (Mathf.Abs(thisColor.r - prevColor.r) < threshold && compareIndex < sortedColors.Count());
      }
      // not close enough. SUCCESS
      return true;
    }
  }
}
