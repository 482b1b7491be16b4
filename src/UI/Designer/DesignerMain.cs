/*
 * Runs the level-designer scene: a chapter designer for browsing, and a puzzle designer for
 * editing, shown one at a time over a shared mutable puzzle manager. Selection, new-puzzle,
 * new-chapter and save signals from the chapter designer switch to the editor or update the
 * manager; the editor's cancel or accept switches back. After each change, the handler tells the
 * chapter designer to refresh from the manager.
 */
using ColorMatch.UI.Designer.Data;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Util;
using ColorMatch.Util.Android;

namespace ColorMatch.UI.Designer
{
  public class DesignerMain : Node
  {
    MutablePuzzleManager puzzleManager;

    PuzzleDesigner puzzleDesigner;
    ChapterDesigner chapterDesigner;

    public override void _Ready()
    {
      AndroidKeyStackManager.Init(this);

      // This single manager is passed to the chapter designer and also edited directly by the
      // accept and new-chapter handlers, so both always see the same data.
      puzzleManager = new MutablePuzzleManager();

      InitChapterDesignerUI();
      InitPuzzleDesignerUI();
    }

    #region Chapter Designer
    private void InitChapterDesignerUI()
    {

      var persistenceManager = new ColorMatch.Data.PersistenceManager();
      chapterDesigner = PackedSceneResolver.Singleton.Value.Instance<ChapterDesigner>();
      chapterDesigner.Init(puzzleManager, persistenceManager);
      chapterDesigner.Connect("PuzzleSelected", this, nameof(OnPuzzleSelectedForEdit));
      chapterDesigner.Connect("NewPuzzle", this, nameof(OnNewPuzzle));
      chapterDesigner.Connect("NewChapter", this, nameof(OnNewChapter));
      chapterDesigner.Connect("Save", this, nameof(OnSaveAll));
      AddChild(chapterDesigner);

      chapterDesigner.StopMusic();
    }
    #endregion

    #region Puzzle Designer
    private void InitPuzzleDesignerUI()
    {
      puzzleDesigner = PackedSceneResolver.Singleton.Value.Instance<PuzzleDesigner>();
      puzzleDesigner.Init();
      puzzleDesigner.Connect("Cancel", this, nameof(OnPuzzleDesignerCancel));
      puzzleDesigner.Connect("AcceptChanges", this, nameof(OnPuzzleDesignerAccept));
      AddChild(puzzleDesigner);

      // The chapter designer is shown first; the editor appears only when a puzzle is opened or
      // created.
      puzzleDesigner.Visible = false;
    }
    #endregion

    #region Event Handlers
    private void ShowHideEditor(bool showEditor)
    {
      // The editor and the chapter designer are never visible together.
      chapterDesigner.Visible = !(puzzleDesigner.Visible = showEditor);
    }

    private void OnPuzzleSelectedForEdit(PuzzleDefinition def, Rect2 puzzlePreviewRect)
    {
      ShowHideEditor(true);
      puzzleDesigner.EditExisting(def);
    }

    private void OnNewPuzzle()
    {
      ShowHideEditor(true);
      puzzleDesigner.New();
    }

    private void OnPuzzleDesignerCancel()
    {
      ShowHideEditor(false);
    }

    private void OnPuzzleDesignerAccept(PuzzleDefinition updatedDefinition)
    {
      ShowHideEditor(false);
      // Id 0 marks a puzzle created through New, which has not yet been added to any chapter.
      if (updatedDefinition.Id == 0)
      {
        MutablePuzzleDefinition mutablePuzzleDefinition = new MutablePuzzleDefinition(updatedDefinition);
        MutableChapterDefinition chapter = (MutableChapterDefinition)chapterDesigner.ActiveChapter; // this cast is safe in this app
        puzzleManager.AddNewPuzzle(chapter, mutablePuzzleDefinition);
        // Passing the new puzzle makes the refreshed view open at its position in the chapter.
        chapterDesigner.RefreshChapter(mutablePuzzleDefinition);
      }
      else
      {
        // An existing puzzle is replaced by Id, and the chapter designer is given the definition
        // the manager returns.
        var newDefinition = puzzleManager.UpdateDefinition(updatedDefinition.Id, updatedDefinition);
        chapterDesigner.OnPuzzleStateChanged(newDefinition);
      }
    }

    private void OnNewChapter(IEnumerable<PuzzleDefinition> newPuzzles)
    {
      ChapterDefinition.ChapterGroupIcon icon;
      // The chapter icon follows the first puzzle's layout; an empty sequence makes First throw.
      switch (newPuzzles.First().Layout)
      {
        case PuzzleDefinition.LayoutAlgorithm.Rect:
          icon = ChapterDefinition.ChapterGroupIcon.Rect;
          break;
        case PuzzleDefinition.LayoutAlgorithm.Hex:
          icon = ChapterDefinition.ChapterGroupIcon.Hex;
          break;
        default:
          throw new NotImplementedException($"Unknown icon type for {newPuzzles.First().Layout}");
      }
      MutableChapterDefinition chapter = new MutableChapterDefinition(icon, new List<MutablePuzzleDefinition>());
      puzzleManager.AddNewChapter(chapter);

      foreach (var puzzle in newPuzzles)
      {
        puzzleManager.AddNewPuzzle(chapter, new MutablePuzzleDefinition(puzzle));
      }
      // Sorting happens after every puzzle is added, so generation order does not decide chapter
      // order.
      chapter.DifficultySort();
      // refresh chapter designer
      chapterDesigner.OnNewChapterAdded();
    }

    private void OnSaveAll()
    {
      puzzleManager.SavePuzzles();
      GD.Print("All saved");
    }
    #endregion
  }
}
