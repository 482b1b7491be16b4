/*
 * Plays the puzzle by itself for display. Any attempt to enable input leaves it off, and each time
 * a shuffle finishes it waits 1.5 s and then solves the grid. The solve uses simulated presses and
 * tweened drags that end in the same SwapShapes a player triggers. Reveal and hide sweeps reuse
 * the base distance animation and report through RevealCompleted and HideCompleted.
 */
using ColorMatch.Util;
using Godot;
using System;
using System.Linq;

namespace ColorMatch.Game
{
    public class MatchAreaDemo : MatchArea
    {
        [Signal]
        public delegate void RevealCompleted();

        [Signal]
        public delegate void HideCompleted(MatchAreaDemo source);

        private Tween solveTween;

        public MatchAreaDemo(PuzzleDefinition puzzleDefinition, NodePool<MatchShapeBase> shapePool) : base(puzzleDefinition, null, shapePool)
        {
            solveTween = new Tween();
            AddChild(solveTween);

            // The connection is permanent, so every shuffle, including one started by Restart,
            // triggers another automatic solve.
            this.Connect(nameof(ShuffleCompleted), this, nameof(OnDemoReady));
        }

        private async void OnDemoReady()
        {
            await ToSignal(GetTree().CreateTimer(1.5f), "timeout");
            this.Solve();
        }

        public async void Solve()
        {
            float delayBetweenTiles = 0.55f;
            float moveShapeSpeed = 1400f;

            var rnd = new System.Random();

            // Visits unpinned shapes in row-major order of their targets and skips any already in
            // place. The partner is looked up in shapesByPosition by the shape's own slot.
            var shapesToSolve = positionMap.Values.Where(msp => !msp.MatchShape.Pinned).OrderBy(msp => msp.TargetPosition.y).ThenBy(msp => msp.TargetPosition.x).ToList();
            var shapeCount = shapesToSolve.Count();
            var shapesByPosition = shapesToSolve.ToDictionary(msp => msp.TargetPosition);
            
            for(int idx = 0; idx < shapeCount; idx++)
            {
                var msp = shapesToSolve[idx];
                if (msp.Position == msp.TargetPosition)
                    continue;

                // delayMod stays at 1 for the first 75% of shapes and then rises to 1.3. Example:
                // idx 9 of 10 gives 1 + 0.15 × 1.2 = 1.18, which stretches the 0.33–0.55 s base
                // pause to about 0.39–0.65 s.
                var delayMod = 1 + Mathf.Max(((float)idx / shapeCount) - 0.75f, 0) * 1.2f;
                float delay = (delayBetweenTiles * 0.6f + (float)rnd.NextDouble() * (delayBetweenTiles * 0.4f)) * delayMod;
                await ToSignal(GetTree().CreateTimer(delay), "timeout");

                var source = msp.MatchShape;
                var target = shapesByPosition[msp.Position].MatchShape;

                this.OnMatchShapeInteracted((MatchShape)source);

                // Speed is 840–1400 units per second, and delayMod also lengthens the drag.
                float speed = (moveShapeSpeed * 0.6f + (float)rnd.NextDouble() * (moveShapeSpeed * 0.4f));
                float time = source.Position.DistanceTo(target.Position) / speed * delayMod;

                // A single random factor scales both axes, so the drop point lies on the diagonal
                // of the target's bounds, between −25% and +25% of them from its position.
                var nearTarget = target.Position - (target.Bounds * 0.25f)
                    + (target.Bounds * ((float)rnd.NextDouble() * 0.5f));

                // Clearing the shared tween leaves only this drag. Awaiting its completion keeps
                // the moves one at a time.
                solveTween.RemoveAll();
                solveTween.InterpolateProperty(source, "position", source.Position, nearTarget, time, Tween.TransitionType.Quad, Tween.EaseType.InOut);
                solveTween.Start();

                await ToSignal(solveTween, "tween_all_completed");
                this.SwapShapes((MatchShape)source, (MatchShape)target);
            }
        }

        /// <summary>
        /// Hides every shape first; the sweep then makes each one visible and plays its reveal as
        /// the band passes it.
        /// </summary>
        public void AnimateRevealShapes()
        {
            foreach (var msp in positionMap.Values)
                msp.MatchShape.Visible = false;

            var transitions = new System.Collections.Generic.List<ShuffleTransitionData>();
            foreach (var msp in positionMap.Values)
            {
                transitions.Add(new ShuffleTransitionData(msp.MatchShape, msp.MatchShape.Color));
            }

            var tween = this.AnimateMatchShapeTransition(transitions, nameof(RevealAnimationStep), 1.8f);
            tween.Connect("tween_all_completed", this, nameof(RevealAnimationCompleted));
        }

        private void RevealAnimationStep(float distance)
        {
            while (shapeTransitionQueue.Any() && shapeTransitionQueue.Peek().Distance <= distance)
            {
                var shapeToAnimate = shapeTransitionQueue.Pop();
                shapeToAnimate.Shape.Visible = true;
                ((MatchShape)shapeToAnimate.Shape).AnimateReveal();
            }
        }

        private void RevealAnimationCompleted()
        {
            EmitSignal(nameof(RevealCompleted));
        }

        public void AnimateHideShapes()
        {
            var transitions = new System.Collections.Generic.List<ShuffleTransitionData>();
            foreach (var msp in positionMap.Values)
            {
                transitions.Add(new ShuffleTransitionData(msp.MatchShape, msp.MatchShape.Color));
            }

            this.AnimateMatchShapeTransition(transitions, nameof(HideAnimationStep), 1.8f);
        }

        private void HideAnimationStep(float distance)
        {
            while (shapeTransitionQueue.Any() && shapeTransitionQueue.Peek().Distance <= distance)
            {
                var shapeToAnimate = shapeTransitionQueue.Pop();
                ((MatchShape)shapeToAnimate.Shape).AnimateHide();
                // The last shape popped is hooked to its Hidden signal, so HideCompleted fires
                // when that shape finishes hiding rather than when the tween ends.
                if (!shapeTransitionQueue.Any())
                    ((MatchShape)shapeToAnimate.Shape).Connect("Hidden", this, nameof(HideAnimationCompleted), null, (uint)ConnectFlags.Oneshot);
            }
        }

        private void HideAnimationCompleted()
        {
            EmitSignal(nameof(HideCompleted), this);
        }

        public override bool Enabled
        {
            get => base.Enabled;

            // Ignores the assigned value and always passes false.
            set => base.Enabled = false;
        }
    }
}
