/*
 * Renders one chapter button in the chapter picker. Init stores the chapter, creates two tweens as
 * children and shows the chapter's completed-of-total puzzle count. Pressing the button emits
 * ChapterSelected with the item itself. Unlocking runs as a chain: AnimateUnlocked shakes the
 * button, its one-shot callback OnUnlockShakeCompleted fades the lock visuals out and the progress
 * visuals in, and OnUnlockAnimationCompleted starts a repeating highlight pulse and clears the
 * lock state. _Draw stops that pulse once the button is drawn pressed.
 */
using System.Linq;
using ColorMatch.Data;
using ColorMatch.UI.GameArea;
using ColorMatch.Util;
using Godot;

namespace ColorMatch.UI.PuzzleSelect
{
    [PackedScene("res://UI/PuzzleSelect/ChapterSelectItem.tscn")]
    public class ChapterSelectItem : ToolButton
    {
        [Signal]
        public delegate void ChapterSelected(ChapterSelectItem item);

        [Node("ChapterNumLabel")]
        private FormatLabel chapterNumberLabel;

        [Node("ChapterProgressLabel")]
        private DataLabel progressLabel;

        [Node("LockedWrapper")]
        private Control lockedWrapper;

        [Node("BG")]
        private Control standardBG;

        [Node("LockedBG")]
        private Control lockedBg;

        [Node("PressedBG")]
        private Control pressedBG;

        [Node("ProgressWrapper")]
        private Control progressWrapper;

        [Node("LockedExplosion")]
        private CPUParticles2D lockedExplosion;

        [Node("LockedSound")]
        private AudioStreamPlayer lockedSound;

        public ChapterDefinition Chapter { get; protected set; }

        private PersistenceManager persistenceManager;

        /// <summary>
        /// Must run before AnimateUnlocked, AnimateHighlight or _Draw use the tweens, because both
        /// tweens are created here. Refresh also needs Chapter and persistenceManager set first,
        /// which is why it is called last.
        /// </summary>
        public void Init(ChapterDefinition chapter, int chapterNum, PersistenceManager persistenceManager)
        {
            Chapter = chapter;
            this.persistenceManager = persistenceManager;
            transitionTween = new Tween();
            AddChild(transitionTween);
            highlightTween = new Tween();
            AddChild(highlightTween);
            // Starts unlocked: the lock overlay and locked background are hidden, and the progress
            // and standard background are shown.
            Locked = false;
            this.chapterNumberLabel.Data = chapterNum;
            Connect("pressed", this, nameof(OnPressed));
            Refresh();
        }

        /// <summary>
        /// Backing field for Locked. AnimateUnlocked writes it directly, so _Draw's pressed
        /// handling resumes while the lock visuals stay up until the animation ends.
        /// </summary>
        private bool locked;
        
        public override void _Draw()
        {
            if (!locked)
            {
                var drawMode = GetDrawMode();
                var bgVisible = drawMode == DrawMode.Pressed || drawMode == DrawMode.HoverPressed;

                // While no pulse runs, pressedBG simply follows the pressed draw modes.
                if (!highlightTween.IsActive())
                {
                    this.pressedBG.Visible = bgVisible;
                }
                else if (bgVisible)
                {
                    // Pressing during the highlight pulse stops it and leaves pressedBG fully
                    // opaque. pressedBG is already visible because AnimateHighlight set it.
                    highlightTween.StopAll();
                    this.pressedBG.Modulate = new Color(1, 1, 1, 1);
                }
            }
            base._Draw();
        }

        private void RefreshChapterProgressLabel()
        {
            // For example, 10 puzzles with 3 marked completed in persistence set Completed to 3
            // and Total to 10.
            var total = Chapter.Puzzles.Count();
            var completed = Chapter.Puzzles
                .Where(p => persistenceManager.GetPuzzleCompleted(p.Id))
                .Count();
            this.progressLabel.TextData("Completed", completed);
            this.progressLabel.TextData("Total", total);
        }

        public void Refresh()
        {
            RefreshChapterProgressLabel();
        }

        private void OnPressed()
        {
            EmitSignal(nameof(ChapterSelected), this);
        }

        public void AnimateUnlocked()
        {
            // Clears earlier interpolations so a repeated call doesn't overlap shakes.
            transitionTween.RemoveAll();
            var duration = 1.5f; // Amount of time to vibrate, in seconds
            var stepLength = 0.06f; // Amount of time to stay in each vibration step
            // 1.5 / 0.06 truncates to 25 steps.
            var totalSteps = (int)(duration / stepLength);

            // The shake radius is 5% of the button height, for example 8 px for a 160 px tall
            // button.
            var maxPush = RectSize.y * 0.05f;
            var currAngle = 0;
            var random = new System.Random();
            var start = new Godot.Vector2(RectPosition);
            var prev = start;
            for (var i = 0; i < totalSteps; i++)
            {
                // Each step turns 120–209 degrees further round the circle, since Next excludes
                // 210. Consecutive positions therefore land on roughly opposite sides and read as
                // a jitter.
                currAngle += random.Next(120, 210);
                var rad = currAngle * (Mathf.Pi / 180);
                var nextPos = new Vector2(start.x + (maxPush * Mathf.Cos(rad)), start.y + (maxPush * Mathf.Sin(rad)));
                // The final step returns to the original position, so the button ends where it
                // started.
                if (i == totalSteps - 1)
                {
                    nextPos = start;
                }
                // Each segment is delayed by stepLength * i, so the segments play back to back
                // from one Start call; step 3 starts at 0.18 s.
                transitionTween.InterpolateProperty(
                    this,
                    "rect_position",
                    prev,
                    nextPos,
                    stepLength,
                    Tween.TransitionType.Linear,
                    Tween.EaseType.OutIn,
                    stepLength * i);
                prev = nextPos;
            }

            // Oneshot keeps repeated unlocks from stacking callbacks on the shared tween.
            transitionTween.Connect("tween_all_completed", this, nameof(OnUnlockShakeCompleted), null, (uint) ConnectFlags.Oneshot);
            transitionTween.Start();
            // Only the field changes here. The Locked setter, which swaps the visuals, runs in
            // OnUnlockAnimationCompleted.
            locked = false;
        }

        private void OnUnlockShakeCompleted()
        {
            // None of these interpolations has a delay, so the 0.15 s lock fade and the two 0.55 s
            // cross-fades run at the same time. tween_all_completed fires after the longest one,
            // at 0.55 s.
            transitionTween.RemoveAll();
            transitionTween.InterpolateProperty(
                lockedWrapper, // target
                "modulate", // property
                new Color(1,1,1,1),
                new Color(1,1,1,0),
                0.15f, // duration
                Tween.TransitionType.Linear, // transition type
                Tween.EaseType.InOut); // ease type

            this.lockedExplosion.Emitting = true;
            this.lockedSound.Play();
            // These must be made visible before the fade-in, because the Locked setter hid them
            // while the item was locked.
            this.standardBG.Visible = this.progressWrapper.Visible = true;
            // Fade everything back in
            transitionTween.InterpolateProperty(
                this.progressWrapper, // target
                "modulate", // property
                new Color(1,1,1,0),  // start color
                new Color(1,1,1,1), // end color
                0.55f, // duration
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut);

            transitionTween.InterpolateProperty(
                this.lockedBg, // target
                "modulate", // property
                new Color(1,1,1,1),  // start color
                new Color(1,1,1,0), // end color
                0.55f, // duration
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut);

            transitionTween.Connect("tween_all_completed", this, nameof(OnUnlockAnimationCompleted), null, (uint) ConnectFlags.Oneshot);
            transitionTween.Start();
        }

        private Tween highlightTween;
        private void AnimateHighlight()
        {
            // One cycle fades in over 0.85 s, then fades out starting at 0.85 s. With Repeat on,
            // the pulse loops every 1.7 s until _Draw stops it.
            highlightTween.RemoveAll();
            var duration = 0.85f;
            this.pressedBG.Visible = true;
            highlightTween.InterpolateProperty(
                this.pressedBG,
                "modulate",
                new Color(1,1,1,0),
                new Color(1,1,1,1),
                duration,
                Tween.TransitionType.Linear, // transition type
                Tween.EaseType.InOut);

            highlightTween.InterpolateProperty(
                this.pressedBG,
                "modulate",
                new Color(1,1,1,1),
                new Color(1,1,1,0),
                duration,
                Tween.TransitionType.Linear, // transition type
                Tween.EaseType.InOut, // ease type
                duration);
            highlightTween.Repeat = true;
            highlightTween.Start();
        }

        private void OnUnlockAnimationCompleted()
        {
            AnimateHighlight();
            // Opacity is restored while the Locked setter below hides lockedWrapper and lockedBg,
            // so they show at full opacity if the item is locked again.
            this.lockedWrapper.Modulate = this.progressWrapper.Modulate = this.lockedBg.Modulate = new Color(1, 1, 1, 1);
            Locked = false;
        }

        private Tween transitionTween;
        public bool Locked
        {
            get
            {
                return locked;
            }
            set
            {
                this.locked = value;
                this.lockedWrapper.Visible = this.lockedBg.Visible = locked;
                // The progress wrapper and standard background are always the inverse of the
                // locked visuals.
                this.progressWrapper.Visible = this.standardBG.Visible = !this.lockedBg.Visible;
            }
        }
    }
}
