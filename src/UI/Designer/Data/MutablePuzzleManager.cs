/*
 * Designer-side puzzle store that loads the manifest into mutable chapter and puzzle types. It
 * lets the editor add chapters and puzzles, rewrite a puzzle in place, and write the whole
 * manifest back. Loading sets nextPuzzleId above the largest loaded id, and AddNewPuzzle consumes
 * it while keeping the chapter and both id maps in step. Saving serialises first, then copies the
 * current manifest to a backup, then overwrites the manifest.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using ColorMatch.Data;
using Newtonsoft.Json;
using ColorMatch.Util;

namespace ColorMatch.UI.Designer.Data
{
  /// <summary>
  /// Storage for mutable versions of chapters and puzzles to
  /// allow updating of the data.
  /// </summary>
  public class MutablePuzzleManager : PuzzleManager
  {
    private int nextPuzzleId;

    public MutablePuzzleManager() { }

    protected override Type GetDeserializeType()
    {
      // Makes the base loader build MutableChapterDefinition and MutablePuzzleDefinition
      // instances, which the cast in UpdateDefinition relies on.
      return typeof(IList<MutableChapterDefinition>);
    }

    public void SavePuzzles()
    {
      // Serialising before touching any file means a serialisation failure leaves both the
      // manifest and its backup as they were.
      string data = JsonConvert.SerializeObject(Chapters, GetCustomSerializerSettings());

      RotateBackup();

      var file = new File();
      var error = file.Open(PuzzleManifestFilePath, File.ModeFlags.Write);

      if (error != Error.Ok)
      {
        throw new ApplicationException($"Unable to open puzzle manifest (for write) at '{PuzzleManifestFilePath}'. Got error {error}");
      }

      file.StoreString(data);
      file.Close();

    }

    private void RotateBackup()
    {
      var backupPath = "res://Puzzles.json.bak";
      Error error;

      var dir = new Directory();
      if (dir.FileExists(backupPath))
      {
        error = dir.Remove(backupPath);
        if (error != Error.Ok)
        {
          throw new ApplicationException($"Unable to delete existing manifest backup at '{backupPath}'. Got error {error}");
        }
      }

      error = dir.Copy(PuzzleManifestFilePath, backupPath);
      if (error != Error.Ok)
      {
        throw new ApplicationException($"Unable to copy existing manifest to '{backupPath}'. Got error {error}");
      }
    }

    /// <summary>
    /// The existing instance is updated and returned, not the definition passed in, so every map
    /// holding it stays valid.
    /// </summary>
    public PuzzleDefinition UpdateDefinition(int id, PuzzleDefinition definition)
    {
      var existing = (MutablePuzzleDefinition)GetPuzzleDefinitionByPuzzleId(id);
      existing.Update(
        definition.Layout,
        definition.Width,
        definition.Height,
        definition.ColorPoints,
        definition.PinnedIndexes);

      return existing;
    }

    public void AddNewPuzzle(MutableChapterDefinition chapter, MutablePuzzleDefinition definition)
    {
      // Tie up all the maps
      definition.AssignId(nextPuzzleId++);

      chapter.AddPuzzle(definition);

      puzzlesByIdMap.Add(definition.Id, definition);
      chapterByPuzzleIdMap.Add(definition.Id, chapter);
    }

    public void AddNewChapter(MutableChapterDefinition chapter)
    {
      Chapters.Add(chapter);
    }

    protected override void LoadPuzzles()
    {
      base.LoadPuzzles();
      // The next id is one past the largest loaded id, so ids 1, 4 and 9 give 10. Max throws when
      // no puzzles are loaded.
      nextPuzzleId = puzzlesByIdMap.Keys.Max() + 1;
    }
  }
}
