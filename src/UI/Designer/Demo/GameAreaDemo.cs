/*
 * Game area variant that plays a scripted showcase instead of an interactive puzzle. Init stores
 * the puzzles and initialises the base with no puzzle, so no match area is built. Demo then
 * creates MatchAreaDemo instances itself: it reveals and shuffles the main puzzle, waits for it to
 * be solved, hides it, and cycles through each preview. Each step awaits a timer or a signal, so
 * the awaits fix the order.
 */
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Data;
using ColorMatch.Game;
using ColorMatch.UI.GameArea;
using ColorMatch.Util;
using Godot;

namespace ColorMatch.UI.Designer.Demo
{
  [PackedScene("res://UI/Designer/Demo/GameAreaDemo.tscn")]
  public class GameAreaDemo : GameArea.GameArea
  {
    private PuzzleDefinition mainPuzzle;
    private IList<PuzzleDefinition> additionalPreviews;

    public void Init(PuzzleDefinition mainPuzzle, IList<PuzzleDefinition> additionalPreviews)
    {
      this.mainPuzzle = mainPuzzle;
      this.additionalPreviews = additionalPreviews;

      var persistenceManager = new PersistenceManager();

      // pass no puzzle to the base GameArea Init to skip the normal construction of matcharea
      // this is because this demo wants the matcharea, topborderarea and whatnot
      // to handle the animation within itself
      base.Init(persistenceManager, null);

      topBorderArea.Visible = bottomBorderArea.Visible = false;
    }

    public async void Demo()
    {
      // wait for the gameArea to be rendered and ready to go
      await ToSignal(GetTree().CreateTimer(10), "timeout");

      // The match area is created only after the 10-second wait and reuses the base's shape pool.
      matchArea = new MatchAreaDemo(mainPuzzle, shapePool);
      matchAreaContainer.AddChild(matchArea);

      (matchArea as MatchAreaDemo).AnimateRevealShapes();

      await ToSignal(matchArea, nameof(MatchAreaDemo.RevealCompleted));

      await ToSignal(GetTree().CreateTimer(2), "timeout");

      // After shuffling, the sequence continues only once the match area emits Solved.
      matchArea.Shuffle(1.2f);

      await ToSignal(matchArea, nameof(MatchAreaDemo.Solved));

      AnimatePuzzleSolved();

      await ToSignal(this, nameof(SolvedAnimationCompleted));

      await ToSignal(GetTree().CreateTimer(0.5f), "timeout");

      (matchArea as MatchAreaDemo).AnimateHideShapes();

      await ToSignal(matchArea, nameof(MatchAreaDemo.HideCompleted));

      DemoAdditionalPreviews();
    }

    private async void DemoAdditionalPreviews()
    {
      if (additionalPreviews != null && additionalPreviews.Any())
      {
        foreach (var previewDef in additionalPreviews)
        {
          // Each preview replaces the previous area, which is detached and recycled, with a
          // one-second gap before the next reveal. Previews are revealed and hidden without a
          // shuffle, and the last one stays in the container after hiding.
          matchAreaContainer.RemoveChild(matchArea);
          matchArea.QueueRecycleFree();

          await ToSignal(GetTree().CreateTimer(1f), "timeout");

          matchArea = new MatchAreaDemo(previewDef, shapePool);
          matchAreaContainer.AddChild(matchArea);

          (matchArea as MatchAreaDemo).AnimateRevealShapes();

          await ToSignal(matchArea, nameof(MatchAreaDemo.RevealCompleted));

          await ToSignal(GetTree().CreateTimer(2), "timeout");

          (matchArea as MatchAreaDemo).AnimateHideShapes();

          await ToSignal(matchArea, nameof(MatchAreaDemo.HideCompleted));
        }
      }
    }
  }
}
