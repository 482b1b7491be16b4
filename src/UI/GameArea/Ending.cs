/*
 * Runs the closing sequence shown after the puzzles are finished, with play statistics and
 * animated puzzle grids. Init stores the managers, creates two tweens, fills the statistic labels
 * once and wires the animation-finished and skip handlers, so it must run before Start. Start
 * fades the control in, plays the "Ending" animation, keeps the screen awake and takes Android
 * back-key focus. The Animate* methods share the matchArea field, the shape pool, puzzleTween and
 * puzzleAnimateOrder, and each grid builder clears puzzleTween before queuing its own work.
 * Animation end, the skip button and the back key all lead through TransitionOut to
 * OnTransitionOutComplete, which finishes pending tweens, releases the screen and key focus and
 * emits Completed.
 */
using ColorMatch.Data;
using ColorMatch.Game;
using ColorMatch.Util;
using ColorMatch.Util.Android;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Vector2 = Godot.Vector2;

namespace ColorMatch.UI.GameArea
{
    [PackedScene("res://UI/Ending.tscn")]
    public class Ending : Control, IAndroidKeyListener
    {
        /// <summary>
        /// Emitted once the fade-out and cleanup finish, carrying the flag passed to Start.
        /// </summary>
        [Signal]
        public delegate void Completed(bool firstShowing);

        [Node("AnimationArea")]
        protected Container animationArea;

        [Node("EndingAnimation")]
        protected AnimationPlayer endingAnimation;

        [Node("EndingTextContainer")]
        protected Container textContainer;

        [Node("MatchAreaMargin")]
        protected Container matchAreaMargin;

        [Node("MatchAreaContainer")]
        protected MatchAreaControl matchAreaContainer;

        [Node("LabelAllPuzzles")]
        protected Godot.Label labelAllPuzzles;

        [Node("Totals")]
        protected Control totalsWrapper;

        [Node("TotalDurationLabel")]
        protected FormatLabel totalDurationLabel;

        [Node("TotalMovesLabel")]
        protected FormatLabel totalMovesLabel;

        [Node("LongestPuzzle")]
        protected Control longestPuzzleWrapper;

        [Node("LongestPuzzleNameLabel")]
        protected DataLabel longestPuzzleNameLabel;

        [Node("LongestPuzzleDurationLabel")]
        protected FormatLabel longestPuzzleDurationLabel;

        [Node("LongestChapter")]
        protected Control longestChapterWrapper;

        [Node("LongestChapterNameLabel")]
        protected DataLabel longestChapterNameLabel;

        [Node("LongestChapterDurationLabel")]
        protected FormatLabel longestChapterDurationLabel;

        [Node("ClosingMessages")]
        protected Control closingMessages;

        [Node("LogoWrapper")]
        protected Control logoWrapper;

        [Node("LogoContainer")]
        protected Control logoMatchAreaContainer;

        [Node("SkipButton")]
        protected Button skipButton;

        /// <summary>
        /// Kept from Init and queried again by the statistics and by every animation that picks
        /// puzzles.
        /// </summary>
        private PuzzleManager puzzleManager;
        private PersistenceManager persistenceManager;

        /// <summary>
        /// puzzleTween drives the grid and chapter animations; transitionTween drives only the
        /// whole-control fade in and out, so TransitionOut can test it separately.
        /// </summary>
        private Tween puzzleTween;
        private Tween transitionTween;

        /// <summary>
        /// The single match area currently shown on its own (final, longest or logo puzzle); null
        /// once it has been hidden and recycled.
        /// </summary>
        private MatchAreaDemo matchArea;

        /// <summary>
        /// Reveal queue shared by both grid animations; the chapter animation nulls entries in
        /// place instead of removing them so the indices from the reveal step stay valid.
        /// </summary>
        private IList<MatchAreaDemo> puzzleAnimateOrder;
        private Godot.Node2D animateChapterContainer;

        /// <summary>
        /// Set in Init by the statistics pass and reused later by the puzzle and chapter animations
        /// so they show the same puzzle and chapter the labels name.
        /// </summary>
        private PuzzleDefinition longestPuzzle;
        private ChapterDefinition longestChapter;

        private bool firstShowing;

        /// <summary>
        /// Created on first use in AnimateAllPuzzleRandom and handed to every MatchAreaDemo built
        /// here.
        /// </summary>
        private NodePool<MatchShapeBase> pool;

        public void Init(PuzzleManager puzzleManager, PersistenceManager persistenceManager)
        {
            this.puzzleManager = puzzleManager;
            this.persistenceManager = persistenceManager;

            this.puzzleTween = new Tween();
            AddChild(this.puzzleTween);

            this.transitionTween = new Tween();
            AddChild(this.transitionTween);

            // Filling the statistics here expects at least one completed puzzle and at least one
            // chapter of 20 or more puzzles, because the longest-puzzle and longest-chapter
            // queries call First.
            this.PopulateStats();

            this.endingAnimation.Connect("animation_finished", this, nameof(this.OnEndingCompleted));
            this.skipButton.Visible = false;
            this.skipButton.Connect("pressed", this, nameof(this.OnSkipButtonPressed));
        }

        public void Start(bool firstShowing)
        {
            this.firstShowing = firstShowing;

            // The transition overlay covering the screen surface has it's modulation lowered to signify a subdued
            // background to focus on messaging. We need to adjust it back to support the full animations.
            this.Modulate = new Color(1, 1, 1, 0);
            // Raises alpha from 0 to 1 over one second; while this fade runs, TransitionOut sees
            // the tween as active and ignores skip requests.
            this.transitionTween.InterpolateProperty(this, "modulate:a", 0, 1, 1f, Tween.TransitionType.Linear,
                Tween.EaseType.InOut);
            this.transitionTween.Start();

            this.endingAnimation.Play("Ending");

            // Kept on until OnTransitionOutComplete, which also pops the key listener pushed on
            // the next line.
            OS.KeepScreenOn = true;
            AndroidKeyStackManager.Instance.PushListener(this);

            Util.Analytics.Analytics.Track("Ending.Start", new { returning = !firstShowing });
        }

        private void PopulateStats()
        {
            this.PopulateStatsAllPuzzles();
            this.PopulateStatsLongestPuzzle();
            this.PopulateStatsLongestChapter();
        }

        /// <summary>
        /// Sums duration and moves over puzzles that have a completed state; puzzles without one
        /// are left out rather than counted as zero.
        /// </summary>
        private void PopulateStatsAllPuzzles()
        {
            // Gather all persistence state for completed puzzles
            var puzzleCompletedStates =
                this.puzzleManager.Chapters.SelectMany(c => c.Puzzles)
                    .Where(p => this.persistenceManager.GetPuzzleCompletedState(p.Id) != null)
                    .Select(p => this.persistenceManager.GetPuzzleCompletedState(p.Id));

            // Count total puzzle duration and moves
            var totalDuration = puzzleCompletedStates.Sum(s => s.Duration);
            // The query is deferred, so each Sum walks the puzzles again and looks up the
            // completed state twice per puzzle.
            var totalMoves = puzzleCompletedStates.Sum(s => s.Moves);

            // Format TimeSpan and set in label
            this.totalDurationLabel.Data = new TimeSpan(0, 0, (int)totalDuration);

            // Format moves and set in label
            this.totalMovesLabel.Data = totalMoves;
        }

        /// <summary>
        /// Orders completed puzzles by duration; OrderByDescending is stable, so among equal
        /// durations the earliest puzzle in chapter order wins.
        /// </summary>
        private void PopulateStatsLongestPuzzle()
        {
            // Find the puzzle with the highest completion time
            this.longestPuzzle = this.puzzleManager.Chapters.SelectMany(c => c.Puzzles).Where(p => this.persistenceManager.GetPuzzleCompletedState(p.Id) != null)
                .OrderByDescending(p => this.persistenceManager.GetPuzzleCompletedState(p.Id).Duration).First();

            // Chapter and puzzle numbers are shown 1-based, so the third puzzle of the first
            // chapter reads as chapter 1, puzzle 3.
            var chapter = this.puzzleManager.GetChapterByPuzzle(this.longestPuzzle);

            // Set puzzle name/number
            var chapterNum = this.puzzleManager.Chapters.IndexOf(chapter) + 1;
            var puzzleNum = chapter.GetPuzzleIndexWithinChapter(this.longestPuzzle) + 1;

            // Set completion time
            var completedState = this.persistenceManager.GetPuzzleCompletedState(this.longestPuzzle.Id);
            var completedDuration = completedState is null ? 0 : completedState.Duration;

            this.longestPuzzleNameLabel.TextData("ChapterNum", chapterNum);
            this.longestPuzzleNameLabel.TextData("PuzzleNum", puzzleNum);

            // Duration is cast to whole seconds, dropping any fraction; for example 3725.8 becomes
            // 1 hour, 2 minutes and 5 seconds.
            this.longestPuzzleDurationLabel.Data = new TimeSpan(0, 0, (int)completedDuration);
        }

        /// <summary>
        /// Chapters with fewer than 20 puzzles are never candidates; each candidate is paired with
        /// the summed duration of its completed puzzles and the largest sum is taken.
        /// </summary>
        private void PopulateStatsLongestChapter()
        {
            // Find longest chapter durations, only counting chapters with at least 20 puzzles.
            this.longestChapter = this.puzzleManager.Chapters.Where(c => c.Puzzles.Count() >= 20)
                .Select(c => (c, c.Puzzles.Where(p => this.persistenceManager.GetPuzzleCompletedState(p.Id) != null)
                    .Sum(p => this.persistenceManager.GetPuzzleCompletedState(p.Id).Duration)))
                .OrderByDescending(a => a.Item2).First().c;

            // Sum the completion time of puzzles only completed in longest chapter
            // ReSharper disable once PossibleNullReferenceException
            var completedSum = this.longestChapter.Puzzles
                .Where(p => this.persistenceManager.GetPuzzleCompletedState(p.Id) != null)
                .Sum(p => this.persistenceManager.GetPuzzleCompletedState(p.Id).Duration);

            // Set chapter name
            var chapterNum = this.puzzleManager.Chapters.IndexOf(this.longestChapter) + 1;

            // Only the chapter number is passed to the name label, again 1-based.
            this.longestChapterNameLabel.TextData("ChapterNum", chapterNum);

            this.longestChapterDurationLabel.Data = new TimeSpan(0, 0, (int)completedSum);
        }

        /// <summary>
        /// Detaches any previous single match area without recycling it; it stays in the matchArea
        /// field only until it is replaced below.
        /// </summary>
        private void BuildAnimateMatchArea(PuzzleDefinition def) {
            if (this.matchArea is object && this.matchArea.GetParent() is object) {
                this.matchArea.GetParent().RemoveChild(this.matchArea);
            }
            // Rect layouts fill the margin container edge to edge, while every other layout gets
            // 64 on all four sides.
            var margin = def.Layout == PuzzleDefinition.LayoutAlgorithm.Rect ? 0 : 64;
            this.matchAreaMargin.Set("custom_constants/margin_top", margin);
            this.matchAreaMargin.Set("custom_constants/margin_right", margin);
            this.matchAreaMargin.Set("custom_constants/margin_bottom", margin);
            this.matchAreaMargin.Set("custom_constants/margin_left", margin);
            this.matchArea = new MatchAreaDemo(def, this.pool);
            this.matchAreaContainer.AddChild(this.matchArea);
            this.matchArea.AnimateRevealShapes();
        }

        /// <summary>
        /// Handler for a match area's HideCompleted signal, which supplies the hidden area itself;
        /// it also serves as the immediate cleanup path in OnTransitionOutComplete.
        /// </summary>
        private void OnMatchAreaStageHidden(MatchAreaDemo hiddenArea)
        {
            var parent = hiddenArea.GetParent();
            parent?.RemoveChild(hiddenArea);
            // Only clears the field when the hidden area is still the current one, so a newer area
            // built in the meantime is kept.
            if (this.matchArea == hiddenArea)
            {
                this.matchArea = null;
            }

            // Recycling is deferred through CallBackground after the area is already detached from
            // the tree.
            this.CallBackground(() =>
            {
                hiddenArea.QueueRecycleFree();
            });
        }
        
        /// <summary>
        /// Builds a staggered grid of random 7-wide hex puzzles, zooms and rotates it for 12
        /// seconds and fades it out; puzzles are drawn without replacement, so at least rows times
        /// columns such puzzles must exist.
        /// </summary>
        private void AnimateAllPuzzleRandom()
        {
            if (this.pool == null) {
                // Pool is created once and survives later calls because of the null check.
                this.pool = new NodePool<MatchShapeBase>(5800, typeof(MatchShape));
            }
            var animationTime = 12f;
            var hexPuzzles = this.puzzleManager.Chapters.SelectMany(c => c.Puzzles).Where(p => p.Layout == PuzzleDefinition.LayoutAlgorithm.Hex && p.Width == 7).ToList();

            var columns = 4;
            var rows = 5;
            // Screens 1280 pixels tall or shorter get a 3 by 3 grid instead of 4 by 5.
            if (OS.GetScreenSize().y <= 1280)
            {
                columns = 3;
                rows = 3;
            }
            var horizontalMarginHex = 64f;
            var verticalMarginHex = 32f;
            var tScale = 1.2;
            var totalWidth = RectSize.x * tScale;
            var totalHeight = RectSize.y * tScale;
            // The grid covers 1.2 times the control; with a 1080 by 1920 control and 4 by 5 cells
            // this gives (1296 - 192) / 4 = 276 wide and (2304 - 128) / 5 = 435.2 tall per area.
            var areaWidth = (totalWidth - horizontalMarginHex * (columns - 1)) / columns;
            var areaHeight = (totalHeight - verticalMarginHex * (rows - 1)) / rows;
            var areaSize = new Vector2((float)areaWidth, (float)areaHeight);
            var rootContainer = new Godot.Node2D();
            // The root sits at the control centre and the inner container is offset by half the
            // grid size, so rotation and scaling pivot around the centre of the grid.
            rootContainer.Position = this.RectSize / 2;
            this.animationArea.AddChild(rootContainer);
            this.animationArea.MoveChild(rootContainer, 0);
            var container = new Godot.Node2D();
            container.Position = -new Vector2((float)totalWidth, (float)totalHeight) / 2;
            rootContainer.AddChild(container);

            var random = new System.Random();

            for (var row = 0; row < rows; row++)
            {
                for (var col = 0; col < columns; col++)
                {
                    var index = random.Next(0, hexPuzzles.Count());
                    var puzzle = hexPuzzles[index];
                    hexPuzzles.RemoveAt(index);
                    var matchArea = new MatchAreaDemo(puzzle, pool);
                    matchArea.Size = areaSize;

                    // Even rows are shifted right by half an area width to stagger the hex
                    // outlines; in the example above that is 138.
                    matchArea.Position = new Vector2(col * (areaSize.x + horizontalMarginHex) +
                                                     (row % 2 == 0 ? areaSize.x / 2f : 0),
                                                    row * (areaSize.y + verticalMarginHex));
                    // Start local matchAreas hidden. We will enable them as the
                    // container scaling would overflow the local container.
                    matchArea.Modulate = new Color(1, 1, 1, 0.75f);
                    container.AddChild(matchArea);
                    matchArea.Visible = false;
                }
            }
            
            // Clears whatever the previous animation queued on the shared tween before adding this
            // one's work.
            this.puzzleTween.RemoveAll();
            // Starts zoomed to 1.45 and eases back to 1 while rotating by 5 degrees over the full
            // 12 seconds.
            rootContainer.Scale = new Vector2(1.45f, 1.45f);
            this.puzzleTween.InterpolateProperty(rootContainer, new NodePath("rotation"), 0,
                Mathf.Deg2Rad(5), animationTime, Tween.TransitionType.Linear, Tween.EaseType.InOut);
            this.puzzleTween.InterpolateProperty(rootContainer, new NodePath("scale"),
                rootContainer.Scale, new Vector2(1f, 1f), animationTime, Tween.TransitionType.Linear, Tween.EaseType.InOut);

            // Reveal order is shuffled by sorting on fresh GUIDs, then AnimateAllPuzzleRandomStep
            // is driven from 0 to the area count over the first quarter, 3 seconds.
            this.puzzleAnimateOrder = container.GetChildren().OfType<MatchAreaDemo>().OrderBy(_ => Guid.NewGuid()).ToList();
            this.puzzleTween.InterpolateMethod(this, nameof(this.AnimateAllPuzzleRandomStep),
                0, this.puzzleAnimateOrder.Count(), animationTime * 0.25f, Tween.TransitionType.Linear, Tween.EaseType.InOut);

            var fadeOutTime = 1.6f;
            // The fade is delayed so it ends with the other interpolations, starting at 12 - 1.6 =
            // 10.4 seconds.
            this.puzzleTween.InterpolateProperty(rootContainer, new NodePath("modulate:a"), 1, 0,
                fadeOutTime, Tween.TransitionType.Linear, Tween.EaseType.InOut, animationTime - fadeOutTime);
            // Oneshot connection with the inner container bound as the argument, so cleanup runs
            // once for this grid only.
            this.puzzleTween.Connect("tween_all_completed", this, nameof(this.AnimateAllPuzzleComplete),
                new Godot.Collections.Array { container }, (uint)ConnectFlags.Oneshot);
            this.puzzleTween.Start();
        }

        /// <summary>
        /// Called by the tween with a rising float; every area below its floor is revealed once,
        /// tracked by Visible, so 7.6 reveals the first seven even if earlier steps skipped some.
        /// </summary>
        private void AnimateAllPuzzleRandomStep(float value)
        {
            var animateFloorIndex = (int)Mathf.Floor(value);

            for (var i = 0; i < animateFloorIndex; i++)
            {
                var puzzleMatchArea = this.puzzleAnimateOrder[i];
                if (puzzleMatchArea.Visible == false)
                {
                    puzzleMatchArea.Visible = true;
                    puzzleMatchArea.AnimateRevealShapes();
                }
            }
        }

        /// <summary>
        /// Detaches and recycles each match area, then detaches the inner container from its root
        /// node and frees it.
        /// </summary>
        private void AnimateAllPuzzleComplete(CanvasItem container)
        {
            foreach (var matchArea in container.GetChildren().OfType<MatchArea>())
            {
                container.RemoveChild(matchArea);

                matchArea.QueueRecycleFree();
            }
            
            container.GetParent().RemoveChild(container);
            container.QueueFree();
        }

        /// <summary>
        /// Shows the last puzzle of the last chapter, or the one before it when that puzzle is the
        /// longest one, so the two single-puzzle scenes never show the same puzzle.
        /// </summary>
        private void AnimateFinalPuzzle()
        {
            var chapter = this.puzzleManager.Chapters.Last();
            var puzzle = chapter.Puzzles.Last();
            if (puzzle == this.longestPuzzle && chapter.Puzzles.Count > 1) {
                puzzle = chapter.Puzzles[chapter.Puzzles.Count - 2];
            }
            this.BuildAnimateMatchArea(puzzle);
        }

        private void AnimateLongestPuzzle()
        {
            this.BuildAnimateMatchArea(this.longestPuzzle);
        }

        /// <summary>
        /// The logo goes into its own container rather than the margin container, and
        /// OnEndingCompleted later removes it from there, so the logo must be the active match area
        /// when the animation ends.
        /// </summary>
        private void AnimateChromaLogo()
        {
            this.matchArea = new MatchAreaDemo(this.puzzleManager.GetSpecialChromaLogoDefinition(), this.pool);
            this.logoMatchAreaContainer.AddChild(this.matchArea);
            this.matchArea.AnimateRevealShapes();
        }

        /// <summary>
        /// Throws when no single match area is attached; otherwise the Oneshot HideCompleted
        /// connection detaches and recycles it after its hide animation.
        /// </summary>
        private void AnimateHideActiveMatchArea()
        {
            if (this.matchArea is null || this.matchArea.GetParent() is null)
            {
                throw new ApplicationException($"Unable to hide active {nameof(MatchArea)}. Is one displayed?");
            }

            this.matchArea.Connect("HideCompleted", this, nameof(this.OnMatchAreaStageHidden), null,
                (uint)ConnectFlags.Oneshot);
            this.matchArea.AnimateHideShapes();
        }

        private void AnimateLongestChapter()
        {
            this.AnimateChapterSubset(this.longestChapter);
        }

        /// <summary>
        /// Lays the chapter's puzzles in two staggered rows, pans them left when they overflow the
        /// screen, reveals them left to right and fades out after 14 seconds.
        /// </summary>
        private void AnimateChapterSubset(ChapterDefinition chapter)
        {
            var animationTime = 14f;
            var rows = 2;
            // Integer division, so a chapter of 20 puzzles gives 10 columns; with an odd count the
            // leftover puzzle is not placed.
            var columns = chapter.Puzzles.Count() / rows;
            var horizontalMargin = 64f;
            // Ensure match area outlines connect on Hex layout
            var verticalMargin = chapter.Puzzles[0].Layout == PuzzleDefinition.LayoutAlgorithm.Hex ? 32f : horizontalMargin;
            var containerHeight = this.RectSize.y * 0.9f;
            var areaHeight = (containerHeight - verticalMargin * (rows - 1)) / rows;
            // Area width keeps the control's aspect ratio; on 1080 by 1920 with hex puzzles,
            // areaHeight is (1728 - 32) / 2 = 848 and areaWidth is 1080 / 1920 * 848 = 477.
            var areaWidth = this.RectSize.x / this.RectSize.y * areaHeight;

            this.animateChapterContainer = new Godot.Node2D();
            this.animationArea.AddChild(this.animateChapterContainer);
            this.animationArea.MoveChild(this.animateChapterContainer, 0);

            var random = new System.Random();

            var puzzleOrder = chapter.Puzzles.ToList();
            for (var row = 0; row < rows; row++)
            {
                for (var col = 0; col < columns; col++)
                {
                    var index = random.Next(0, puzzleOrder.Count());
                    var puzzle = puzzleOrder[index];
                    puzzleOrder.RemoveAt(index);
                    var matchArea = new MatchAreaDemo(puzzle, this.pool);
                    matchArea.Size = new Vector2(areaWidth, areaHeight);
                    // Unlike the random grid, odd rows are the ones shifted by half an area width.
                    matchArea.Position = new Vector2(col * (areaWidth + horizontalMargin) +
                                                     (row % 2 == 1 ? areaWidth / 2f : 0),
                                                    row * (areaHeight + verticalMargin));
                    // Start local matchAreas hidden. We will enable them as the
                    // container scaling would overflow the local container.
                    matchArea.Modulate = new Color(1, 1, 1, 0.75f);
                    this.animateChapterContainer.AddChild(matchArea);
                    matchArea.Visible = false;
                }
            }

            this.puzzleTween.RemoveAll();
            // Centres the full grid width, including the half-area stagger; with the numbers
            // above, 10 columns give (1080 - 5584.5) / 2 = -2252.25, so the grid overflows and
            // pans.
            var animateX = (this.RectSize.x - (columns * areaWidth + horizontalMargin * (columns - 1) + areaWidth / 2)) / 2;
            var animateY = (this.RectSize.y - containerHeight) / 2;
            var defaultPosition = new Vector2(animateX, animateY);
            this.animateChapterContainer.Position = defaultPosition;
            // Only animate if the overflow won't cause negative empty space in the right
            if (animateX < 1f)
            {
                // The pan moves the grid left by two area widths over the whole 14 seconds; a grid
                // that fits stays centred and still.
                var destPosition = new Vector2(animateX - areaWidth * 2, animateY);
                this.puzzleTween.InterpolateProperty(this.animateChapterContainer, new NodePath("position"), defaultPosition,
                    destPosition, animationTime, Tween.TransitionType.Linear, Tween.EaseType.InOut);
            }

            // Sorting by x makes the reveal sweep left to right across both rows.
            this.puzzleAnimateOrder = this.animateChapterContainer.GetChildren().OfType<MatchAreaDemo>().OrderBy(c => c.Position.x).ToList();

            // Reveal the first few in intro.
            for (var i = 0; i < chapter.Puzzles.Count() / 3; i++)
            {
                this.puzzleAnimateOrder[0].AnimateRevealShapes();
                this.puzzleAnimateOrder.RemoveAt(0);
            }

            // The remaining areas are revealed over 45 percent of the animation, 6.3 seconds for
            // 14.
            this.puzzleTween.InterpolateMethod(this, nameof(this.AnimateChapterSubsetRevealStep),
                0, this.puzzleAnimateOrder.Count, animationTime * 0.45f, Tween.TransitionType.Linear, Tween.EaseType.InOut);

            var fadeOutTime = 1.6f;
            this.puzzleTween.InterpolateProperty(this.animateChapterContainer, new NodePath("modulate:a"), 1, 0,
                fadeOutTime, Tween.TransitionType.Linear, Tween.EaseType.InOut, animationTime - fadeOutTime);


            // tween_step is connected without Oneshot and is disconnected again in
            // AnimateChapterSubsetComplete, so it fires only while this chapter animation runs.
            this.puzzleTween.Connect("tween_step", this, nameof(this.AnimateChapterSubsetStep));
            this.puzzleTween.Connect("tween_all_completed", this, nameof(this.AnimateChapterSubsetComplete),
                new Godot.Collections.Array { this.animateChapterContainer }, (uint)ConnectFlags.Oneshot);
            this.puzzleTween.Start();
        }

        /// <summary>
        /// Same floor rule as the random grid, but each revealed entry is set to null so it is
        /// revealed only once and no longer counts as pending.
        /// </summary>
        private void AnimateChapterSubsetRevealStep(float value)
        {
            var animateFloorIndex = (int)Mathf.Floor(value);

            for (var i = 0; i < animateFloorIndex; i++)
            {
                var puzzleMatchArea = this.puzzleAnimateOrder[i];
                if (puzzleMatchArea is object)
                {
                    puzzleMatchArea.AnimateRevealShapes();
                    this.puzzleAnimateOrder[i] = null;
                }
            }
        }

        /// <summary>
        /// On every tween step, areas still waiting in the reveal queue are left untouched; all
        /// others are shown only while they overlap the control horizontally, so panned-out areas
        /// stop drawing.
        /// </summary>
        private void AnimateChapterSubsetStep(Godot.Object obj, Godot.NodePath key, float elapsed, Godot.Object value)
        {
            // Revealed entries are null in the queue, so the set holds only pending areas plus a
            // null.
            var areasToReveal = new HashSet<MatchArea>(this.puzzleAnimateOrder);
            foreach (var matchArea in this.animateChapterContainer.GetChildren().OfType<MatchArea>())
            {
                // Skip matchAreas that should be animated in the RevealStep (note that those which are finished
                // should be removed from the list)
                if (areasToReveal.Contains(matchArea))
                {
                    continue;
                }

                matchArea.Visible = matchArea.GlobalPosition.x + matchArea.Size.x > 0 && matchArea.GlobalPosition.x < this.RectSize.x;
            }
        }

        /// <summary>
        /// Stops the per-step culling, then detaches and recycles every match area in the chapter
        /// container.
        /// </summary>
        private void AnimateChapterSubsetComplete(CanvasItem container)
        {
            this.puzzleTween.Disconnect("tween_step", this, nameof(this.AnimateChapterSubsetStep));
            foreach (var matchArea in container.GetChildren().OfType<MatchArea>())
            {
                container.RemoveChild(matchArea);

                matchArea.QueueRecycleFree();
            }
        }

        /// <summary>
        /// Assumes the active match area is the logo in its container; it is recycled directly,
        /// without a hide animation, before the fade-out starts.
        /// </summary>
        private void OnEndingCompleted(string animationName)
        {
            this.logoMatchAreaContainer.RemoveChild(this.matchArea);
            this.matchArea.QueueRecycleFree();
            this.matchArea = null;
            this.TransitionOut();
            Util.Analytics.Analytics.Track("Ending.Complete" , new { returning = !firstShowing });
        }

        /// <summary>
        /// The active-tween check means repeated skip or back presses while a fade is running add
        /// no second fade or second completion handler.
        /// </summary>
        private void TransitionOut()
        {
            // Tween animations are causing issues in 3.1
            if (!this.transitionTween.IsActive())
            {
                this.transitionTween.RemoveAll();
                this.transitionTween.InterpolateProperty(this, new NodePath("modulate:a"), 1, 0,
                1f, Tween.TransitionType.Linear, Tween.EaseType.InOut);
                this.transitionTween.Connect("tween_all_completed", this, nameof(this.OnTransitionOutComplete), null, 
                    (uint)ConnectFlags.Oneshot);
                this.transitionTween.Start();
            }
        }

        /// <summary>
        /// Jumps puzzleTween to its end so every interpolation applies its final value, then waits
        /// for its completion so the Oneshot cleanup handlers run before anything else here.
        /// </summary>
        private async void OnTransitionOutComplete()
        {
            if (this.puzzleTween.IsActive()) {
                this.puzzleTween.Seek(this.puzzleTween.GetRuntime());
                await this.ToSignal(this.puzzleTween, "tween_all_completed");
            }
            // Any single match area still shown is detached and recycled at once through the hide
            // handler, without its hide animation.
            if (this.matchArea is object) {
                this.OnMatchAreaStageHidden(this.matchArea);
            }
            // Passing true resets the animation instead of pausing it, so a later Start plays it
            // from the beginning.
            this.endingAnimation.Stop(true);
            OS.KeepScreenOn = false;
            AndroidKeyStackManager.Instance.PopListener(this);
            // Screen wake and back-key focus are released before Completed is emitted with the
            // flag from Start.
            this.EmitSignal(nameof(Completed), this.firstShowing);
        }

        /// <summary>
        /// Skip is tracked only when no fade is running, so presses during a fade are neither
        /// counted nor acted on by TransitionOut.
        /// </summary>
        private void OnSkipButtonPressed()
        {
            // Tween animations are causing issues in 3.1 check `transitionTween` for animationState but not transition state.
            if (!this.transitionTween.IsActive())
            {
                Util.Analytics.Analytics.Track("Ending.Skip", new { returning = !this.firstShowing });
            }
            this.TransitionOut();
        }

        /// <summary>
        /// The Android back key acts exactly like the skip button while this listener is on the
        /// stack, between Start and OnTransitionOutComplete.
        /// </summary>
        public void OnAndroidBackButton()
        {
            this.OnSkipButtonPressed();
        }
    }
}
