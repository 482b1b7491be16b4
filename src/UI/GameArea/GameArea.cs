/*
 * Runs one puzzle session on screen. Init must come first: it wires the menu, the shared
 * transition tween and resize handling. SetupForPuzzle then swaps in a new MatchArea built from
 * saved progress, and only after that can the transitions and handlers run. TransitionToFullscreen
 * grows the view from a thumbnail rect to the viewport, and TransitionToDimensions shrinks it
 * back. Each puzzle state change saves positions, moves and elapsed seconds; a solve records
 * completion, plays the tick animation and may ask for a rating before SolvedAnimationCompleted
 * fires. All three animations share transitionTween, so each clears it with RemoveAll before
 * queuing its own tweens.
 */
using System;
using ColorMatch.Data;
using ColorMatch.Game;
using ColorMatch.Util;
using ColorMatch.Util.Analytics;
using ColorMatch.Util.Android;
using Godot;
using Point = ColorMatch.Util.Point;

namespace ColorMatch.UI.GameArea
{
    [PackedScene("res://UI/GameArea/GameArea.tscn")]
    public class GameArea : Godot.Control, IAndroidKeyListener
    {
        #region Signals

        [Signal]
        public delegate void ExitGameArea(PuzzleDefinition puzzleDefinition);

        [Signal]
        public delegate void ShowGlobalSettings();

        [Signal]
        public delegate void FullscreenTransitionCompleted();

        [Signal]
        public delegate void DimensionsTransitionCompleted();

        /// <summary>
        /// Emitted after the puzzle has been solved and the solved animation has been completed.
        /// </summary>
        [Signal]
        public delegate void SolvedAnimationCompleted(PuzzleDefinition puzzleDefinition);

        #endregion

        #region Child Node References

        /// <summary>
        /// Null until the first SetupForPuzzle, and replaced on every later call. The transitions
        /// and handlers use it without a null check, so SetupForPuzzle must run before them.
        /// </summary>
        protected MatchArea matchArea;
        private GameAreaMenu menuDropdown;

        /// <summary>
        /// True when there is no saved progress or its hash no longer matches. It is read once the
        /// fullscreen transition finishes.
        /// </summary>
        private bool requiresShuffle = false;
        /// <summary>
        /// Copied from SetupForPuzzle's showTutorial argument. It is also read on restart to replay
        /// the tutorial after the reshuffle.
        /// </summary>
        private bool requiresTutorial = false;
        /// <summary>
        /// True when the puzzle was already completed before this session. It is sent with every
        /// analytics event.
        /// </summary>
        private bool isReplay = false;

        [Node("MatchAreaContainer")] protected MatchAreaControl matchAreaContainer;
        [Node("MatchAreaMargin")] private MarginContainer matchAreaMargin;

        [Node("MenuButton")] private Button menuButton;

        [Node("TickWrapper")] private Control tickContainer;

        [Node("CompleteSound")] private AudioStreamPlayer completeSound;

        [Node("TopBorderArea")] protected Control topBorderArea;
        [Node("BottomBorderArea")] protected Control bottomBorderArea;

        [Node("Background")] private Control background;

        [Node("TransitionBackground")] private Control transitionBackground;

        [Node("TransitionOpenSound")] private AudioStreamPlayer openSound;
        [Node("TransitionCloseSound")] private AudioStreamPlayer closeSound;

        [Node("TutorialFinger")] private Control tutorialFinger;
        [Node("TutorialWrapper")] private Control tutorialWrapper;

        #endregion

        private Tween transitionTween;
        private Tween tutorialTween;
        private Tween tutorialFingerTween;

        private RestartConfirmPopup restartConfirmDialog;

        protected NodePool<MatchShapeBase> shapePool;

        /// <summary>
        /// Our own timing of our elapsed duration, in milliseconds. We don't track OS.GetTimeSinceStartup,
        /// since puzzles can be interrupted and exited without fully losing progress, so a restart of the
        /// app should pick things back up from where the user left off. Also note that we'll
        /// only stick to millisecond precision, which is plenty enough for our purposes.
        /// </summary>
        private ulong elapsedTicks;
        /// <summary>
        /// OS.GetTicksMsec value at the last interaction or session boundary. Only the gap from
        /// this value to the next interaction is added to elapsedTicks.
        /// </summary>
        private ulong lastActionTick;

        private PersistenceManager persistenceManager;

        public void Init(PersistenceManager persistenceManager, RatingsManager ratingsManager)
        {
            this.persistenceManager = persistenceManager;

            // This one pool is passed to every MatchArea this control creates.
            shapePool = new NodePool<MatchShapeBase>(500, typeof(MatchShape));

            menuDropdown = PackedSceneResolver.Singleton.Value.Instance<GameAreaMenu>();
            menuDropdown.Init();
            AddChild(menuDropdown);
            // The menu's Closed signal resets lastActionTick, so time spent with the menu open is
            // not counted as play time.
            menuDropdown.Connect(nameof(GameAreaMenu.RestartPuzzle), this, nameof(OnRestartPuzzle));
            menuDropdown.Connect(nameof(GameAreaMenu.ExitPuzzle), this, nameof(OnExitGameArea));
            menuDropdown.Connect(nameof(GameAreaMenu.Settings), this, nameof(OnGlobalSettings));
            menuDropdown.Connect(nameof(PullDownMenu.Closed), this, nameof(OnGameAreaMenuClosed));

            tickContainer.Visible = false;
            tutorialWrapper.Visible = false;

            transitionTween = new Tween();
            AddChild(transitionTween);

            menuButton.Connect("pressed", this, nameof(OnMenuButtonPressed));

            // Keeps the transition overlay aligned with the margin container whenever this control
            // changes size.
            Connect("resized", this, nameof(OnResized));

            this.ratingsManager = ratingsManager;
        }

        private RatingsManager ratingsManager;

        public override void _Ready()
        {
            base._Ready();
        }

        public void SetupForPuzzle(PuzzleDefinition def, bool showTutorial)
        {
            // Tears down the previous area and drops its three signal connections, so the old
            // puzzle can no longer reach the save or solve handlers.
            if (matchArea != null)
            {
                matchAreaContainer.RemoveChild(matchArea);
                matchArea.QueueRecycleFree();
                matchArea.Disconnect(nameof(MatchArea.StateChanged), this, nameof(OnPuzzleStateChanged));
                matchArea.Disconnect(nameof(MatchArea.Solved), this, nameof(OnPuzzleSolved));
                matchArea.Disconnect(nameof(MatchArea.Interacted), this, nameof(OnPuzzleInteracted));
            }

            // Look up any preexisting progress for this puzzle.
            var preexistingProgress = persistenceManager.GetExistingProgressForPuzzle(def.Id);
            matchArea = new MatchArea(def, preexistingProgress, shapePool);

            matchAreaContainer.AddChild(matchArea);
            matchArea.Connect(nameof(MatchArea.StateChanged), this, nameof(OnPuzzleStateChanged));
            matchArea.Connect(nameof(MatchArea.Solved), this, nameof(OnPuzzleSolved));

            // A saved state whose PuzzleHash differs from def.Hash is treated like no save, and
            // the board is reshuffled. The seconds in Duration then become milliseconds, so 75 s
            // gives elapsedTicks 75000.
            requiresShuffle = preexistingProgress == null || def.Hash != preexistingProgress.PuzzleHash;

            // preexistingProgress.Duration is in seconds.
            elapsedTicks = (preexistingProgress?.Duration ?? 0) * 1000;

            matchArea.Connect(nameof(MatchArea.Interacted), this, nameof(OnPuzzleInteracted));

            requiresTutorial = showTutorial;

            // Read before PuzzleStarted is called, so it reflects the stored completion flag as it
            // was before this session.
            isReplay = persistenceManager.GetPuzzleCompleted(def.Id);
            persistenceManager.PuzzleStarted(def);

            // Hex layouts get no margin; every other layout gets 32 on each side.
            // TransitionToFullscreen reads these constants back to size the view.
            int margins = def.Layout == PuzzleDefinition.LayoutAlgorithm.Hex ? 0 : 32;
            matchAreaMargin.Set("custom_constants/margin_top", margins);
            matchAreaMargin.Set("custom_constants/margin_right", margins);
            matchAreaMargin.Set("custom_constants/margin_bottom", margins);
            matchAreaMargin.Set("custom_constants/margin_left", margins);
        }

        private void OnResized()
        {
            // The overlay covers exactly the puzzle margin area, which is the part that stands in
            // for the thumbnail during transitions.
            transitionBackground.RectPosition = matchAreaMargin.RectPosition;
            transitionBackground.RectSize = matchAreaMargin.RectSize;
        }

        /// <summary>
        /// Starts the control scaled so its puzzle area covers sourceDimensions exactly, then
        /// tweens position to 0, scale to 1 and size to the viewport. Example: viewport width 1000
        /// and source 250x300 give scale 0.25 and a puzzle area of 1000x1200. With 32 margins and
        /// bars 100 and 80 high, initialSize is 1064x1444.
        /// </summary>
        public void TransitionToFullscreen(Rect2 sourceDimensions)
        {
            // Input stays off until OnFullscreenTransitionCompleted turns it back on.
            matchArea.Enabled = false;

            // Clears tweens left on the shared tween by an earlier transition or the solved
            // animation.
            transitionTween.RemoveAll();

            var animationDuration = 0.15f;

            var containerMargins = new Vector2((int)matchAreaMargin.Get("custom_constants/margin_left"),
                (int)matchAreaMargin.Get("custom_constants/margin_top"));

            var desktopSize = GetViewportRect().Size;
            // A single factor taken from the widths scales both axes, so the control keeps its
            // aspect ratio while animating.
            var scale = sourceDimensions.Size.x / desktopSize.x;

            // Calc out our initial size at a 1:1 screen proportion
            var matchAreaSize = new Vector2(sourceDimensions.Size.x / scale, sourceDimensions.Size.y / scale);
            var initialSize = new Vector2(matchAreaSize.x + containerMargins.x * 2,
                matchAreaSize.y + containerMargins.y * 2 + topBorderArea.RectSize.y + bottomBorderArea.RectSize.y);

            // Now, our total size is still going to be a fixed position relative to the center, match the
            // top and bottom bars
            var centerX = sourceDimensions.Position.x + sourceDimensions.Size.x / 2;
            var centerY = sourceDimensions.Position.y + sourceDimensions.Size.y / 2;

            var x = centerX - initialSize.x * scale / 2;
            // Adding (top - bottom) centers the puzzle area, not the whole control, on the source
            // rect. With the numbers above, y = centerY - (1444 + 20) * 0.25 / 2 = centerY - 183.
            var y = centerY - (initialSize.y + (topBorderArea.RectSize.y - bottomBorderArea.RectSize.y)) *
                scale / 2;

            RectSize = initialSize;
            RectScale = new Vector2(scale, scale);
            RectPosition = new Vector2(x, y);

            transitionTween.InterpolateProperty(this, "rect_position", RectPosition, new Vector2(0, 0),
                animationDuration, Tween.TransitionType.Linear, Tween.EaseType.OutIn);
            transitionTween.InterpolateProperty(this, "rect_scale", RectScale, new Vector2(1, 1), animationDuration,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn);
            transitionTween.InterpolateProperty(this, "rect_size", RectSize, desktopSize, animationDuration,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn);

            // The bars and background fade in only over the second half, after a delay of half the
            // duration.
            transitionTween.InterpolateProperty(topBorderArea, "modulate:a", 0, 1, animationDuration * 0.5f,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn, animationDuration * 0.5f);
            transitionTween.InterpolateProperty(bottomBorderArea, "modulate:a", 0, 1, animationDuration * 0.5f,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn, animationDuration * 0.5f);
            transitionTween.InterpolateProperty(background, "modulate:a", 0, 1, animationDuration * 0.5f,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn, animationDuration * 0.5f);

            // Their alpha is set to 0 right away so they stay hidden during the first half, before
            // the delayed fades begin.
            var backgrounds = new Control[] {topBorderArea, bottomBorderArea, background};
            foreach (var rect in backgrounds)
            {
                // Setting the color to transparent will prevent the background from showing up at all.
                rect.Modulate = new Color(1, 1, 1, 0);
            }

            // The overlay starts opaque over the puzzle and fades out over the second half. The
            // completion handler hides it.
            transitionBackground.Visible = true;
            transitionTween.InterpolateProperty(transitionBackground, "modulate:a", 1, 0, animationDuration * 0.5f,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn, animationDuration * 0.5f);
            // Oneshot, because the shared tween later completes other animations that need
            // different handlers.
            transitionTween.Connect("tween_all_completed", this,
                nameof(OnFullscreenTransitionCompleted), null, (uint) Godot.Object.ConnectFlags.Oneshot);
            transitionTween.Start();

            openSound.Play();

            // While fullscreen, the back key reaches OnAndroidBackButton. The listener is popped
            // again in TransitionToDimensions and OnExitGameArea.
            AndroidKeyStackManager.Instance.PushListener(this);
        }

        private void OnFullscreenTransitionCompleted()
        {
            transitionBackground.Visible = false;
            matchArea.Enabled = true;

            // The shuffle starts only once the view has reached full size.
            if (requiresShuffle) matchArea.Shuffle(0.55f);

            if (requiresTutorial)
            {
                // If we require shuffling, we should wait until our shuffling is finished before showing
                // the tutorial.
                if (requiresShuffle)
                {
                    // The tutorial needs the final shuffled positions, so it waits for a single
                    // ShuffleCompleted.
                    matchArea.Connect(nameof(MatchArea.ShuffleCompleted), this,
                        nameof(OnTutorialPreShuffleCompleted), null, (uint) Godot.Object.ConnectFlags.Oneshot);
                }
                else
                {
                    AnimateTutorial();
                }
            }

            Analytics.Track("Puzzle.Start",
                new
                {
                    position = matchArea.PuzzleDefinition.Id,
                    hash = matchArea.PuzzleDefinition.Hash,
                    ordinal = matchArea.PuzzleDefinition.Ordinal,
                    is_replay = isReplay
                });

            // Play timing starts here, so the transition animation is not counted.
            lastActionTick = OS.GetTicksMsec();

            EmitSignal(nameof(FullscreenTransitionCompleted));
        }

        /// <summary>
        /// Reverses the fullscreen transition. Size stays at the current width with the target's
        /// aspect ratio, and the scale maps that puzzle area onto targetDimensions. Example: width
        /// 1000, container x 32 and target 250x300 give aspect 1.2 and a puzzle area of 936x1123.2.
        /// Both scales come to about 0.267. Margins here come from the container position, not the
        /// margin constants.
        /// </summary>
        public void TransitionToDimensions(Rect2 targetDimensions)
        {
            transitionTween.RemoveAll();

            var animationDuration = 0.2f;

            // Shrink the puzzle area based on the desired rect.
            var containerMargins = matchAreaContainer.RectPosition;

            // We'll use the aspect ratio of the rect to determine our target scale, but deviate when our containerMargins
            // are reached
            var aspectRatio = targetDimensions.Size.y / targetDimensions.Size.x;
            var matchAreaSize = new Vector2(RectSize.x - containerMargins.x * 2,
                (RectSize.x - containerMargins.x * 2) * aspectRatio);
            var finalSize = new Vector2(matchAreaSize.x + containerMargins.x * 2,
                matchAreaSize.y + containerMargins.y * 2 + topBorderArea.RectSize.y + bottomBorderArea.RectSize.y);

            // To get the scale of the final rect, we need to divide out the scale that we applied as part of the
            // containerMargins. 
            var finalScaleX = targetDimensions.Size.x / matchAreaSize.x;
            var finalScaleY = targetDimensions.Size.y / matchAreaSize.y;

            var x = targetDimensions.Position.x + targetDimensions.Size.x / 2 - finalSize.x * finalScaleX / 2;
            var y = targetDimensions.Position.y + targetDimensions.Size.y / 2 - (finalSize.y + (topBorderArea.RectSize.y -
                                                         bottomBorderArea.RectSize.y)) * finalScaleY / 2;
            var finalPosition = new Vector2(x, y);

            transitionTween.InterpolateProperty(this, "rect_position", RectPosition, finalPosition, animationDuration,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn);
            transitionTween.InterpolateProperty(this, "rect_scale", RectScale, new Vector2(finalScaleX, finalScaleY),
                animationDuration, Tween.TransitionType.Linear, Tween.EaseType.OutIn);
            transitionTween.InterpolateProperty(this, "rect_size", RectSize, finalSize, animationDuration,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn);

            // The bars and background fade out over the first half with no delay. The overlay
            // fades in over the full duration to cover the puzzle again.
            transitionTween.InterpolateProperty(topBorderArea, "modulate:a", 1, 0, animationDuration * 0.5f,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn);
            transitionTween.InterpolateProperty(bottomBorderArea, "modulate:a", 1, 0, animationDuration * 0.5f,
                    Tween.TransitionType.Linear, Tween.EaseType.OutIn);
            transitionTween.InterpolateProperty(background, "modulate:a", 1, 0, animationDuration * 0.5f,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn);

            transitionBackground.Visible = true;
            transitionTween.InterpolateProperty(transitionBackground, "modulate:a", 0, 1, animationDuration,
                Tween.TransitionType.Linear, Tween.EaseType.OutIn);
            transitionTween.Connect("tween_all_completed", this,
                nameof(OnDimensionsTransitionCompleted), null, (uint) Godot.Object.ConnectFlags.Oneshot);
            transitionTween.Start();

            closeSound.Play();

            // The back key stops routing here as soon as the shrink begins.
            AndroidKeyStackManager.Instance.PopListener(this);
        }

        private void OnDimensionsTransitionCompleted()
        {
            EmitSignal(nameof(DimensionsTransitionCompleted));
        }

        /// <summary>
        /// Every state change overwrites the saved progress. Seconds use integer division, so 75999
        /// ms is stored as 75.
        /// </summary>
        private void OnPuzzleStateChanged(PuzzleDefinition def, uint moves)
        {
            // Compute new state based on our current set of nodes, store it.
            var shapePositions = matchArea.GeneratePositionsForStateExport();
            var progressState =
                new MatchAreaProgressState(def, shapePositions, moves, (uint) (elapsedTicks / 1000));
            persistenceManager.UpdateGameProgressState(def, progressState);
        }

        /// <summary>
        /// The duration is truncated to whole seconds in the same way as saved progress.
        /// </summary>
        private void OnPuzzleSolved(PuzzleDefinition def, uint moves)
        {
            var duration = (uint) (elapsedTicks / 1000);
            persistenceManager.PuzzleCompleted(def, moves, duration);
            AnimatePuzzleSolved();
            Analytics.Track("Puzzle.Solved",
                new
                {
                    position = def.Id,
                    hash = def.Hash,
                    ordinal = def.Ordinal,
                    is_replay = isReplay,
                    moves = moves,
                    duration = duration
                });
        }

        /// <summary>
        /// The tick rises from below into place while fading to 0.95 over 0.75 s. It holds for 1.5
        /// s, then, after the 2.25 s delay, moves up over 0.975 s and fades out over 0.75 s. The
        /// puzzle stays disabled afterwards, so the menu button and the back key are ignored.
        /// </summary>
        protected void AnimatePuzzleSolved()
        {
            matchArea.Enabled = false;

            tickContainer.Visible = true;
            tickContainer.Modulate = new Color(1, 1, 1, 0);

            transitionTween.RemoveAll();

            var animationDuration = 0.75f;
            var holdDuration = 1.5f;
            var maxAlpha = 0.95f;

            // The tick's current position is taken as its resting point. The completion handler
            // resets that point to (0,0) for the next solve.
            transitionTween.InterpolateProperty(tickContainer, "rect_position", new Vector2(0, tickContainer.RectSize.y * 0.6f), tickContainer.RectPosition, animationDuration, Tween.TransitionType.Quart, Tween.EaseType.Out);
            transitionTween.InterpolateProperty(tickContainer, "modulate:a", 0, maxAlpha, animationDuration, Tween.TransitionType.Quart, Tween.EaseType.Out);

            transitionTween.InterpolateProperty(tickContainer, "rect_position", tickContainer.RectPosition, new Vector2(0, -tickContainer.RectSize.y * 0.8f), animationDuration * 1.3f, Tween.TransitionType.Quart, Tween.EaseType.In, holdDuration + animationDuration);
            transitionTween.InterpolateProperty(tickContainer, "modulate:a", maxAlpha, 0, animationDuration, Tween.TransitionType.Quart, Tween.EaseType.In, holdDuration + animationDuration);

            transitionTween.Connect("tween_all_completed", this, nameof(OnAnimatePuzzleSolvedCompleted), null, (uint) Godot.Object.ConnectFlags.Oneshot);
            transitionTween.Start();

            completeSound.Play();
        }

        private void OnAnimatePuzzleSolvedCompleted()
        {
            tickContainer.Visible = false;
            tickContainer.RectPosition = new Vector2(0, 0);

            // ratingsManager may be null, and then no prompt is attempted. When a prompt does
            // show, SolvedAnimationCompleted waits for its Complete signal.
            if (ratingsManager != null && ratingsManager.CanPromptForRatingAfterPuzzle(matchArea.PuzzleDefinition))
            {
                ratingsManager.Connect(nameof(RatingsManager.Complete), this, nameof(OnPuzzleSolvedRatingsComplete),
                    null, (uint)ConnectFlags.Oneshot);
                ratingsManager.Rate();
            }
            else
            {
                EmitSignal(nameof(SolvedAnimationCompleted), matchArea.PuzzleDefinition);
            }
        }

        private void OnPuzzleSolvedRatingsComplete()
        {
            EmitSignal(nameof(SolvedAnimationCompleted), matchArea.PuzzleDefinition);
        }

        /// <summary>
        /// Loops the finger over a 2.7 s cycle. It fades in for 0.5 s, then moves from points[0] to
        /// points[1] over 1.2 s. It fades out from 1.7 s and slides back unseen from 2.2 s. This
        /// needs at least two points, and the tweens are created once and reused on later runs.
        /// </summary>
        private void AnimateTutorial()
        {
            var points = matchArea.GetPositionsForTutorial();

            if (tutorialTween == null)
            {
                tutorialTween = new Tween();
                AddChild(tutorialTween);

                tutorialFingerTween = new Tween();
                AddChild(tutorialFingerTween);
            }
            else
            {
                tutorialTween.RemoveAll();
                tutorialFingerTween.RemoveAll();
            }

            var transitionDuration = 1.2f;
            var actionDuration = 0.5f;

            tutorialFingerTween.InterpolateProperty(tutorialFinger, "modulate:a", 0, 1f, actionDuration,
                Tween.TransitionType.Linear, Tween.EaseType.InOut);
            tutorialFingerTween.InterpolateProperty(tutorialFinger, "rect_global_position", points[0], points[1],
                transitionDuration, Tween.TransitionType.Quad, Tween.EaseType.InOut, actionDuration);
            tutorialFingerTween.InterpolateProperty(tutorialFinger, "modulate:a", 1f, 0, actionDuration,
                Tween.TransitionType.Quad, Tween.EaseType.InOut, transitionDuration + actionDuration);
            tutorialFingerTween.InterpolateProperty(tutorialFinger, "rect_global_position", points[1], points[0],
                actionDuration, Tween.TransitionType.Quad, Tween.EaseType.InOut,
                transitionDuration + actionDuration * 2);
            tutorialFingerTween.Repeat = true;

            tutorialFingerTween.Start();

            // Position and alpha are set directly, so the finger waits hidden at the start point
            // before the delayed tweens apply.
            tutorialFinger.RectGlobalPosition = points[0];
            tutorialFinger.Visible = true;
            tutorialFinger.Modulate = new Color(1, 1, 1, 0);

            tutorialTween.InterpolateProperty(tutorialWrapper, "modulate:a", 0, 1f, 0.5f, Tween.TransitionType.Linear,
                Tween.EaseType.InOut);
            tutorialTween.Start();
            tutorialWrapper.Visible = true;
            tutorialWrapper.Modulate = new Color(1, 1, 1, 0);

            // We'll listen for the first interaction and fade the tutorial out in response.
            if (!matchArea.IsConnected(nameof(MatchArea.Interacted), this,
                nameof(OnMatchAreaInteractDuringTutorial)))
            {
                // The check above stops a second connection when the tutorial runs again, for
                // example after a restart, before anyone has interacted.
                matchArea.Connect(nameof(MatchArea.Interacted), this, nameof(OnMatchAreaInteractDuringTutorial),
                    null, (uint) Godot.Object.ConnectFlags.Oneshot);
            }
        }

        private void OnTutorialPreShuffleCompleted()
        {
            AnimateTutorial();
        }

        /// <summary>
        /// Replaces the wrapper's fade-in with a fade-out that starts from its current alpha, so an
        /// interrupted fade does not jump.
        /// </summary>
        private void OnMatchAreaInteractDuringTutorial()
        {
            tutorialTween.Repeat = false;

            var duration = 0.8f;
            tutorialTween.RemoveAll();
            tutorialTween.InterpolateProperty(tutorialWrapper, "modulate:a", tutorialWrapper.Modulate.a, 0f, duration,
                Tween.TransitionType.Linear, Tween.EaseType.InOut);
            tutorialTween.Start();
        }

        /// <summary>
        /// Example: last action at 10000 and now at 22000 adds 12000 ms. A 20000 ms gap adds
        /// nothing, but the baseline still moves to now.
        /// </summary>
        private void OnPuzzleInteracted()
        {
            // Update the elapsed ticks
            var now = OS.GetTicksMsec();
            var diff = now - lastActionTick;

            // don't count more than 15s between interactions (this would mean they were away, presumably)
            if (diff < 15 * 1000)
            {
                elapsedTicks += diff;
            }

            lastActionTick = now;

            // Any interaction with the puzzle closes an open menu.
            if (menuDropdown.IsOpen)
            {
                menuDropdown.TransitionClose();
            }
        }

        private void OnMenuButtonPressed()
        {
            // Make sure we're not active in some transition
            // make sure our match area isn't disabled (after solved, etc.)
            if (transitionTween.IsActive() || !matchArea.Enabled) return;

            menuDropdown.TransitionOpen();
            // Resetting here drops the gap before the menu opened, and the Closed handler resets
            // again, so menu time is not counted.
            lastActionTick = OS.GetTicksMsec();
        }

        private void OnGameAreaMenuClosed()
        {
            lastActionTick = OS.GetTicksMsec();
        }

        private void OnRestartPuzzle()
        {
            if (restartConfirmDialog == null)
            {
                // The confirm popup is created and connected only once, then reused for later
                // restarts.
                restartConfirmDialog = PackedSceneResolver.Singleton.Value.Instance<RestartConfirmPopup>();
                restartConfirmDialog.Init();
                AddChild(restartConfirmDialog);
                restartConfirmDialog.Connect(nameof(Popup2.Confirmed), this,
                    nameof(OnRestartPuzzleConfirmed));
            }

            restartConfirmDialog.PopupCenteredTransition();
        }

        /// <summary>
        /// Resets play time to zero. If the finger is still looping, the tutorial wrapper is faded
        /// out.
        /// </summary>
        private void OnRestartPuzzleConfirmed()
        {
            menuDropdown.TransitionClose();
            matchArea.Restart();
            lastActionTick = OS.GetTicksMsec();
            elapsedTicks = 0;

            if (tutorialFingerTween != null && tutorialFingerTween.IsActive())
            {
                OnMatchAreaInteractDuringTutorial();
            }

            if (requiresTutorial)
            {
                // When the tutorial is required, it is shown again after the next
                // ShuffleCompleted.
                matchArea.Connect(nameof(MatchArea.ShuffleCompleted), this, nameof(OnTutorialPreShuffleCompleted),
                    null, (uint) Godot.Object.ConnectFlags.Oneshot);
            }

            Analytics.Track("Puzzle.Restart",
                new
                {
                    position = matchArea.PuzzleDefinition.Id,
                    hash = matchArea.PuzzleDefinition.Hash,
                    ordinal = matchArea.PuzzleDefinition.Ordinal,
                    is_replay = isReplay
                });
        }

        private void OnGlobalSettings()
        {
            EmitSignal(nameof(ShowGlobalSettings));
        }

        /// <summary>
        /// Android-only, handle the back key in this scenario to exit the GameArea.
        /// </summary>
        public void OnAndroidBackButton()
        {
            // The back key is ignored during transitions and after a solve, when the puzzle is
            // disabled.
            if (matchArea.Enabled && !transitionTween.IsActive())
            {
                OnExitGameArea();
            }
        }

        /// <summary>
        /// Also reached from the menu's ExitPuzzle signal, after the menu has finished closing.
        /// </summary>
        private void OnExitGameArea()
        {
            AndroidKeyStackManager.Instance.PopListener(this);

            // End tutorial related timers
            if (tutorialFingerTween != null && tutorialFingerTween.IsActive())
            {
                // The tutorial tweens are stopped and the wrapper is hidden, so nothing from the
                // tutorial carries into the next puzzle.
                tutorialFingerTween.StopAll();
                tutorialTween.StopAll();
                tutorialWrapper.Visible = false;
            }

            EmitSignal(nameof(ExitGameArea), matchArea.PuzzleDefinition);
        }
    }
}
