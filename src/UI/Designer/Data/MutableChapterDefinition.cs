using System.Collections.Generic;
using ColorMatch.Data;
using System.Linq;
using Godot;

namespace ColorMatch.UI.Designer.Data
{
  /// <summary>
  /// Mutable storage of a Chapter's Definition.
  /// Inherit from read-only version for easy view access in other parts of the game.
  /// </summary>
  public class MutableChapterDefinition : ChapterDefinition
  {
    public MutableChapterDefinition(
      ChapterDefinition.ChapterGroupIcon icon,
      IList<MutablePuzzleDefinition> puzzles)
    : base(
      icon,
      puzzles.Cast<PuzzleDefinition>().ToList())
    { }

    /// <summary>
    /// Appends at the end, so the recorded index is the new last position; Puzzles and
    /// puzzleToIndexMap must stay in step.
    /// </summary>
    public void AddPuzzle(PuzzleDefinition definition)
    {
      Puzzles.Add(definition);
      puzzleToIndexMap.Add(definition, Puzzles.Count - 1);
    }

    /// <summary>
    /// Every puzzle must be a MutablePuzzleDefinition or the cast throws. OrderBy is stable, so
    /// equal estimates keep their previous order.
    /// </summary>
    public void DifficultySort()
    {
      Puzzles = Puzzles
        .OrderBy(p =>  ((MutablePuzzleDefinition)p).DifficultyEstimate).ToList();

      // Positions change on sorting, so the index map is rebuilt from scratch.
      puzzleToIndexMap = Puzzles
        .Select((p, idx) => new { p = p, idx = idx })
        .ToDictionary(a => a.p, a => a.idx);

      foreach (var puzzle in Puzzles)
      {
        GD.Print($"{puzzleToIndexMap[puzzle]} id={puzzle.Id} diff={((MutablePuzzleDefinition)puzzle).DifficultyEstimate}");
      }
    }
  }
}
