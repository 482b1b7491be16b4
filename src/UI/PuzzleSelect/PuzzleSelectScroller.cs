/*
 * Presents puzzle cards in a horizontal strip that the player drags, flicks or taps, keeping one
 * card centered as the focus. The cards live in an internal HBoxContainer whose x position is the
 * scroll offset. Every move goes through UpdateScrollPosition, which recomputes the focused index,
 * gives the number strip a fractional position and emits FocusedItemChanged. _GuiInput keeps
 * press, pan and throw state; a release starts either a throw that _Process advances frame by
 * frame or a snap that the tween drives. Layout in _Notification sizes the cards, re-centers the
 * focus and reads the number strip created in _Ready.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System;
using ColorMatch;
using ColorMatch.Util;
using static ColorMatch.Util.BackgroundCallerNodeExtensions;

namespace ColorMatch.UI.PuzzleSelect {
    public class PuzzleSelectScroller : Container {
        [Export]
        public float SnapBackDurationSeconds = 0.2f;
        [Export]
        public float ThrowResistance = 0.85f;
        /// <summary>
        /// Number of recent drag deltas kept; their average on release is the flick speed, and
        /// panning only moves the cards once this many have arrived.
        /// </summary>
        private readonly int maxTouchDeltas = 2;
        private HBoxContainer childrenContainer;
        private PuzzleSelectScrollerNumbers scrollerNumbers;

        /// <summary>
        /// Index of the card nearest the visible center; it changes whenever scrolling brings a
        /// different card nearest.
        /// </summary>
        private int focusItemIndex = 0;
        private Vector2 firstTouchPoint;
        /// <summary>
        /// Card nearest the center at press time, used on release to allow at most one card of
        /// advance per pan.
        /// </summary>
        private int firstTouchVisibleIndex;
        private LinkedList<float> touchDeltas;
        private float throwForce;
        private float throwForceAdjustment;
        private float throwForceAdjustmentDeceleration;
        /// <summary>
        /// Seconds of simulated throw, advanced in fixed 0.016 s steps; dividing by 0.016 gives the
        /// step count used as the decay exponent.
        /// </summary>
        private float throwElapsedDeltas;
        /// <summary>
        /// Per-step movement in pixels below which a throw ends and snaps; also the cutoff used to
        /// estimate how many steps a throw lasts.
        /// </summary>
        private const float minimumThrowForce = 8;
        private bool isPressed;
        private bool isPanning;
        private Tween snapTween;

        // The card that's sufficiently close to the center that they should be able to
        // interact with the next target puzzle
        public PuzzleSelectItem FocusedItem => childrenContainer.GetChild(focusItemIndex) as PuzzleSelectItem;

        /// <summary>
        /// delta is the absolute horizontal distance the strip moved in the update that changed
        /// focus.
        /// </summary>
        [Signal]
        public delegate void FocusedItemChanged(PuzzleSelectItem item, float delta);

        [Signal]
        public delegate void PuzzleSelected(PuzzleSelectItem item);

        /// <summary>
        /// Builds the card row and snap tween in code so they exist before any items are added; the
        /// 40 px separation is read back later for layout and number positions.
        /// </summary>
        public PuzzleSelectScroller() {
            childrenContainer = new HBoxContainer();
            childrenContainer.SizeFlagsVertical = (int)(SizeFlags.Fill | SizeFlags.Expand);
            childrenContainer.AddConstantOverride("separation", 40);
            AddChild(childrenContainer);

            snapTween = new Tween();
            // Each tween step only refreshes preview visibility; the scrolling itself comes from
            // the method the tween interpolates.
            snapTween.Connect("tween_step", this, "OnSnapTweenStep");
            AddChild(snapTween);
        }

        public override void _Ready() {
            // The number strip is created when the node is ready, so items set before then are
            // counted here, and later lists set Count directly.
            scrollerNumbers = PackedSceneResolver.Singleton.Value.Instance<PuzzleSelectScrollerNumbers>();
            scrollerNumbers.Init();
            AddChild(scrollerNumbers);

            scrollerNumbers.Count = childrenContainer.GetChildCount();
        }

        /// <summary>
        /// Replaces all cards: old ones are detached at once and their recycling is deferred
        /// through CallBackground. A focusIndex past the end is clamped to the last card with a
        /// warning, and a negative one throws.
        /// </summary>
        public void SetPuzzleSelectItemList(IList<PuzzleSelectItem> items, int focusIndex = 0) {
            if (focusIndex < 0) {
                throw new ArgumentOutOfRangeException(nameof(focusIndex));
            }

            foreach (PuzzleSelectItem item in childrenContainer.GetChildren()) {
                childrenContainer.RemoveChild(item);

                this.CallBackground(() => {
                    item.QueueRecycleFree();
                });
            }

            foreach(var item in items) {
                childrenContainer.AddChild(item);
            }

            // Null until _Ready runs; _Ready then reads the child count itself.
            if(scrollerNumbers != null) {
                scrollerNumbers.Count = items.Count;
            }

            if(focusIndex >= items.Count()) {
                focusIndex = items.Count() - 1;
                GD.PushWarning($"Got focusIndex of {focusIndex}, but there are only {items.Count()} options.");
            }

            focusItemIndex = focusIndex;
        }

        /// <summary>
        /// Finds the first card whose PuzzleDefinition equals def and glides to it over 0.95 s
        /// after a 0.15 s delay; nothing happens when no card matches.
        /// </summary>
        public void TransitionToDefinition(PuzzleDefinition def) {
            for(int i=0; i<childrenContainer.GetChildCount(); i++) {
                var child = childrenContainer.GetChild(i) as PuzzleSelectItem;
                if(child != null && child.PuzzleDefinition == def) {
                    SnapToIndex(i, 0.95f, 0.15f);
                    break;
                }
            }
        }

        public override void _Notification(int what) {
            if(what == NotificationSortChildren) {
                var totalSize = RectSize;
                // The space for cards excludes the number strip at the bottom plus one separation
                // above and one below it.
                totalSize.y -= scrollerNumbers.RectSize.y + childrenContainer.GetConstant("separation") * 2;

                // size of childrenContainer doesn't respect our setting of RectMinSize
                // fit to the whole control area, it'll be overflow hidden
                FitChildInRect(childrenContainer, new Rect2(0, 0, totalSize));

                // manually vertically align
                childrenContainer.RectPosition = new Vector2(0, Mathf.Floor((totalSize.y - childrenContainer.RectSize.y) / 2));

                // stretch scrollerNumbers horizontal bounds only
                FitChildInRect(scrollerNumbers, new Rect2(0, RectSize.y - scrollerNumbers.RectSize.y, totalSize.x, scrollerNumbers.RectMinSize.y));

                if(childrenContainer.GetChildCount() > 0) {
                    // NOTE: this logic assumes the first child uses the maximum possible width
                    // for each item in the list. they're also all square.

                    var parentSize = (GetParent() as Control).RectSize;
                    // Cards fill the available height and take the parent's width-to-height ratio,
                    // e.g. a 1920x1080 parent and 600 px of height give about 1067x600.
                    var height = totalSize.y;
                    var width = (parentSize.x / parentSize.y) * height;
                    var minSize = new Vector2(width, height);

                    foreach (PuzzleSelectItem item in childrenContainer.GetChildren().Cast<PuzzleSelectItem>()) {
                        item.RectMinSize = minSize;
                    }

                    var focusedChild = childrenContainer.GetChild(focusItemIndex) as Control;

                    // Index 0 legitimately sits at x 0; for any other index an x of 0 skips
                    // re-centering until the card has a positive offset. The formula gives the
                    // container x that centers the focused card.
                    if(focusItemIndex == 0 || focusedChild.RectPosition.x > 0) {
                        UpdateScrollPosition(-(focusedChild.RectPosition.x - (totalSize.x - focusedChild.RectSize.x) / 2));
                    }

                    UpdateItemVisibility();
                }
            }

            base._Notification(what);
        }

        /// <summary>
        /// A press resets the gesture, drags record deltas and pan the strip, and a release chooses
        /// between a throw, a snap after panning, or a tap that selects the focused card.
        /// </summary>
        public override void _GuiInput(InputEvent e) {
            if (childrenContainer.GetChildCount() == 0) {
                return;
            }

            if (e is InputEventMouseButton mouseButton) {
                if (e.IsPressed()) {
                    isPressed = true;
                    isPanning = false;
                    firstTouchPoint = mouseButton.Position;
                    firstTouchVisibleIndex = GetChildIndexNearestToVisibleCenter();
                    // Grabbing the strip stops any running snap and zeroes any throw, so the
                    // finger takes over immediately.
                    snapTween.RemoveAll();
                    throwForce = 0;
                    touchDeltas = new LinkedList<float>();
                } else {
                    // releasing
                    float averageDelta = touchDeltas.Count > 0
                        ? touchDeltas.Average()
                        : 0;

                    // The flick threshold is 1/50 of the width but at least 10 px, e.g. 20 px for
                    // a 1000 px wide control.
                    if(Mathf.Abs(averageDelta) > Mathf.Max(RectSize.x / 50.0f, 10.0f)) {
                        ThrowScroll(averageDelta);
                    } else {
                        if(isPanning) {
                            var indexNearestToCenter = GetChildIndexNearestToVisibleCenter();

                            var panDeltaX = mouseButton.Position.x - firstTouchPoint.x;
                            // this heuristic determines if a panning motion released should be interpretted as
                            // moving to the next card in sequnce.  it must be over a certian threshold to count.
                            // the logic here effectively only allows the player to slide over one
                            // card per pan-drag
                            var panIsOverThreshold = Math.Abs(panDeltaX) > childrenContainer.GetChild<Control>(indexNearestToCenter).RectSize.x * 0.4f;

                            if(firstTouchVisibleIndex == indexNearestToCenter && panIsOverThreshold) {
                                // Dragging right (positive x) moves to the previous card and
                                // dragging left to the next, clamped to the list ends.
                                indexNearestToCenter += panDeltaX > 0 ? -1 : 1;
                                indexNearestToCenter = Math.Max(0, Math.Min(indexNearestToCenter, childrenContainer.GetChildCount() - 1));
                            }

                            SnapToIndex(indexNearestToCenter, SnapBackDurationSeconds);
                        } else {
                            foreach (PuzzleSelectItem child in childrenContainer.GetChildren().Cast<PuzzleSelectItem>()) {
                                Rect2 childDisplayRect = new Rect2(child.RectPosition, child.RectSize);

                                // we're scaling things up and childrenContainer drawing coordinates
                                // are based off its own untransformed viewport space...
                                Vector2 mousePosition = (mouseButton.Position - childrenContainer.RectPosition);
                                if(!childDisplayRect.HasPoint(mousePosition)) {
                                    continue;
                                }

                                // Tapping a card other than the focused one is swallowed without
                                // selecting anything.
                                if (child != childrenContainer.GetChild(focusItemIndex)) {
                                    break;
                                }

                                EmitSignal("PuzzleSelected", child);
                                break;
                            }
                        }
                    }
                }

                AcceptEvent();
            } else if (e is InputEventScreenDrag screenDrag) {
                // Only the first touch contributes, so extra fingers don't scroll.
                if (isPressed && screenDrag.Index == 0) {
                    float deltaX = screenDrag.Relative.x;

                    touchDeltas.AddLast(deltaX);
                    while (touchDeltas.Count > maxTouchDeltas) {
                        touchDeltas.RemoveFirst();
                    }

                    if(!isPanning) {
                        // Panning starts once the touch is 2% of the viewport width away from
                        // where it went down, so small jitter during a tap is not treated as a
                        // drag.
                        if (Mathf.Abs((firstTouchPoint - screenDrag.Position).Length()) >= GetViewport().Size.x * 0.02) {
                            isPanning = true;
                        }
                    }

                    // The first drag event after a press only fills the delta window; movement is
                    // applied from the second one on, after rubber-banding at the list ends.
                    if (touchDeltas.Count >= maxTouchDeltas && isPanning) {
                        deltaX = ClampDeltaAgainstExtents(deltaX);
                        UpdateScrollPosition(childrenContainer.RectPosition.x + deltaX);
                        isPanning = true;
                        UpdateItemVisibility();
                    }
                }

                AcceptEvent();
            }

            base._GuiInput(e);
        }

        /// <summary>
        /// The single entry point for moving the strip, used by dragging, throws and the snap
        /// tween. The number strip's position is the nearest index minus the offset of that card's
        /// center from the visible center, divided by one card pitch. For example, index 3 with its
        /// center 50 px right of middle, 160 px cards and 40 px separation gives 3 - 50/200 = 2.75.
        /// </summary>
        private void UpdateScrollPosition(float position) {
            float scrollDelta = Mathf.Abs(childrenContainer.RectPosition.x - position);
            childrenContainer.RectPosition = new Vector2(position, childrenContainer.RectPosition.y);

            int nearestChildToCenterIndex = GetChildIndexNearestToVisibleCenter();
            Control nearestChildToCenter = childrenContainer.GetChild(nearestChildToCenterIndex) as Control;
            float itemOffset = -(nearestChildToCenter.RectPosition.x + childrenContainer.RectPosition.x - RectSize.x / 2 + nearestChildToCenter.RectSize.x / 2);
            int separation = childrenContainer.GetConstant("separation");
            scrollerNumbers.Position = nearestChildToCenterIndex + itemOffset / (nearestChildToCenter.RectSize.x + separation);

            if (nearestChildToCenterIndex != focusItemIndex) {
                focusItemIndex = nearestChildToCenterIndex;
                EmitSignal("FocusedItemChanged", FocusedItem, scrollDelta);
            }
        }

        /// <summary>
        /// Turns card previews on only for cards whose horizontal span overlaps the viewport width,
        /// measured from this control's own position.
        /// </summary>
        private void UpdateItemVisibility() {
            Vector2 visibleRegionSize = GetViewportRect().Size;

            foreach (PuzzleSelectItem child in childrenContainer.GetChildren().OfType<PuzzleSelectItem>()) {
                float childXPosition = RectPosition.x + childrenContainer.RectPosition.x + child.RectPosition.x;
                child.ShouldRenderPreview =
                    childXPosition + child.RectSize.x > 0 && childXPosition < visibleRegionSize.x;
            }
        }

        /// <summary>
        /// Rubber-bands drags and throws past either end; the extents are the container x values
        /// that center the first or last card. Past an extent, a delta pushing further out shrinks
        /// linearly to zero when the end card fully leaves the control. For example, width 1000 and
        /// a 400 px card give leftExtent 300 and max 700, so 350 px of overshoot halves the delta.
        /// Movement back toward the cards is never scaled.
        /// </summary>
        private float ClampDeltaAgainstExtents(float deltaX) {
            // assumes we've updated all the rectsizes of the children...
            var firstChild = childrenContainer.GetChild(0) as Control;
            var lastChild = childrenContainer.GetChild(childrenContainer.GetChildCount() - 1) as Control;

            // the positive and negative extents of childrenContainer.RectPosition

            var leftExtent = (RectSize.x - firstChild.RectSize.x) / 2;
            var rightExtent = -(lastChild.RectPosition.x - (RectSize.x - lastChild.RectSize.x) / 2);

            if (childrenContainer.RectPosition.x > leftExtent && deltaX > 0) {
                float diff = childrenContainer.RectPosition.x - leftExtent;
                float max = RectSize.x - leftExtent;
                deltaX = (max - Math.Min(diff, max)) / max * deltaX;
            } else if (childrenContainer.RectPosition.x < rightExtent && deltaX < 0) {
                float diff = childrenContainer.RectPosition.x - rightExtent;
                float max = -RectSize.x + (RectSize.x - lastChild.RectSize.x) / 2;
                deltaX = (max - Math.Max(diff, max)) / max * deltaX;
            }

            return deltaX;
        }

        private void SnapChildNearestToVisibleCenter() {
            var nearestChildIndex = GetChildIndexNearestToVisibleCenter();
            SnapToIndex(nearestChildIndex, SnapBackDurationSeconds);
        }

        /// <summary>
        /// Tweens UpdateScrollPosition from the current x to the x that centers the card, easing
        /// out on a sine curve, so focus and numbers update on every step.
        /// </summary>
        private void SnapToIndex(int index, float duration, float delay = 0) {
            var centerChild = childrenContainer.GetChild(index) as Control;
            float pos = -(centerChild.RectPosition.x - (RectSize.x - centerChild.RectSize.x) / 2);

            snapTween.InterpolateMethod(this, "UpdateScrollPosition"
                , childrenContainer.RectPosition.x, pos, duration
                , Tween.TransitionType.Sine, Tween.EaseType.Out, delay);
            snapTween.Start();
        }

        private void OnSnapTweenStep(Godot.Object obj, NodePath key, float elapsed, Godot.Object value) {
            UpdateItemVisibility();
        }

        /// <summary>
        /// The visible center expressed in the container's coordinates.
        /// </summary>
        private int GetChildIndexNearestToVisibleCenter() {
            float visibleCenter = -childrenContainer.RectPosition.x + RectSize.x / 2;
            return GetChildIndexNearestToContainerPoint(visibleCenter);
        }

        /// <summary>
        /// Scans left to right and stops as soon as the distance stops shrinking, relying on the
        /// cards being ordered by x. On a tie the earlier card wins, and with no children it
        /// returns 0.
        /// </summary>
        private int GetChildIndexNearestToContainerPoint(float point) {
            float lowestDistance = float.MaxValue;
            int selectedIndex = 0;

            for (int i = 0; i < childrenContainer.GetChildCount(); i++) {
                var child = childrenContainer.GetChild(i) as Control;
                float distance = Math.Abs(child.RectPosition.x + child.RectSize.x / 2 - point);

                if (distance >= lowestDistance)
                    break;

                lowestDistance = distance;
                selectedIndex = i;
            }

            return selectedIndex;
        }

        /// <summary>
        /// Sets up a flick whose movement at step k (k = 1, 2, ...) is force times resistance^k. It
        /// predicts where that lands and adds a linearly decaying correction so the strip stops
        /// centered on a card.
        /// </summary>
        private void ThrowScroll(float force) {
            throwForce = force;
            throwElapsedDeltas = 0;

            // we need to determine the approximate time it'll take to reach the nearest child index
            // by evaluating the terms of the scroll force function.
            const float zeroThreshold = minimumThrowForce;
            // Steps until the force decays below the minimum, e.g. force 40 and resistance 0.85
            // give ceil(ln 0.2 / ln 0.85) = ceil(9.9) = 10.
            int approximateTerms = (int)Math.Ceiling(Mathf.Log(zeroThreshold / Math.Abs(force)) / Mathf.Log(ThrowResistance));
            float approximateDeltaX = 0;

            for(int i=0; i<approximateTerms; i++) {
                approximateDeltaX += force * Mathf.Pow(ThrowResistance, (i + 1));
            }

            // The left edge of the view in container coordinates after the predicted travel;
            // adding half the width gives the predicted center.
            float approximatePosition = -(childrenContainer.RectPosition.x + approximateDeltaX);
            int nearestChildIndex = GetChildIndexNearestToContainerPoint(approximatePosition + RectSize.x / 2);

            if (nearestChildIndex != GetChildIndexNearestToVisibleCenter()) {
                var nearestLastChild = childrenContainer.GetChild(nearestChildIndex) as Control;
                var remainingDeltaX = nearestLastChild.RectPosition.x - (RectSize.x - nearestLastChild.RectSize.x) / 2 - approximatePosition;
                // The correction starts at a and falls by a/n per step, so over n steps it sums to
                // a(n+1)/2, which is about the remaining distance, sign-flipped into container x.
                throwForceAdjustment = 2 * -remainingDeltaX/(float)approximateTerms;
                throwForceAdjustmentDeceleration = throwForceAdjustment/(float)approximateTerms;
            } else {
                // If the flick would land on the card already centered, the throw is skipped and
                // the strip snaps back.
                throwForce = 0;
                SnapChildNearestToVisibleCenter();
            }
        }

        /// <summary>
        /// Advances a throw in fixed 16 ms steps so it behaves the same at any frame rate, e.g. a
        /// 33 ms frame runs two steps.
        /// </summary>
        public override void _Process(float delta) {
            if (throwForce != 0) {
                // we want to normalize this effect based on the process delta
                // the throw function updates are based on a target rate of 60fps
                var updates = Mathf.Max(1, Mathf.Round(delta / 0.016f));
                for(int i=0; i<updates; i++) {
                    throwElapsedDeltas += 0.016f;
                    var throwProcessDelta = throwElapsedDeltas / 0.016f;

                    // force = throwforce * resistance^delta where delta is 0 immediately after the
                    // first update and increments by 1 each update.
                    float scrollForce = throwForce * Mathf.Pow(ThrowResistance, throwProcessDelta);
                    float actualScrollForce = ClampDeltaAgainstExtents(scrollForce);

                    // compute the adjustment to ensure we don't hit a wall and get jammed in at the wrong position
                    float adjustment = throwForceAdjustment - (throwForceAdjustmentDeceleration * (throwProcessDelta - 1));

                    // The correction is only added while the step is not being rubber-banded at an
                    // end.
                    if(scrollForce == actualScrollForce) {
                        actualScrollForce += adjustment;
                    }

                    UpdateScrollPosition(childrenContainer.RectPosition.x + actualScrollForce);

                    // Once a step moves less than the minimum, the throw ends and the nearest card
                    // is snapped to the center.
                    if (Math.Abs(actualScrollForce) < minimumThrowForce) {
                        throwForce = 0;
                        SnapChildNearestToVisibleCenter();
                        break;
                    }
                }

                UpdateItemVisibility();
            }

            base._Process(delta);
        }

        /// <summary>
        /// Matches on PuzzleDefinition Id rather than on equality as TransitionToDefinition does;
        /// returns null when nothing matches.
        /// </summary>
        public PuzzleSelectItem FindItemByPuzzleDefinition(PuzzleDefinition def) {
            return childrenContainer.GetChildren().OfType<PuzzleSelectItem>()
                .Where(i => i.PuzzleDefinition.Id == def.Id).FirstOrDefault();
        }
    }
}
