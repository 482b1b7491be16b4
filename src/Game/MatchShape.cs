/*
 * Makes a draggable, selectable polygon shape whose input handling and animations run through
 * child nodes built in its constructor. A DragDrop2D wrapping an input-only Area2D reports drag
 * start, click and drop, and the handlers re-emit these as this node's own signals. A drag is
 * cancelled while the main tween is running or when the shape is pinned. The main tween runs the
 * snap-back, reveal, hide, shuffle and pinned bounce, and a second tween runs only the looping
 * selection pulse. The home position is captured on entering the tree and cleared whenever the
 * vertices change, so a reused shape takes its next placement.
 */
using Godot;
using System;
using System.Collections.Generic;
using ColorMatch.UI;

namespace ColorMatch.Game
{
    /// <summary>
    /// An interactive shape in the match area.
    /// </summary>
    public class MatchShape : MatchShapeBase
    {
        /// <summary>
        /// Emitted at every drag start, before the handler decides whether to cancel the drag.
        /// </summary>
        [Signal] public delegate void Interacted(MatchShape matchShape);
        [Signal] public delegate void Selected(MatchShape matchShape);
        /// <summary>
        /// Forwards the drop from DragDrop2D unchanged, including the nodes it collided with.
        /// </summary>
        [Signal] public delegate void Dropped(MatchShape matchShape, Vector2 startPosition, Vector2 endPosition, IEnumerable<Node2D> collisions);
        /// <summary>
        /// Emitted once the shrink started by AnimateHide finishes.
        /// </summary>
        [Signal] public delegate void Hidden();
        /// <summary>
        /// Scale factors for the inner polygon; offsets below are derived from them so the enlarged
        /// polygon keeps its bounding-box centre.
        /// </summary>
        protected static float ScaleDuringDrag = 1.25f;
        protected static float ScaleSelected = 1.28f;

        private CollisionPolygon2D collisionShape;
        private DragDrop2D dragDrop;
        /// <summary>
        /// Shared by the snap, reveal, hide and pinned animations; each calls RemoveAll first, so
        /// starting one cancels any in progress.
        /// </summary>
        private Tween tween;
        /// <summary>
        /// Used only for the selection pulse, so the pulse can loop on its own.
        /// </summary>
        private Tween pulseTween;
        /// <summary>
        /// Null until the node enters a tree; SnapToAssignedPosition and RevealInAssignedPosition
        /// move the node back here.
        /// </summary>
        private Vector2? assignedPosition = null; // The position that the player thinks this is.
        private bool isSelected = false;
        /// <summary>
        /// Holds the colour given to AnimateShuffle until the shrink ends and the colour can change
        /// unseen.
        /// </summary>
        private Color colourAfterShuffle;

        override public Vector2[] Vertices
        {
            set
            {
                // The base setter runs first because it recomputes boundingRect, which the
                // collision point below is derived from.
                base.Vertices = value;
                collisionShape.Polygon = value;
                this.dragDrop.CollisionPoint = new Vector2(
                    Mathf.Floor(boundingRect.Size.x / 2),
                    Mathf.Floor(boundingRect.Size.y / 2)
                );
                // Clearing it lets _EnterTree record the new placement, as when
                // LayoutEngine.CreateMatchShape reuses a pooled shape with new vertices.
                assignedPosition = null;
            }
        }

        // The position is assigned when this is added to a parent, unless one is already assigned.
        public override void _EnterTree()
        {
            // Only the first entry after construction or a vertex change records a position; later
            // entries keep it.
            if (assignedPosition == null) {
                assignedPosition = this.Position;
            }
            base._EnterTree();
        }

        public MatchShape(Vector2[] vertices, Color color) : base(vertices, color)
        {
            // The base constructor has already built shape, so its polygon can be copied into the
            // collision polygon.
            this.collisionShape = new CollisionPolygon2D {
                Polygon = this.shape.Polygon
            };
            var area2d = new Area2D();
            area2d.AddChild(this.collisionShape);
            area2d.InputPickable = true;
            // The area is needed only for input picking, so overlap detection is switched off.
            area2d.Monitoring = area2d.Monitorable = false;

            this.dragDrop = new DragDrop2D {
                CollisionPoint = new Vector2(
                    Mathf.Floor(boundingRect.Size.x / 2),
                    Mathf.Floor(boundingRect.Size.y / 2)
                )
            };
            this.dragDrop.AddChild(area2d);
            // Handlers are connected by method name, so renaming OnDragStart, OnClicked or
            // OnDropped silently breaks these connections.
            this.dragDrop.Connect(nameof(DragDrop2D.DragStart), this, nameof(OnDragStart));
            this.dragDrop.Connect(nameof(DragDrop2D.Clicked), this, nameof(OnClicked));
            this.dragDrop.Connect(nameof(DragDrop2D.Dropped), this, nameof(OnDropped));
            this.AddChild(dragDrop);

            this.tween = new Tween();
            this.AddChild(tween);
            this.pulseTween = new Tween();
            this.AddChild(pulseTween);
        }

        /// <summary>
        /// A parameterless constructor lets NodePool create instances through new() or
        /// Activator.CreateInstance; the caller sets Vertices and Color afterwards.
        /// </summary>
        public MatchShape() : this(
            new Vector2[] {
                new Vector2(0, 0),
                new Vector2(10, 5),
                new Vector2(0, 10)
            },
            new Color(1, 0, 0, 1))
        {}

        /// <summary>
        /// Snaps shape back to its assigned position.
        /// </summary>
        public void SnapToAssignedPosition(float snapBackDurationSeconds = 0.16f)
        {
            // Clearing first cancels any running animation; the three interpolations below then
            // run together over the same duration.
            this.tween.RemoveAll();
            this.tween.InterpolateProperty(
                this,
                "position",
                this.Position,
                assignedPosition,
                snapBackDurationSeconds,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut
            );
            // The inner polygon's scale and offset return to identity, undoing the drag
            // enlargement alongside the move.
            this.tween.InterpolateProperty(
                this.shape,
                "scale",
                this.shape.Scale,
                new Vector2(1, 1),
                snapBackDurationSeconds,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut
            );
            this.tween.InterpolateProperty(
                this.shape,
                "position",
                this.shape.Position,
                new Vector2(0, 0),
                snapBackDurationSeconds,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut
            );
            this.tween.Start();
        }

        public void RevealInAssignedPosition()
        {
            var duration = 0.18f;

            this.tween.RemoveAll();
            // The node jumps to its assigned position at once and only the inner polygon animates;
            // the shape must already have an assigned position.
            this.Position = (Vector2)this.assignedPosition;
            this.tween.InterpolateProperty(
                this.shape,
                "scale",
                new Vector2(0, 0),
                new Vector2(1, 1),
                duration,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut
            );
            // Starting at zero scale on the bounding-box centre makes the polygon appear to grow
            // outward from its centre.
            var centerPosition = new Vector2(
                this.boundingRect.Size.x / 2,
                this.boundingRect.Size.y / 2
            );
            this.tween.InterpolateProperty(
                this.shape,
                "position",
                centerPosition,
                new Vector2(0, 0),
                duration,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut
            );
            this.tween.Start();
        }

        private void RescaleDuringDrag(bool expanded)
        {
            var duration = 0.12f;

            if (expanded)
            {
                this.tween.RemoveAll();
                this.tween.InterpolateProperty(
                    this.shape,
                    "scale",
                    this.shape.Scale,
                    new Vector2(ScaleDuringDrag, ScaleDuringDrag),
                    duration,
                    Tween.TransitionType.Linear,
                    Tween.EaseType.InOut
                );
                // The offset is minus half the extra size so the centre stays put: a 40-wide box
                // gives 40*1.25-40 = 10, offset floor(-5) = -5, so 0..50 becomes -5..45 and the
                // centre stays at 20.
                var expansion = this.boundingRect.Size.x * ScaleDuringDrag - this.boundingRect.Size.x;
                var expansionY = this.boundingRect.Size.y * ScaleDuringDrag - this.boundingRect.Size.y;
                var offset = new Vector2(
                    Mathf.Floor(0 - expansion / 2),
                    Mathf.Floor(0 - expansionY / 2)
                );
                this.tween.InterpolateProperty(
                    this.shape,
                    "position",
                    this.shape.Position,
                    offset,
                    duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut
                );
                this.tween.Start();
            }
            else
            {
                // Returns scale to 1 and offset to zero from wherever the polygon currently is.
                this.tween.RemoveAll();
                this.tween.InterpolateProperty(
                    this.shape,
                    "scale",
                    this.shape.Scale,
                    new Vector2(1, 1),
                    duration,
                    Tween.TransitionType.Linear,
                    Tween.EaseType.InOut
                );
                this.tween.InterpolateProperty(
                    this.shape,
                    "position",
                    this.shape.Position,
                    new Vector2(0, 0),
                    duration,
                    Tween.TransitionType.Linear,
                    Tween.EaseType.InOut
                );
                this.tween.Start();
            }
        }

        public void AnimateSelected(bool toggle)
        {
            // Selecting first grows to ScaleSelected over 0.22s, then OnAnimateSelectedPulseReady
            // takes over with the looping pulse.
            if (toggle)
            {
                var duration = 0.22f;

                var expandedScaleX = this.boundingRect.Size.x * ScaleSelected - this.boundingRect.Size.x;
                var expandedScaleY = this.boundingRect.Size.y * ScaleSelected - this.boundingRect.Size.y;
                var expandedScale = new Vector2(ScaleSelected, ScaleSelected);
                var expandedPosition = new Vector2(
                    Mathf.Floor(0 - expandedScaleX / 2),
                    Mathf.Floor(0 - expandedScaleY / 2)
                );

                this.pulseTween.RemoveAll();
                // Repeat is reset because an earlier pulse left it true, which would loop this
                // one-off growth.
                this.pulseTween.Repeat = false;
                this.pulseTween.InterpolateProperty(
                    this.shape,
                    "scale",
                    this.shape.Scale,
                    expandedScale,
                    duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut
                );
                this.pulseTween.InterpolateProperty(
                    this.shape,
                    "position",
                    this.shape.Position,
                    expandedPosition,
                    duration,
                    Tween.TransitionType.Linear, Tween.EaseType.InOut
                );
                // One-shot, so only the first tween_completed starts the loop even though two
                // properties are interpolated.
                pulseTween.Connect("tween_completed", this, nameof(OnAnimateSelectedPulseReady), null, (uint)ConnectFlags.Oneshot);
                this.pulseTween.Start();
            }
            else
            {
                pulseTween.StopAll();
                // Deselecting before the growth completes leaves the one-shot connection pending;
                // removing it keeps the loop from starting afterwards.
                if (pulseTween.IsConnected("tween_completed", this, nameof(OnAnimateSelectedPulseReady)))
                {
                    pulseTween.Disconnect("tween_completed", this, nameof(OnAnimateSelectedPulseReady));
                }
                // The restore runs on the main tween, so its RemoveAll also cancels any drag
                // animation in progress.
                this.RescaleDuringDrag(false);
            }
        }

        private void OnAnimateSelectedPulseReady(Godot.Object source, NodePath key)
        {
            var duration = 0.38f;

            this.pulseTween.RemoveAll();
            var expandedScaleX = this.boundingRect.Size.x * ScaleSelected - this.boundingRect.Size.x;
            var expandedScaleY = this.boundingRect.Size.y * ScaleSelected - this.boundingRect.Size.y;
            var expandedScale = new Vector2(ScaleSelected, ScaleSelected);
            var expandedPosition = new Vector2(
                Mathf.Floor(0 - expandedScaleX / 2),
                Mathf.Floor(0 - expandedScaleY / 2)
            );

            // Contracted size is midway between normal and selected: (1.28+1)/2 = 1.14. For a
            // 50-wide box the expanded offset is floor(-14/2) = -7 and the contracted one
            // floor(-7/2) = -4.
            var contractedScaleRatio = (ScaleSelected + 1) / 2;
            var contractedScaleX = this.boundingRect.Size.x * contractedScaleRatio - this.boundingRect.Size.x;
            var contractedScaleY = this.boundingRect.Size.y * contractedScaleRatio - this.boundingRect.Size.y;
            var contractedScale = new Vector2(contractedScaleRatio, contractedScaleRatio);
            var contractedPosition = new Vector2(
                Mathf.Floor(0 - contractedScaleX / 2),
                Mathf.Floor(0 - contractedScaleY / 2)
            );

            this.pulseTween.InterpolateProperty(
                this.shape,
                "scale",
                expandedScale,
                contractedScale,
                duration,
                Tween.TransitionType.Linear, Tween.EaseType.InOut
            );
            this.pulseTween.InterpolateProperty(
                this.shape,
                "position",
                expandedPosition,
                contractedPosition,
                duration,
                Tween.TransitionType.Linear, Tween.EaseType.InOut
            );
            // These two start after one duration, so each cycle shrinks for 0.38s and then grows
            // back for 0.38s.
            this.pulseTween.InterpolateProperty(
                this.shape,
                "scale",
                contractedScale,
                expandedScale,
                duration,
                Tween.TransitionType.Linear, Tween.EaseType.InOut,
                duration
            );
            this.pulseTween.InterpolateProperty(
                this.shape,
                "position",
                contractedPosition,
                expandedPosition,
                duration,
                Tween.TransitionType.Linear, Tween.EaseType.InOut,
                duration
            );
            // Repeat loops the 0.76s cycle until AnimateSelected(false) stops it.
            this.pulseTween.Repeat = true;
            this.pulseTween.Start();
        }

        public void AnimatePinned()
        {
            var finalScale = 0.7f;
            var duration = 0.1f;

            this.tween.RemoveAll();
            // The offset moves inward by half the lost size to stay centred: a 40-wide box at 0.7
            // becomes 28 wide, so the offset is (40-28)/2 = 6.
            var expansion = (this.boundingRect.Size.x - this.boundingRect.Size.x * finalScale) / 2;
            var expansionY = (this.boundingRect.Size.y - this.boundingRect.Size.y * finalScale) / 2;

            // Squeeze
            this.tween.InterpolateProperty(
                this.shape,
                "scale",
                this.shape.Scale,
                new Vector2(finalScale, finalScale),
                duration, Tween.TransitionType.Linear, Tween.EaseType.InOut
            );
            this.tween.InterpolateProperty(
                this.shape,
                "position",
                this.shape.Position,
                new Vector2(expansion, expansionY),
                duration, Tween.TransitionType.Linear, Tween.EaseType.InOut
            );
            // Go back again
            this.tween.InterpolateProperty(
                this.shape,
                "scale",
                new Vector2(finalScale, finalScale),
                new Vector2(1, 1),
                duration,
                Tween.TransitionType.Linear, Tween.EaseType.InOut,
                duration
            );
            // Delayed by one duration, so the squeeze and return take 0.2s in total.
            this.tween.InterpolateProperty(
                this.shape,
                "position",
                new Vector2(expansion, expansionY),
                new Vector2(0, 0),
                duration,
                Tween.TransitionType.Linear, Tween.EaseType.InOut,
                duration
            );
            this.tween.Start();
        }

        public void AnimateShuffle(Color newColour)
        {
            this.colourAfterShuffle = newColour;
            // AnimateHideInternal restarts the main tween and returns it, so the one-shot handler
            // fires when the shrink finishes.
            this.AnimateHideInternal().Connect("tween_completed", this, nameof(OnAnimateShuffleShrinkComplete), null, (uint)ConnectFlags.Oneshot);
        }

        private void OnAnimateShuffleShrinkComplete(Godot.Object source, NodePath key)
        {
            // The colour changes at zero scale, then the reveal grows the shape back showing it.
            this.Color = this.colourAfterShuffle;
            this.AnimateReveal();
        }

        /// <summary>
        /// Hides shape with an animation, then emits Hidden when it's hidden.
        /// </summary>
        public void AnimateHide()
        {
            // One-shot, so Hidden is emitted once although the shrink interpolates two properties.
            this.AnimateHideInternal().Connect("tween_completed", this, nameof(OnAnimateHideShrinkComplete), null, (uint)ConnectFlags.Oneshot);
        }

        private void OnAnimateHideShrinkComplete(Godot.Object source, NodePath key)
        {
            EmitSignal(nameof(Hidden));
        }

        private Tween AnimateHideInternal()
        {
            this.tween.RemoveAll();
            var duration = 0.35f;
            // The polygon shrinks to zero while its offset moves to the bounding-box centre, so it
            // collapses toward its centre over 0.35s.
            var centerPosX = this.boundingRect.Size.x / 2;
            var centerPosY = this.boundingRect.Size.y / 2;
            this.tween.InterpolateProperty(
                this.shape,
                "scale",
                this.shape.Scale,
                new Vector2(0, 0),
                duration,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut
            );
            this.tween.InterpolateProperty(
                this.shape,
                "position",
                this.shape.Position,
                new Vector2(centerPosX, centerPosY),
                duration,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut
            );
            this.tween.Start();

            // Returned so callers can attach their own completion handler to this run.
            return this.tween;
        }

        public void AnimateReveal()
        {
            this.tween.RemoveAll();
            var duration = 0.35f;
            var delay = 0.1f;
            // Setting zero scale and the centre offset at once keeps the shape hidden during the
            // 0.1s delay.
            this.shape.Scale = new Vector2(0, 0);
            this.shape.Position = new Vector2(this.boundingRect.Size.x / 2, this.boundingRect.Size.y / 2);
            this.tween.InterpolateProperty(
                this.shape,
                "scale",
                new Vector2(0, 0),
                new Vector2(1, 1),
                duration,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut,
                delay
            );
            // Reads the offset just assigned, so the move starts from the centre.
            this.tween.InterpolateProperty(
                this.shape,
                "position",
                this.shape.Position,
                new Vector2(0, 0),
                duration,
                Tween.TransitionType.Linear,
                Tween.EaseType.InOut,
                delay
            );
            this.tween.Start();
        }

        public bool IsSelected
        {
            get => this.isSelected;
            set
            {
                // Animating only on change keeps a repeated assignment from restarting the pulse;
                // the animation starts before the field updates.
                if (value != this.isSelected)
                {
                    this.AnimateSelected(value);
                    this.isSelected = value;
                }
            }
        }

        public bool Enabled
        {
            get => this.dragDrop.Enabled;
            set => this.dragDrop.Enabled = value;
        }

        public bool CanDrag
        {
            get => this.dragDrop.CanDrag;
            set => this.dragDrop.CanDrag = value;
        }

        private void OnDragStart(DragDrop2D dragDrop)
        {
            // Emitted before the checks, so listeners hear of every attempt, including ones that
            // are cancelled.
            EmitSignal(nameof(Interacted), this);
            // Drags are refused while any main-tween animation runs, such as a snap-back, reveal,
            // hide or pinned bounce.
            if (this.tween.IsActive())
            {
                dragDrop.CancelInteraction();
                return;
            }

            // A pinned shape only bounces and cannot be dragged.
            if (this.Pinned)
            {
                this.AnimatePinned();
                dragDrop.CancelInteraction();
                return;
            }

            this.RescaleDuringDrag(true);
        }

        private void OnClicked(DragDrop2D dragDrop)
        {
            EmitSignal(nameof(Selected), this);
        }

        private void OnDropped(DragDrop2D dragDrop, Vector2 startPosition, Vector2 endPosition, IEnumerable<Node2D> collisions)
        {
            EmitSignal(nameof(Dropped), this, startPosition, endPosition, collisions);
        }
    }
}
