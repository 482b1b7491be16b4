/*
 * Builds the chapter selection screen from the PuzzleManager chapters and the PersistenceManager
 * progress. It makes one item per chapter and starts a new group, with a separator heading and its
 * own grid, whenever the icon changes between consecutive chapters. Init must run once before
 * anything else: it creates the tween, the items and the locked popup, then calls Refresh to sync
 * lock states and the ending button. Selecting an item either emits ChapterSelected or opens the
 * locked popup. TransitionShowHide animates scale, position and fade, and its completion callback
 * adds or removes this screen from the Android back-key stack before emitting
 * ShowHideTransitionCompleted.
 */
using ColorMatch.Data;
using ColorMatch.UI;
using ColorMatch.Util;
using ColorMatch.Util.Android;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ColorMatch.UI.PuzzleSelect
{
    [PackedScene("res://UI/PuzzleSelect/ChapterSelect.tscn")]
    public class ChapterSelect : Control, IAndroidKeyListener
    {
        // Node caches
        [Node("ChapterContainer")]
        private Container itemContainer;

        [Node("ScrollContainer")]
        private ScrollContainer scrollContainer;

        [Node("ReplayEndingButton")]
        private Button endingButton;


        // Local resources
        private PuzzleManager puzzleManager;
        private PersistenceManager persistenceManager;
        private ChapterLockedPopup chapterLockedPopup;

        // Components
        private List<ChapterSelectItem> items; // For enabling transitions on multiple items at once...
        /// <summary>
        /// Holds separators only for groups whose first chapter was locked at layout time, so
        /// Unlock can hide their hints.
        /// </summary>
        private Dictionary<ChapterDefinition, ChapterSelectSeparator> separators;


        // Special effects
        private Tween transitionTween;


        // Constructor and initialization
        public ChapterSelect()
        {
            // Only the item list exists after construction. The managers, tween and popup stay
            // null until Init.
            this.items = new List<ChapterSelectItem>();
        }

        public void Init(PuzzleManager puzzleManager, PersistenceManager persistenceManager)
        {
            // Create the transition tween
            transitionTween = new Tween();
            // The tween is added as a child so it is in the tree and runs.
            AddChild(transitionTween);

            // Save local dependencies
            this.puzzleManager = puzzleManager;
            this.persistenceManager = persistenceManager;

            // Create the chapter items
            CreateAndLayoutChapterItems();


            // Listen for important signals

            endingButton.Connect("pressed", this, "OnReplayEndingButton");


            // Init the locked popup
            chapterLockedPopup = PackedSceneResolver.Singleton.Value.Instance<ChapterLockedPopup>();
            // This sets the plain locked message. OnChapterSelected changes it through UnlockAt
            // each time the popup opens.
            chapterLockedPopup.Init();
            AddChild(chapterLockedPopup);

            Refresh();
        }

        private void CreateAndLayoutChapterItems()
        {
            // This clears only the list. Refresh removes the old nodes from the container before
            // calling this again.
            items.Clear();

            for (int i = 0; i < puzzleManager.Chapters.Count; i++)
            {
                var chapter = puzzleManager.Chapters[i];
                var item = PackedSceneResolver.Singleton.Value.Instance<ChapterSelectItem>();

                // Chapter numbers start at 1, so Chapters[0] is shown as chapter 1.
                item.Init(chapter, chapterNum: i + 1, persistenceManager: persistenceManager);
                item.Connect("ChapterSelected", this, "OnChapterSelected");

                items.Add(item);
            }

            LayoutChapterItems();
        }


        /// <summary>
        /// We group puzzles into groups under their "icon" to help tell which chapters are tied to which icons.
        /// </summary>
        private void LayoutChapterItems()
        {
            // Group by a zipper algorithm
            var groups = new List<List<ChapterSelectItem>>();

            // Only consecutive equal icons share a group: icons A, A, B, A give three groups, [A,
            // A], [B] and [A].
            foreach (var item in items)
            {
                // Every new group gets an item right away, so after the first item only the icon
                // comparison decides.
                if (!groups.Any() ||                                                // first item
                    (groups.Last().Any() && groups.Last().First().Chapter.Icon != item.Chapter.Icon))
                {
                    var newGroup = new List<ChapterSelectItem>();
                    groups.Add(newGroup);
                }

                groups.Last().Add(item);
            }

            // Let's start adding them to the UI
            separators = new Dictionary<ChapterDefinition, ChapterSelectSeparator>();

            foreach (var group in groups)
            {
                var chapter = group.First().Chapter;

                // First the heading, which has the emblem and a hint associated with it
                int? hintUnlockAt = persistenceManager.GetChapterLocked(chapter, puzzleManager.Chapters)
                    ? chapter.UnlockAfter
                    : null;

                // hintUnlockAt is the first chapter's UnlockAfter only while that chapter is
                // locked, otherwise null, so unlocked groups get a heading without a hint.
                var unlockHint = PackedSceneResolver.Singleton.Value.Instance<ChapterSelectSeparator>();
                unlockHint.Init(groupIcon: group.First().Chapter.Icon, unlockAt: hintUnlockAt);
                unlockHint.SizeFlagsHorizontal = (int)SizeFlags.ExpandFill;
                itemContainer.AddChild(unlockHint);
                if (hintUnlockAt != null)
                {
                    this.separators[chapter] = unlockHint;
                }

                // Now the grid with the items
                var grid = new AspectGridContainer
                {
                    Columns = 3,
                    HSeparation = 48,
                    VSeparation = 48,
                    ScaleMode = AspectScaleMode.WidthSetsHeight,
                    AspectRatio = 1.0f,
                    MouseFilter = MouseFilterEnum.Ignore
                };
                // The grid starts with 3 columns, and UpdateGridColumns later replaces that from
                // the viewport shape.
                itemContainer.AddChild(grid);

                foreach (var item in group)
                {
                    grid.AddChild(item);
                }
            }
        }


        private void UpdateGridColumns()
        {
            // Separators are skipped, and every grid gets the same column count.
            foreach (var child in this.itemContainer.GetChildren())
            {
                if (child is AspectGridContainer gridCont)
                {
                    Rect2 viewportRect = this.GetViewportRect();
                    float ratio = viewportRect.Size.y / viewportRect.Size.x;
                    // A 1080x1920 viewport gives a ratio of 1.78, so 3 columns. A 1920x1080
                    // viewport gives 0.56, so 4 columns.
                    gridCont.Columns = ratio > 1.4 ? 3 : 4;
                }
            }
        }


        public void Refresh()
        {
            // If there are a different number of chapters like when we finally get some in the game for testing,
            // invalidate all the chapter items currently created and recreate them
            if (puzzleManager.Chapters.Count != items.Count())
            {
                // A change in chapter count rebuilds everything. RemoveChild takes each node out
                // at once, so the loop ends, and QueueFree deletes it later.
                while (this.itemContainer.GetChildCount() > 0)
                {
                    var child = this.itemContainer.GetChild(0);
                    this.itemContainer.RemoveChild(child);
                    child.QueueFree();
                }

                CreateAndLayoutChapterItems();
                // Needed because freshly built grids start at 3 columns.
                UpdateGridColumns();
            }
            else
            {
                // Otherwise update the ones that already exist
                foreach (var item in items)
                {
                    item.Refresh();
                }
            }


            foreach (var item in items)
            {
                // Lock states are set again for every item after either branch, so they always
                // match current progress.
                item.Locked = persistenceManager.GetChapterLocked(item.Chapter, puzzleManager.Chapters);
            }
            // All is true for an empty sequence, so with no chapters the ending button is shown.
            endingButton.Visible = puzzleManager.Chapters.All(c => persistenceManager.GetChapterCompleted(c));
        }


        public override void _Notification(int what)
        {
            switch (what)
            {
                case NotificationResized:
                    UpdateGridColumns();
                    break;
            }

            base._Notification(what);
        }


        // Events
        private void OnChapterSelected(ChapterSelectItem item)
        {
            // If the chapter is not locked
            if (!item.Locked)
            {
                // Navigate to puzzle select
                if (!transitionTween.IsActive())
                {
                    // Ignored while a show or hide transition is running, so navigation can't
                    // start mid-animation.
                    EmitSignal("ChapterSelected", item.Chapter);
                }
            }
            else
            {
                // A null UnlockAfter becomes 0, which shows the plain locked message.
                chapterLockedPopup.UnlockAt(item.Chapter.UnlockAfter.GetValueOrDefault());
                chapterLockedPopup.PopupCenteredTransition();
            }
        }

        public void ScrollToChapter(ChapterDefinition chapter)
        {
            // First throws InvalidOperationException when no item has this chapter.
            var reqItem = items.Where(i => i.Chapter == chapter).First();

            // Godot seems to have some ephemeral rect calculation popping up... roll with it defensively I guess
            float toScroll = reqItem.RectPosition.y + reqItem.RectSize.y / 2f - scrollContainer.RectSize.y / 3f;
            // An item at y=900 with height 200 in a 600-high scroll view gives 900+100-200=800,
            // which puts its center a third of the way down. The result is then clamped to between
            // 0 and the container height minus half this control's height.
            toScroll = Mathf.Clamp(toScroll, 0, itemContainer.RectSize.y - RectSize.y / 2f);
            // The cast to int truncates the fractional part.
            scrollContainer.ScrollVertical = (int)toScroll;
        }


        // Wait. We're just unlocking when we select the puzzle... so the manager should pass in the unlocked chapters
        // from its own internal state
        public void Unlock(IEnumerable<ChapterDefinition> unlockedChapters, bool animate)
        {
            foreach (var chapter in unlockedChapters)
            {
                // Throws, like ScrollToChapter, for a chapter that has no item.
                var item = items.Where(i => i.Chapter == chapter).First();

                if (animate)
                {
                    item.AnimateUnlocked();
                }
                else
                {
                    item.Locked = false;
                }

                // Only locked group heads got a separator at layout, so other chapters are
                // skipped.
                if (this.separators.ContainsKey(chapter))
                {
                    this.separators[chapter].HideUnlockHint();
                }
            }
        }
        // End events - Navigating to puzzles



        // Special effects ---

        public void TransitionShowHide(bool show, bool fast = true)
        {
            // Clearing the tweens and any pending completion lets a new call replace a transition
            // that is still running.
            transitionTween.RemoveAll();
            if (transitionTween.IsConnected("tween_all_completed", this, nameof(OnShowHideTransitionCompleted)))
            {
                transitionTween.Disconnect("tween_all_completed", this, nameof(OnShowHideTransitionCompleted));
            }

            float expand = 1.3f;
            float duration = fast ? .25f : .45f;
            float delay = fast ? 0 : .35f;

            // A fast hide runs for 0.40 s after a 0.05 s delay. A slow show or hide runs for 0.45
            // s after a 0.35 s delay.
            if (!show && fast)
            {
                duration = duration + .15f;
                delay = delay + .05f;
            }

            // For a 1000x600 control with expand 1.3 this gives (-150, -90), which keeps the 1.3x
            // scaled control centered on its normal area.
            Vector2 adjustedPos = (RectSize - (RectSize * expand)) / 2;

            if (show)
            {
                transitionTween.InterpolateProperty(
                    this, "rect_scale",
                    new Vector2(expand, expand), new Vector2(1, 1), duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut, delay);

                transitionTween.InterpolateProperty(
                    this, "rect_position",
                    adjustedPos, new Vector2(0, 0), duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut, delay);

                // Set right away so the control stays invisible during the delay before the tween
                // starts.
                Modulate = new Color(1, 1, 1, 0);
                transitionTween.InterpolateProperty(
                    this, "modulate",
                    Modulate, new Color(1, 1, 1, 1), duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut, delay);


            }
            else
            {
                transitionTween.InterpolateProperty(
                    this, "rect_scale",
                    new Vector2(1, 1), new Vector2(expand, expand), duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut, delay);

                // A hide starts from the current position, while a show always ends at (0, 0).
                transitionTween.InterpolateProperty(
                    this, "rect_position",
                    RectPosition, adjustedPos, duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut, delay);

                transitionTween.InterpolateProperty(
                    this, "modulate",
                    new Color(1, 1, 1, 1), new Color(1, 1, 1, 0), duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut, delay);
            }


            // The show flag is bound as the callback argument. Oneshot removes the connection
            // after it fires once.
            transitionTween.Connect("tween_all_completed", this,
                                    nameof(OnShowHideTransitionCompleted), new Godot.Collections.Array { show },
                                    (int)ConnectFlags.Oneshot);

            transitionTween.Start();
        }

        private void OnShowHideTransitionCompleted(bool show)
        {
            if (show)
            {
                // The back key is only routed here once the screen is fully shown, and it stops
                // once the screen is fully hidden.
                AndroidKeyStackManager.Instance.PushListener(this);
            }
            else
            {
                AndroidKeyStackManager.Instance.PopListener(this);
            }

            EmitSignal("ShowHideTransitionCompleted", show);
        }

        // --- Special effects



        // Android back button support

        public void OnAndroidBackButton()
        {
            // The back key does nothing while a transition is running.
            if (!transitionTween.IsActive())
            {
                EmitSignal("Cancelled");
            }
        }

        // --- Android back button support


        private void OnReplayEndingButton()
        {
            EmitSignal("ReplayEnding");
        }



        // Signals

        [Signal] public delegate void ChapterSelected(ChapterDefinition chapter);
        [Signal] public delegate void ReplayEnding();
        [Signal] public delegate void Cancelled();
        [Signal] public delegate void ShowHideTransitionCompleted(bool shown);
    }
}
