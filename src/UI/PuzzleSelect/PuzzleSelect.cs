/*
 * Drives the puzzle selection screen. Init creates a shape pool shared by every preview, adds a
 * chapter picker overlay under the page area, wires the scroller and button signals, works out
 * which puzzle to focus first and fills the scroller with that chapter's items. The overlay is
 * opened by the chapter button and hidden by a transition whose one-shot completion handler sets
 * it invisible; choosing a different chapter repopulates the scroller. Progress changes arrive
 * through OnPuzzleStateChanged, which refreshes one preview plus the chapter counters. Menu music
 * fades through a tween driving OnMusicFadeStep.
 */
using ColorMatch;
using ColorMatch.Data;
using ColorMatch.Game;
using ColorMatch.UI.GameArea;
using ColorMatch.Util;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.UI.PuzzleSelect
{
    [PackedScene("res://UI/PuzzleSelect/PuzzleSelect.tscn")]
    public class PuzzleSelect : Control
    {
        [Signal]
        public delegate void PuzzleSelected(PuzzleSelectItem item, Rect2 puzzlePreviewRect);


        [Node("PageArea")]
        private Control bodyArea;

        [Node("PuzzleSelectScroller")]
        protected PuzzleSelectScroller scrollArea;

        [Node("ChapterButton")]
        private Button chapterButton;

        [Node("ChapterButtonLabel")]
        private DataLabel chapterButtonLabel;

        [Node("ChapterProgressLabel")]
        private DataLabel chapterProgress;

        [Node("SettingsButton")]
        private Button settingsButton;

        [Node("MenuMusic")]
        private AudioStreamPlayer menuMusic;

        [Node("ButtonSound")]
        private AudioStreamPlayer buttonSound;

        [Node("SwipeSound")]
        private AudioStreamPlayer swipeSound;

        [Node("TransitionPuzzleSound")]
        private AudioStreamPlayer transitionPuzzleSound;

        [Node("TransitionChapterSound")]
        private AudioStreamPlayer transitionChapterSound;

        protected PuzzleManager puzzleManager;
        protected ChapterSelect chapterSelect;
        protected ChapterDefinition chapter;
        private PersistenceManager persistenceManager;
        private Tween musicTween;
        private NodePool<MatchShapeBase> pool;
        public virtual void Init(PuzzleManager puzzleManager, PersistenceManager persistenceManager)
        {
            this.puzzleManager = puzzleManager;
            this.persistenceManager = persistenceManager;

            // One pool is handed to every PuzzleSelectItem this screen creates, so all previews
            // draw their shapes from it.
            this.pool = new NodePool<MatchShapeBase>(8000, typeof(MatchShapeLite));

            this.chapterSelect = PackedSceneResolver.Singleton.Value.Instance<ChapterSelect>();
            chapterSelect.Init(puzzleManager, persistenceManager);
            chapterSelect.Connect("ChapterSelected", this, nameof(OnChapterSelected));
            chapterSelect.Connect("Cancelled", this, nameof(OnChapterSelectCancelled));
            chapterSelect.Connect("ReplayEnding", this, nameof(OnReplayEndingPressed));
            // The overlay starts hidden; OnChapterButtonPressed and TransitionToChapter make it
            // visible.
            chapterSelect.Visible = false;

            bodyArea.AddChild(chapterSelect);

            this.scrollArea.Connect(nameof(PuzzleSelected), this, nameof(OnPuzzleSelected));
            this.scrollArea.Connect(nameof(PuzzleSelectScroller.FocusedItemChanged), this, nameof(OnPuzzleFocused));
            this.chapterButton.Connect("pressed", this, nameof(OnChapterButtonPressed));
            this.settingsButton.Connect("pressed", this, nameof(OnSettingsButtonPressed));

            this.musicTween = new Tween();
            AddChild(this.musicTween);

            // Enables input on the scroller and chapter button. TransitionToChapter turns it off
            // again.
            Enabled = true;

            var puzzleToFocus = GetPuzzleToFocusOnStart();

            var initialChapter = puzzleManager.GetChapterByPuzzle(puzzleToFocus);
            // The focus index is the puzzle's position inside its chapter, which
            // PopulateForChapter passes on to the scroller.
            var initialFocusIndex = initialChapter.GetPuzzleIndexWithinChapter(puzzleToFocus);

            PopulateForChapter(initialChapter, initialFocusIndex);
        }

        protected void PopulateForChapter(ChapterDefinition chapter, int focusIndex)
        {
            this.chapter = chapter;
            var puzzleSelectItemsForChapter = CreatePuzzleSelectItemsForChapter(chapter);
            scrollArea.SetPuzzleSelectItemList(puzzleSelectItemsForChapter, focusIndex);
            OnChapterStateChanged();

            // This gives a 1-based chapter number for the label; for example, the third entry in
            // Chapters shows 3.
            var chapterNum = this.puzzleManager.Chapters.IndexOf(chapter) + 1;
            chapterButtonLabel.TextData("ChapterNum", chapterNum);
        }

        private List<PuzzleSelectItem> CreatePuzzleSelectItemsForChapter(ChapterDefinition chapter)
        {
            // Items whose Init throws are logged and left out, so the list can be shorter than
            // chapter.Puzzles.
            return chapter.Puzzles
                .Select(def => CreatePuzzleSelectItem(def))
                .Where(psi => psi != null)
                .ToList();
        }

        private PuzzleSelectItem CreatePuzzleSelectItem(PuzzleDefinition puzzle)
        {
            var puzzleSelectItem = PackedSceneResolver.Singleton.Value.Instance<PuzzleSelectItem>();
            try
            {
                var progressState = persistenceManager.GetExistingProgressForPuzzle(puzzle.Id);
                var puzzleCompleted = persistenceManager.GetPuzzleCompleted(puzzle.Id);
                puzzleSelectItem.Init(puzzle, progressState, puzzleCompleted, pool);
            }
            catch (Exception e)
            {
                // Errors from loading saved progress or building a preview go to Godot's error log
                // instead of aborting the whole chapter.
                GD.PushError(e.ToString());
                puzzleSelectItem = null;
            }
            return puzzleSelectItem;
        }

        private PuzzleDefinition GetPuzzleToFocusOnStart()
        {
            // Stays null unless the last-played puzzle leads to a chapter with unfinished puzzles.
            // A null value falls through to the latest unlocked chapter below.
            ChapterDefinition currentChapter = null;

            // Start by looking at the last puzzle played
            if (persistenceManager.LastPlayedPuzzleId > 0)
            {
                // If last played has in progress state, focus it
                var hasInProgress = persistenceManager.GetExistingProgressForPuzzle(persistenceManager.LastPlayedPuzzleId) != null;
                if (hasInProgress)
                {
                    // A saved in-progress state wins outright. If the id has no definition, the
                    // search falls through to the fallback chapter.
                    var puzzle = puzzleManager.GetPuzzleDefinitionByPuzzleId(persistenceManager.LastPlayedPuzzleId);
                    if (puzzle != null)
                    {
                        return puzzle;
                    }
                }
                else
                {
                    var lastPuzzlePlayed = puzzleManager.GetPuzzleDefinitionByPuzzleId(persistenceManager.LastPlayedPuzzleId);
                    var chapterOfLastPlayed = puzzleManager.GetChapterByPuzzle(lastPuzzlePlayed);
                    // The last-played puzzle has no saved progress, so a chapter is picked by
                    // completion. Its own chapter is used if anything there is unfinished, for
                    // example 7 of 10 done.
                    var hasRemainingPuzzles = chapterOfLastPlayed.Puzzles.Any(p => !persistenceManager.GetPuzzleCompleted(p.Id));
                    if (hasRemainingPuzzles)
                    {
                        // It's in the middle of a chapter, move into that chapter
                        currentChapter = chapterOfLastPlayed;
                    }
                    else if (chapterOfLastPlayed != puzzleManager.Chapters.Last())
                    {
                        // The finished chapter is not the last one, so the search moves to the
                        // following chapter, but only if it still has unfinished puzzles;
                        // otherwise currentChapter stays null.
                        var indexChapterOfLastPlayed = puzzleManager.Chapters.IndexOf(chapterOfLastPlayed);
                        var nextChapter = puzzleManager.Chapters[indexChapterOfLastPlayed + 1];
                        var nextChapterHasRemainingPuzzles = nextChapter.Puzzles.Any(p => !persistenceManager.GetPuzzleCompleted(p.Id));
                        if (nextChapterHasRemainingPuzzles)
                        {
                            currentChapter = nextChapter;
                        }
                    }
                    // Otherwise there are no more puzzles, and just choose one of the below options
                }
            }

            // The Where keeps chapters that are unlocked and non-empty, and ordering by the
            // filtered index descending picks the last of them. If no chapter qualifies, First
            // throws.
            if (currentChapter == null)
            {
                // Get the most recent chapter with puzzles to play
                currentChapter = puzzleManager.Chapters
                    .Where(c => !persistenceManager.GetChapterLocked(c, puzzleManager.Chapters) && c.Puzzles.Any())
                    .Select((c, i) => new { c, i })
                    .OrderByDescending(o => o.i) 
                    .First().c;
            }
            // Get the uncompleted puzzle with the lowest chapter index
            var remainingPuzzle = currentChapter.Puzzles
                        .Where(p => !persistenceManager.GetPuzzleCompleted(p.Id))
                        .Select((p, i) => new { p, i })
                        .OrderBy(o => o.i)
                        .FirstOrDefault();

            // When all of the chapter's puzzles are completed, remainingPuzzle is null and the
            // chapter's last puzzle is focused.
            return remainingPuzzle != null ? remainingPuzzle.p : currentChapter.Puzzles.Last();
        }

        private void OnPuzzleSelected(PuzzleSelectItem item)
        {
            EmitSignal(nameof(PuzzleSelected), item.PuzzleDefinition, item.GetGlobalPreviewRect());
        }

        private void OnPuzzleFocused(PuzzleSelectItem item, float scrollDelta)
        {
            // Only scroll moves larger than 15 play the swipe sound, so small focus changes stay
            // silent.
            if (scrollDelta > 15f)
            {
                swipeSound.Play();
            }
        }

        private void OnChapterSelected(ChapterDefinition chapter)
        {
            this.chapterSelect.TransitionShowHide(false);
            // The overlay is hidden only once the hide transition reports completion, through this
            // one-shot handler.
            this.chapterSelect.Connect("ShowHideTransitionCompleted", this, nameof(OnChapterSelectHideTransitionCompleted), null, (uint)ConnectFlags.Oneshot);
            // Reselecting the current chapter keeps the scroller and its focus. A different
            // chapter starts focused on its first puzzle.
            if (chapter != this.chapter) 
            {
                var firstPuzzleIndex = 0;
                PopulateForChapter(chapter, firstPuzzleIndex);
            }
            buttonSound.Play();
        }
        private void OnChapterSelectCancelled()
        {
            this.chapterSelect.TransitionShowHide(false);
            this.chapterSelect.Connect("ShowHideTransitionCompleted", this, nameof(OnChapterSelectHideTransitionCompleted), null, (uint)ConnectFlags.Oneshot);
        }
        private void OnChapterSelectHideTransitionCompleted(bool shown)
        {
            // Ignores shown, because this handler is only connected for hide transitions.
            this.chapterSelect.Visible = false;
        }
        private void OnChapterButtonPressed()
        {
            this.chapterSelect.Visible = true;
            // A hide still in flight would otherwise fire its pending handler after this show and
            // set the overlay invisible; dropping the connection prevents that.
            if (this.chapterSelect.IsConnected("ShowHideTransitionCompleted", this, nameof(OnChapterSelectHideTransitionCompleted)))
            {
                this.chapterSelect.Disconnect("ShowHideTransitionCompleted", this, nameof(OnChapterSelectHideTransitionCompleted));
            }
            this.chapterSelect.TransitionShowHide(true);
            buttonSound.Play();
        }

        public void TransitionToPuzzle(PuzzleDefinition def)
        {
            transitionPuzzleSound.Play();
            this.scrollArea.TransitionToDefinition(def);
        }

        public void TransitionToChapter(ChapterDefinition def)
        {
            // Blocks scroller and chapter button input while the overlay animates in. The unlock
            // path turns it back on in OnChapterSelectShowUnlockTransitionCompleted.
            Enabled = false;
            this.chapterSelect.ScrollToChapter(def);
            this.chapterSelect.Visible = true;
            this.chapterSelect.TransitionShowHide(true, false);
            transitionChapterSound.Play();
        }

        public void TransitionToChapterUnlock(IList<ChapterDefinition> unlockedChapters)
        {
            TransitionToChapter(unlockedChapters.First());
            // The list is bound as an extra argument, so the completion handler receives it after
            // the transition's own bool.
            this.chapterSelect.Connect("ShowHideTransitionCompleted", this, nameof(OnChapterSelectShowUnlockTransitionCompleted), new Godot.Collections.Array { unlockedChapters }, (uint)ConnectFlags.Oneshot);
        }

        private void OnChapterSelectShowUnlockTransitionCompleted(bool show, IEnumerable<ChapterDefinition> unlockedChapters)
        {
            Enabled = true;
            // Input comes back before the overlay plays its unlock animation.
            this.chapterSelect.Unlock(unlockedChapters, true);
        }

        public void OnPuzzleStateChanged(PuzzleDefinition def)
        {
            var item = scrollArea.FindItemByPuzzleDefinition(def);
            // Rebuilds that entry's preview from the current saved progress and completion flag.
            item.RefreshPreview(persistenceManager.GetExistingProgressForPuzzle(def.Id), persistenceManager.GetPuzzleCompleted(def.Id));
            OnChapterStateChanged();
        }

        protected virtual void OnChapterStateChanged()
        {
            // For example, 4 completed of 12 sets Num to 4 and Total to 12; the chapter picker is
            // then refreshed as well.
            var numCompleted = chapter.Puzzles
                .Where(p => persistenceManager.GetPuzzleCompleted(p.Id))
                .Count();
            var numPuzzles = chapter.Puzzles.Count;
            this.chapterProgress.TextData("Num", numCompleted);
            this.chapterProgress.TextData("Total", numPuzzles);

            this.chapterSelect.Refresh();
        }
        public PuzzleSelectItem FocusedItem => scrollArea.FocusedItem;

        public void StartMusic(float fadeSeconds = 4f)
        {
            this.musicTween.RemoveAll();
            // The starting level is the volume in dB floored at -40, converted to linear and
            // capped at 1. A muted player at -80 dB starts from 0.01 (-40 dB) rather than 0, whose
            // dB value is negative infinity.
            var from = Mathf.Min(GD.Db2Linear(Mathf.Max(menuMusic.VolumeDb, -40)), 1f);
            // Rises to linear 1, which is 0 dB, over fadeSeconds. The cubic ease-in keeps the rise
            // slow at first.
            this.musicTween.InterpolateMethod(this, nameof(OnMusicFadeStep), from, 1, fadeSeconds, Tween.TransitionType.Cubic, Tween.EaseType.In);
            this.musicTween.Start();
            // Plays only when stopped, so a running track is not restarted. A paused stream is
            // resumed by OnMusicFadeStep.
            if (!menuMusic.Playing)
            {
                menuMusic.Play();
            }
        }

        public void StopMusic(float fadeSeconds = 2.5f)
        {
            this.musicTween.RemoveAll();
            // Fades linearly from the current linear volume down to 0. The music is not stopped:
            // OnMusicFadeStep pauses it at -80 dB.
            this.musicTween.InterpolateMethod(
                this, 
                nameof(OnMusicFadeStep), 
                Mathf.Min(GD.Db2Linear(menuMusic.VolumeDb), 1f), 
                0, 
                fadeSeconds, 
                Tween.TransitionType.Linear, 
                Tween.EaseType.InOut);

            this.musicTween.Start();
        }

        private void OnMusicFadeStep(float value)
        {
            // NaN steps are skipped so the volume keeps its last value.
            if (!float.IsNaN(value))
            {
                // Linear 0 converts to negative infinity and is clamped to -80 dB. Reaching -80
                // pauses the stream and any louder step unpauses it, so StartMusic resumes from
                // the paused position.
                menuMusic.VolumeDb = Mathf.Clamp(GD.Linear2Db(value), -80f, 0f);
                menuMusic.StreamPaused = menuMusic.VolumeDb <= -80f;
            }
        }

        public bool Enabled
        {
            set
            {
                // Pass lets the scroller take input while still passing it on; Ignore makes both
                // controls transparent to the mouse.
                scrollArea.MouseFilter = value ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
                this.chapterButton.MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            }
        }

        [Signal]
        public delegate void Settings();
        private void OnSettingsButtonPressed()
        {
            EmitSignal(nameof(Settings));
        }

        [Signal]
        public delegate void ReplayEnding();
        private void OnReplayEndingPressed()
        {
            EmitSignal(nameof(ReplayEnding));
        }
    }
}
