/*
 * Runs a playable color-matching grid. Each shape keeps a fixed slot (Position) and a
 * TargetPosition, and the puzzle is solved once every slot's target equals its own slot. Player
 * input arrives through each shape's Interacted, Selected and Dropped signals, which select, swap
 * or reject shapes and funnel into SwapShapes. SwapShapes exchanges targets and colors, counts a
 * move and emits Solved or StateChanged. Shuffle and Restart rewrite targets and then play a
 * diagonal sweep animation driven by a Tween, with input disabled until it finishes; Restart
 * chains into a fresh Shuffle two seconds later.
 */
using Godot;
using ColorMatch.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Util;

namespace ColorMatch.Game
{
    public class MatchArea : MatchAreaBase
    {
        [Signal]
        public delegate void Interacted();
        [Signal]
        public delegate void ShuffleCompleted();
        /// <summary>
        /// Solved is emitted instead of StateChanged for the swap that completes the puzzle.
        /// StateChanged is emitted after every other swap and after each shuffle.
        /// </summary>
        [Signal]
        public delegate void Solved(PuzzleDefinition def, int moves);
        [Signal]
        public delegate void StateChanged(PuzzleDefinition def, uint moves);

        #region animation classes
        /// <summary>
        /// One shape's step in a sweep animation: the color it should end on, and its Distance from
        /// the sweep's start line, which AnimateMatchShapeTransition fills in.
        /// </summary>
        protected class ShuffleTransitionData
        {
            public float Distance;
            public MatchShapeBase Shape;
            public Color NewColor;

            public ShuffleTransitionData(MatchShapeBase shape, Color newColor)
            {
                this.Shape = shape;
                this.NewColor = newColor;
            }
        }
        #endregion

        /// <summary>
        /// Set by a Selected signal and waiting for a second shape to swap with; null when nothing
        /// is selected.
        /// </summary>
        private MatchShape selectedShape;

        #region shuffle/animation
        private Tween shuffleTween;
        /// <summary>
        /// Transitions still to play in the running sweep, with the smallest Distance on top; the
        /// step callbacks pop from it as the tween value grows.
        /// </summary>
        protected Stack<ShuffleTransitionData> shapeTransitionQueue; 
        #endregion

        private bool enabled;

        private MatchAreaSounds sounds;

        public MatchArea(PuzzleDefinition puzzleDefinition, MatchAreaProgressState previousState, NodePool<MatchShapeBase> shapePool) 
            : base(puzzleDefinition, previousState, shapePool)
        {
            this.enabled = true;
        }

        /// <summary>
        /// sounds is created here rather than in the constructor, so the handlers that play sounds
        /// depend on the node having entered the scene tree.
        /// </summary>
        public override void _Ready()
        {
            sounds = PackedSceneResolver.Singleton.Value.Instance<MatchAreaSounds>();
            sounds.Init();
            AddChild(sounds);
        }

        /// <summary>
        /// Runs from the base constructor, before this class's constructor body. Pools of any other
        /// concrete type are rejected because the signal handlers below receive MatchShape; each
        /// created shape is then wired to them.
        /// </summary>
        protected override System.Collections.Generic.Dictionary<MatchShapeBase, MatchShapePosition> CreateChildren(PuzzleDefinition definition, NodePool<MatchShapeBase> shapePool)
        {
            if (shapePool.ConcreteType != typeof(MatchShape))
            {
                throw new ArgumentException($"MatchArea requires an object pool with MatchShape concrete type (got '{shapePool.ConcreteType}')");
            }

            var shapePositions = base.CreateChildren(definition, shapePool);
            foreach(MatchShapeBase child in shapePositions.Keys)
            {
                child.Connect(nameof(MatchShape.Interacted), this, nameof(OnMatchShapeInteracted));
                child.Connect(nameof(MatchShape.Selected), this, nameof(OnMatchShapeSelected));
                child.Connect(nameof(MatchShape.Dropped), this, nameof(OnMatchShapeDropped));
            }

            return shapePositions;
        }

        /// <summary>
        /// Removing and re-adding the node makes it the container's last child, so Godot draws it
        /// above its siblings.
        /// </summary>
        private void MoveToTopDrawOrder(MatchShapeBase matchShape)
        {
            shapeContainer.RemoveChild(matchShape);
            shapeContainer.AddChild(matchShape);
        }

        /// <summary>
        /// Pinned shapes only play the pinned sound. If a different shape is already selected, the
        /// two are swapped and the selection is cleared. Pressing the selected shape again neither
        /// swaps nor deselects it; deselection is handled in OnMatchShapeSelected.
        /// </summary>
        protected virtual void OnMatchShapeInteracted(MatchShape matchShape)
        {
            if (!matchShape.Pinned)
            {
                MoveToTopDrawOrder(matchShape);

                if (selectedShape != null)
                {
                    if (selectedShape != matchShape)
                    {
                        SwapShapes(selectedShape, matchShape);
                        selectedShape = null;
                    }
                }
                else
                    sounds.Press.Play();

                EmitSignal(nameof(Interacted));
            }
            else
            {
                sounds.Pinned.Play();
            }
        }

        /// <summary>
        /// The first unpinned shape chosen becomes selected, and choosing the same shape again
        /// deselects it. Choosing any other shape while one is selected does nothing here, because
        /// the swap happens in OnMatchShapeInteracted.
        /// </summary>
        protected virtual void OnMatchShapeSelected(MatchShape matchShape)
        {
            if (selectedShape == null && !matchShape.Pinned)
            {
                selectedShape = matchShape;
                selectedShape.IsSelected = true;
            }
            else if (selectedShape == matchShape)
            {
                selectedShape.IsSelected = false;
                selectedShape = null;
                sounds.Release.Play();
            }
        }

        private void OnMatchShapeDropped(MatchShape matchShape, Vector2 startPosition, Vector2 endPosition, System.Collections.Generic.IEnumerable<Node2D> collisions)
        {
            if (selectedShape != null)
            {
                selectedShape.IsSelected = false;
                selectedShape = null;
            }

            bool swapped = false;
            if (collisions.Count() > 0)
            {
                // Only the first collision counts. It may be a child node of a shape, so the loop
                // climbs through parents until it reaches the MatchShape.
                Node2D nextCollision = collisions.First();

                while (!(nextCollision is MatchShape) && nextCollision != null)
                    nextCollision = (Node2D)nextCollision.GetParent();

                MatchShape collision = (MatchShape)nextCollision;

                if (!collision.Pinned)
                {
                    SwapShapes(matchShape, collision);
                    swapped = true;
                }
                else
                {
                    collision.AnimatePinned();
                    sounds.Pinned.Play();
                }
            }

            if (!swapped)
            {
                // return to assigned position
                matchShape.SnapToAssignedPosition(0.07f);
            }
        }

        /// <summary>
        /// Shapes never change slots: a swap exchanges their targets and colors. Example: a source
        /// in slot (0,0) aiming at (2,1) and a target in (2,1) aiming at (0,0) end up aiming at
        /// their own slots, so both are solved by one move.
        /// </summary>
        protected void SwapShapes(MatchShape source, MatchShape target)
        {
            Point targetPosition = positionMap[source].TargetPosition;
            Point sourcePosition = positionMap[target].TargetPosition;
            
            positionMap[source].TargetPosition = sourcePosition;
            positionMap[target].TargetPosition = targetPosition;

            var startColor = source.Color;
            var endColor = target.Color;

            source.Color = endColor;
            target.Color = startColor;

            MoveToTopDrawOrder(source);
            MoveToTopDrawOrder(target);

            // The target shape is moved to where the source currently sits and slides back to its
            // own slot over 0.16 s, so its new color visibly travels there. The source shows its
            // new color in place.
            target.Position = source.Position;
            target.SnapToAssignedPosition(0.16f);
            source.IsSelected = false;
            source.RevealInAssignedPosition();

            moves++;
            sounds.Release.Play();

            if (AreShapesInCorrectPosition())
            {
                EmitSignal(nameof(Solved), PuzzleDefinition, moves);
                return;
            }

            EmitGameStateChanged();
        }

        private void EmitGameStateChanged()
        {
            EmitSignal(nameof(StateChanged), this.PuzzleDefinition, moves);
        }

        private bool AreShapesInCorrectPosition()
        {
            return positionMap.Values.All(msp => msp.Position == msp.TargetPosition);
        }


        /// <summary>
        /// Pairs the unpinned shapes at random and exchanges each pair's targets; pinned shapes
        /// keep theirs. The new colors are only carried in the transitions passed to
        /// AnimateShuffle. moves is not reset.
        /// </summary>
        public void Shuffle(float duration = 0.55f)
        {
            var rnd = new System.Random();
            var transitions = new System.Collections.Generic.List<ShuffleTransitionData>();
            // Sorting by row and then by column makes entry 0 in each round the top-left-most
            // remaining shape.
            var availableShapePositions = positionMap.Values.Where(msp => !msp.MatchShape.Pinned).OrderBy(msp => msp.Position.y).ThenBy(msp => msp.Position.x).ToList();
            while (availableShapePositions.Count > 1)
            {
                // The lower bound of 1 and the exclusive upper bound keep the partner different
                // from entry 0. Example: with 5 shapes left, randIdx is 1 to 4.
                int randIdx = rnd.Next(1, availableShapePositions.Count);
                if (PuzzleDefinition.Id == 1 && !transitions.Any()) // on the first level, pair the first shape with the last one
                    randIdx = availableShapePositions.Count - 1;
                MatchShapePosition msp1 = availableShapePositions[0];
                MatchShapePosition msp2 = availableShapePositions[randIdx];
                // The higher index is removed first, so removing index 0 afterwards cannot shift
                // it.
                availableShapePositions.RemoveAt(randIdx);
                availableShapePositions.RemoveAt(0);

                var target1 = msp2.TargetPosition;
                var color1 = msp2.MatchShape.Color;
                msp2.TargetPosition = msp1.TargetPosition;
                msp1.TargetPosition = target1;

                transitions.Add(new ShuffleTransitionData(msp2.MatchShape, msp1.MatchShape.Color));
                transitions.Add(new ShuffleTransitionData(msp1.MatchShape, color1));
            }

            // With an odd count, the leftover shape keeps its target and color but still gets a
            // transition, so it animates with the rest.
            if (availableShapePositions.Count == 1)
            {
                transitions.Add(new ShuffleTransitionData(availableShapePositions[0].MatchShape, availableShapePositions[0].MatchShape.Color));
            }
            shuffleTween = this.AnimateMatchShapeTransition(transitions, nameof(ShuffleAnimationStep), duration);
            shuffleTween.Connect("tween_all_completed", this, nameof(OnAnimateShuffleCompleted), null, (uint)ConnectFlags.Oneshot);
            sounds.Shuffle.Play();
            // Input stays off until OnAnimateShuffleCompleted re-enables it.
            this.Enabled = false;
            this.EmitGameStateChanged();
        }

        /// <summary>
        /// Each shape's Distance is its distance from the line tileRatio·x + y = 0 through the
        /// container origin, so equal values form diagonal bands. Example: a 400×800 size gives a
        /// ratio of 2, and a shape at (100,50) gets |200+50|/√5 ≈ 111.8. The tween then
        /// interpolates from the smallest to the largest distance and calls methodCallback with
        /// each value.
        /// </summary>
        protected Tween AnimateMatchShapeTransition(IEnumerable<ShuffleTransitionData> transitions, string methodCallback, float duration = 0.55f)
        {
            var tileRatio = size.y / size.x;

            foreach (var transition in transitions)
            {
                var x1 = transition.Shape.Position.x;
                var y1 = transition.Shape.Position.y;
                transition.Distance = Mathf.Abs(tileRatio * x1 + y1) / Mathf.Sqrt(Mathf.Pow(tileRatio, 2) + Mathf.Pow(1, 2));
            }

            // Stack pushes the descending sequence in order, so the smallest distance ends on top.
            // Enumerating the stack from the top means First() reads the smallest distance and
            // Last() the largest.
            shapeTransitionQueue = new Stack<ShuffleTransitionData>(transitions.OrderByDescending(d => d.Distance));
            float distanceStart = shapeTransitionQueue.First().Distance;
            float distanceEnd = shapeTransitionQueue.Last().Distance;

            // Only one sweep tween exists at a time; the previous one is freed before the new one
            // is added.
            if (shuffleTween != null)
                shuffleTween.QueueFree();

            shuffleTween = new Tween();
            AddChild(shuffleTween);

            shuffleTween.InterpolateMethod(this, methodCallback, distanceStart, distanceEnd, duration, Tween.TransitionType.Linear, Tween.EaseType.Out);
            shuffleTween.Start();

            return shuffleTween;
        }

        /// <summary>
        /// Pops and animates every queued shape the tween value has passed. Several can start in
        /// one frame, and none repeats because each is removed.
        /// </summary>
        protected void ShuffleAnimationStep(float distance)
        {
            while(shapeTransitionQueue.Any() && shapeTransitionQueue.Peek().Distance <= distance)
            {
                var shapeToAnimate = shapeTransitionQueue.Pop();
                ((MatchShape)shapeToAnimate.Shape).AnimateShuffle(shapeToAnimate.NewColor);
            }
        }

        private void OnAnimateShuffleCompleted()
        {
            this.Enabled = true;
            EmitSignal(nameof(ShuffleCompleted));
        }

        /// <summary>
        /// Undoes all moves. The color shown at a slot belongs at that slot's target, so colors are
        /// collected by target and every target is reset to its own slot. Example: slot (0,0)
        /// showing red with target (1,0) sends red to (1,0).
        /// </summary>
        public void Restart()
        {
            if (selectedShape != null)
            {
                selectedShape.IsSelected = false;
                selectedShape = null;
            }

            var originalColorsMap = new Color[PuzzleDefinition.Width, PuzzleDefinition.Height];
            foreach(var msp in positionMap.Values)
                originalColorsMap[msp.TargetPosition.x, msp.TargetPosition.y] = msp.MatchShape.Color;

            var transitions = new List<ShuffleTransitionData>();
            foreach(var msp in positionMap.Values)
            {
                msp.TargetPosition = msp.Position;
                var color = originalColorsMap[msp.Position.x, msp.Position.y];
                transitions.Add(new ShuffleTransitionData(msp.MatchShape, color));
            }

            var tween = this.AnimateMatchShapeTransition(transitions, nameof(ShuffleAnimationStep));
            tween.Connect("tween_all_completed", this, nameof(OnRestartAnimationRestoreComplete), null, (uint)ConnectFlags.Oneshot);
            sounds.Restart.Play();
            this.Enabled = false;
        }

        /// <summary>
        /// Prefers out-of-place shapes outside the top and bottom rows, choosing the one with the
        /// most rows still to travel down; otherwise it uses the topmost out-of-place shape. The
        /// end point is the shape in the source's target slot. Both points are the shapes' centres
        /// in global coordinates.
        /// </summary>
        public Vector2[] GetPositionsForTutorial()
        {
            var remainingShapePositions = positionMap.Values.Where(msp => msp.Position != msp.TargetPosition).OrderBy(msp => msp.Position.y).ToList();
            var tutorialCandidate = remainingShapePositions
                .Where(msp => msp.Position.y != 0 && msp.Position.y != PuzzleDefinition.Height - 1) // exclude top and bottom shapes
                .OrderByDescending(msp => msp.TargetPosition.y - msp.Position.y)
                .FirstOrDefault();
            var tutorialSource = tutorialCandidate ?? remainingShapePositions.First(); // ensure we have something by falling back to the first available

            var tutorialEnd = positionMap.Values.First(msp => msp.Position == tutorialSource.TargetPosition);

            var centralPositionModifier = tutorialSource.MatchShape.Bounds / 2f;
            return new Vector2[] {tutorialSource.MatchShape.ToGlobal(centralPositionModifier), tutorialEnd.MatchShape.ToGlobal(centralPositionModifier) };
        }

        private async void OnRestartAnimationRestoreComplete()
        {
            await ToSignal(GetTree().CreateTimer(2.0f), "timeout");
            this.Shuffle();
        }

        /// <summary>
        /// The setter reaches every container child, all of which must be MatchShape for the cast
        /// to hold.
        /// </summary>
        public virtual bool Enabled
        {
            get { return this.enabled; }
            set {
                this.enabled = value;
                foreach (MatchShape shape in shapeContainer.GetChildren().Cast<MatchShape>())
                    shape.Enabled = this.enabled;
            }
        }
    }
}
