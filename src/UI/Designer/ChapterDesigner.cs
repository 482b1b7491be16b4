/*
 * Provides the puzzle-selection screen used inside the level designer, adding its own top bars for
 * creating, saving and sorting puzzles and for generating a whole chapter. Buttons turn into
 * signals (NewPuzzle, Save, NewChapter) that the owner handles, and the owner calls RefreshChapter
 * or OnNewChapterAdded back once its data has changed. Chapter generation gathers the popup's size
 * range and balance, builds random definitions and keeps only those whose colours are far enough
 * apart to tell every shape apart.
 */
using ColorMatch.Game;
using ColorMatch.UI.Designer.Data;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Util;
using ColorMatch.UI.PuzzleSelect;
using ColorMatch.Data;
using ColorMatch.UI.Designer.Generators;

namespace ColorMatch.UI.Designer
{
  [PackedScene("res://UI/Designer/ChapterDesigner.tscn")]
  public class ChapterDesigner : ColorMatch.UI.PuzzleSelect.PuzzleSelect
  {
    [Node("NewButton")]
    private Button newButton;
    [Node("SaveButton")]
    private Button saveButton;
    [Node("SortButton")]
    private Button sortButton;
    [Node("DesignerTopBar")]
    private Control topMenu;
    [Node("ChapterTopBar")]
    private Control chapterMenu;
    [Node("NewChapterButton")]
    private Button newChapterButton;
    private GenerateNewChapterPopup generateChapterPopup;
    private DefinitionGenerator puzzleGenerator;
    private NodePool<MatchShapeBase> shapePool;

    #region Init
    public override void Init(PuzzleManager puzzleManager, PersistenceManager persistenceManager)
    {
      puzzleGenerator = new DefinitionGenerator();
      // Once the base selection screen is set up, its own top bar and spacer are hidden; the
      // designer bar and chapter bar stand in for them.
      base.Init(puzzleManager, persistenceManager);
      ((Control)FindNode("TopBarSpacer", true)).Visible = false;
      ((Control)FindNode("TopBar", true)).Visible = false;
      newButton.Connect("pressed", this, nameof(OnNewButtonPressed));
      saveButton.Connect("pressed", this, nameof(OnSaveButtonPressed));
      sortButton.Connect("pressed", this, nameof(OnSortButtonPressed));
      newChapterButton.Connect("pressed", this, nameof(OnNewChapterButtonPressed));
      // Showing or hiding the chapter selector swaps which of the two designer bars is visible.
      chapterSelect.Connect("ShowHideTransitionCompleted", this, nameof(OnChapterSelectShowHide));
    }
    #endregion

    #region Public
    /// <summary>
    /// Rebuilds the active chapter's view positioned at the given puzzle, or at the first puzzle
    /// (index 0) when null is passed.
    /// </summary>
    public void RefreshChapter(PuzzleDefinition newItem)
    {
      int indexWithinChapter = 0;
      if (newItem != null)
      {
        indexWithinChapter = ActiveChapter.GetPuzzleIndexWithinChapter(newItem);
      }

      PopulateForChapter(ActiveChapter, indexWithinChapter);
    }

    protected override void OnChapterStateChanged()
    {
      base.OnChapterStateChanged();
      // In the designer every chapter is unlocked after any state change, whatever the player's
      // progress.
      chapterSelect.Unlock(puzzleManager.Chapters, false);
    }
    #endregion

    #region Private
    private void OnNewButtonPressed()
    {
      EmitSignal(nameof(NewPuzzle));
    }

    private void OnSaveButtonPressed()
    {
      EmitSignal(nameof(Save));
    }

    private void OnSortButtonPressed()
    {
      ((MutableChapterDefinition)ActiveChapter).DifficultySort();
      // Null puts the view back at the first puzzle, since the sort changes every puzzle's
      // position.
      RefreshChapter(null);
    }

    protected void OnChapterSelectShowHide(bool show)
    {
      // The chapter bar is visible exactly when the selector is shown, and the designer bar only
      // when it is hidden.
      topMenu.Visible = !(chapterMenu.Visible = show);
    }
    #endregion

    public ChapterDefinition ActiveChapter => chapter;

    private void OnNewChapterButtonPressed()
    {
      // The popup is created, wired and added once, then reused on later presses.
      if (generateChapterPopup == null)
      {
        generateChapterPopup = PackedSceneResolver.Singleton.Value.Instance<GenerateNewChapterPopup>();
        generateChapterPopup.Init();
        generateChapterPopup.Connect("Generate", this, nameof(OnGenerateNewChapter));
        AddChild(generateChapterPopup);
      }


      generateChapterPopup.PopupCenteredTransition();
    }

    /// <summary>
    /// Builds numPuzzles definitions whose sizes grow from the minimum to the maximum across the
    /// chapter, then emits them all in one NewChapter signal.
    /// </summary>
    private void OnGenerateNewChapter(PuzzleDefinition.LayoutAlgorithm layout, int minWidth, int maxWidth, int minHeight,
      int maxHeight, int numPuzzles, float balance)
    {
      List<PuzzleDefinition> puzzles = new List<PuzzleDefinition>();
      Random rng = new Random();
      if (shapePool == null)
      {
        // The shape pool is made on the first generation and reused by every test area built
        // afterwards.
        shapePool = new NodePool<MatchShapeBase>(2000, typeof(MatchShape));
      }
      for (int i = 0; i < numPuzzles; i++)
      {
        // Balance shapes the growth: at 0.5, t runs linearly from 0 to 1; at 0.25 (factor 0.5,
        // scale 2), t stays 0 for the first half and then ramps to 1; at 0.75, t ramps over the
        // first half and then stays 1.
        float factor = Math.Min(balance, 1 - balance) * 2;
        float tInterpolant = 0f;
        if (numPuzzles > 1)
        {
          float scale = 1f / factor;
          float preclampInterpolant = i / (float)(numPuzzles - 1) - (balance < 0.5 ? (1 - factor) : 0);
          int offset = 0;
          tInterpolant = Mathf.Clamp(scale * preclampInterpolant + offset, 0, 1);
        }
        int width;
        int height;
        switch (layout)
        {
          case PuzzleDefinition.LayoutAlgorithm.Rect:
            // The 0.99 lets the maximum be reached only near t = 1 while each size gets a similar
            // share of t: with min 4 and max 6, t = 0.5 gives 4 + floor(1.495) = 5.
            width = minWidth + (int)Mathf.Floor((maxWidth + 0.99f - minWidth) * tInterpolant);
            height = minHeight + (int)Mathf.Floor((maxHeight + 0.99f - minHeight) * tInterpolant);
            break;
          case PuzzleDefinition.LayoutAlgorithm.Hex:
            if (minWidth % 2 != 1 || maxWidth % 2 != 1)
            {
              throw new Exception($"Hex dimensions must be odd. Got minWidth = {minWidth} & maxWidth = {maxWidth}");
            }
            // Hex widths step over odd values only: with min 3 and max 7, t = 1 gives 3 +
            // floor(5.99) = 8, which the next line lowers to 7.
            width = minWidth + (int)Mathf.Floor((maxWidth + 1.99f - minWidth) * tInterpolant);
            width -= (width + 1) % 2; // keep width odd
            // Hex height comes from the width, so the popup's height fields are ignored for this
            // layout.
            height = width * 2 + 3;
            // From width 9 upward, the height gets 0 or 2 extra rows at random.
            height += width >= 9 ? rng.Next(0, 2) * 2 : 0;
            break;
          default:
            throw new NotImplementedException();
        }

        var def = puzzleGenerator.GenerateRandom(0, layout, width, height);
        var matchArea = new MatchAreaDesigner(def, shapePool);
        // A puzzle with two colours too close to tell apart is discarded, and decrementing i makes
        // this slot generate again.
        if (matchArea.IsDeterministic())
        {
          puzzles.Add(def);
        }
        else
        {
          i--; // go again
        }
        // Each test area is recycled whether or not its puzzle was kept.
        matchArea.QueueRecycleFree();

      }

      EmitSignal(nameof(NewChapter), puzzles);
    }

    /// <summary>
    /// Called by the owner after it adds the generated chapter, so the selector picks up the new
    /// chapter list.
    /// </summary>
    public void OnNewChapterAdded()
    {
      OnChapterStateChanged();
    }

    [Signal]
    public delegate void NewChapter(IEnumerable<PuzzleDefinition> puzzles);

    [Signal]
    public delegate void NewPuzzle();

    [Signal]
    public delegate void Save();
  }
}
