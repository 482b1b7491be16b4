/*
 * Turns mouse and touch input over a child Area2D into click, drag-start and drop signals for the
 * parent Node2D, and moves that parent while it is dragged. A press records the time, the position
 * and the grab offset. Screen-drag events then move the parent, and the release picks click or
 * drop from the hold time and the distance moved. While the press lasts, _PhysicsProcess looks for
 * visible areas under CollisionPoint, and Dropped passes them on. A static ActiveDragDrop shared
 * by all instances lets only one instance take input during a drag. _UnhandledInput keeps feeding
 * it events after the pointer leaves the area.
 */
using Godot;
using System.Collections.Generic;
using ColorMatch.Util;

namespace ColorMatch.UI
{
    /// <summary>
    /// <para>An input area that simulates dragging and dropping between points and responds to signals.</para>
    /// </summary>
    public class DragDrop2D : Node2D
    {
        //Exports

        [Export] public ushort PressTimerMsecs = 1000; // Anything held down past this amount will not be considered a click
        /// <summary>
        /// This limit is checked against the straight-line distance between the press and release
        /// positions.
        /// </summary>
        [Export] public int PressMaxClickDistancePixels = 20; // Cursor can move around this much before its considered a drag action rather than a click
        [Export] public Vector2 CollisionPoint = new Vector2(0, 0); // Position on the draggable object where collisions are checked relative to itself


        //Signals and Delegates
        [Signal] public delegate void Clicked(Node node);
        [Signal] public delegate void DragStart(Node node);
        /// <summary>
        /// collisions holds the list from the last physics frame before the release. It stays null
        /// if no physics frame ran while the button was pressed.
        /// </summary>
        [Signal] public delegate void Dropped(Node node, Vector2 startPosition, Vector2 endPosition, IEnumerable<Node2D> collisions);

        //Children / Parent
        private Area2D inputArea;
        /// <summary>
        /// The parent node, set in _Ready. It is moved during a drag and put back on a click.
        /// </summary>
        private Node2D draggable;

        //Properties
        private bool isEnabled;
        public bool Enabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;

                // Clearing the shared lock when this instance is disabled mid-drag lets other
                // instances receive input again.
                if (!isEnabled && (ActiveDragDrop == this))
                    ActiveDragDrop = null;
            }
        }


        private bool canDrag;
        public bool CanDrag // Whether you can move the object it controls or just register and emit click signals
        {
            get { return canDrag; }
            set
            {
                canDrag = value;

                if (!canDrag && (ActiveDragDrop == this))
                    ActiveDragDrop = null;
            }
        }



        //Internal Fields
        private Vector2 firstPress;
        /// <summary>
        /// Set on press and cleared on release. It gates _UnhandledInput forwarding and the
        /// collision updates.
        /// </summary>
        private bool isPressed;
        /// <summary>
        /// The press point in the draggable's local space. It is subtracted while dragging so the
        /// grabbed point stays under the cursor.
        /// </summary>
        private Vector2 pressOffset;
        private Vector2 startPosition;
        private ulong ticksAtLastPress;
        /// <summary>
        /// Set by CancelInteraction. It stops movement, collision updates and the click or drop
        /// signal until the next release resets it.
        /// </summary>
        private bool cancelled;
        private List<Node2D> collisions;

        /// <summary>
        /// Static, so shared by every instance: it holds the instance that is dragging, or null.
        /// </summary>
        private static DragDrop2D ActiveDragDrop;


        public DragDrop2D()
        {
            this.isEnabled = true;
            this.canDrag = true;
        }


        #region Godot callbacks

        public override void _Ready()
        {
            // Only exactly one Area2D child is accepted. Zero or several leave inputArea null,
            // which throws below.
            var childAreas = ColorMatch.Util.NodeExtensions.GetChildrenByType(this, typeof(Area2D));
            if (childAreas.Count == 1)
            {
                inputArea = (Area2D)childAreas[0];
            }
            if (inputArea == null)
            {
                throw new System.ApplicationException("DragDrop2D expects a single Area2D child indicating the draggable area");
            }

            draggable = GetParent() as Node2D;
            if (draggable == null)
            {
                throw new System.InvalidOperationException("DragDrop2D expects a Node2D (or subclass) as an object to drag");
            }

            // input_event only arrives while the pointer is over the area. Events after the
            // pointer leaves come through _UnhandledInput.
            inputArea.Connect("input_event", this, "OnInputEvent");
        }

        public void CancelInteraction()
        {
            cancelled = true;
        }


        protected void OnInputEvent(Node viewport, InputEvent e, int shapeIndex)
        {
            // Another instance owns the current drag, so this one ignores the event.
            if (ActiveDragDrop != this && ActiveDragDrop != null)
                return;

            if (!Enabled)
                return;

            switch (e)
            {
                case InputEventMouseButton eventMouseButton:

                    // A double-click event that is not a press is ignored entirely, without
                    // emitting a signal or resetting state.
                    if (eventMouseButton.Doubleclick && !eventMouseButton.IsPressed())
                        return;

                    if (eventMouseButton.IsPressed())
                    {
                        isPressed = true;
                        firstPress = eventMouseButton.Position;
                        ticksAtLastPress = OS.GetTicksMsec();
                        pressOffset = draggable.ToLocal(eventMouseButton.Position);
                        startPosition = draggable.Position;

                        // When CanDrag is false the press is still recorded, so the release can
                        // emit Clicked, but no lock is taken and no DragStart is sent.
                        if (CanDrag)
                        {
                            ActiveDragDrop = this;
                            EmitSignal("DragStart", this);
                        }
                    }
                    else
                    {
                        if (!cancelled)
                        {
                            //Dropped or Clicked
                            var msecDelta = OS.GetTicksMsec() - ticksAtLastPress;
                            var dist = eventMouseButton.Position.DistanceTo(firstPress);
                            // With the defaults, a release after 300 ms that is 12 px from the
                            // press is a click. A release after 1200 ms, or 30 px away while
                            // dragging is allowed, is a drop. With CanDrag false the distance is
                            // ignored, but a long hold still goes to the drop branch.
                            if ((msecDelta <= PressTimerMsecs) && (Mathf.Abs(dist) <= PressMaxClickDistancePixels || !CanDrag))
                            {
                                //Clicked
                                draggable.Position = startPosition;
                                // The parent was just put back at startPosition, which undoes any
                                // small movement made before the click.
                                EmitSignal("Clicked", this);
                            }
                            else
                            {
                                EmitSignal("Dropped", this, startPosition, draggable.Position, collisions);
                            }
                        }

                        //Reset everything
                        isPressed = false;
                        cancelled = false;
                        // Frees the shared lock whether or not the interaction was cancelled.
                        ActiveDragDrop = null;
                    }

                    //Do not process the input event anywhere else
                    inputArea.GetTree().SetInputAsHandled();
                    break;

                case InputEventScreenDrag eventScreenDrag:

                    if (!cancelled && CanDrag)
                    {
                        // Index 0 limits movement to the first touch point.
                        if (isPressed && eventScreenDrag.Index == 0)
                        {
                            //Apply a new position with the delta
                            var curMouseTransformed = draggable.GetParent<Node2D>().ToLocal(eventScreenDrag.Position);
                            // The event position is converted into the parent's space because
                            // draggable.Position is relative to its parent.
                            draggable.Position = new Vector2(curMouseTransformed.x - pressOffset.x, curMouseTransformed.y - pressOffset.y);
                        }
                    }
                    break;
            }
        }

        public override void _UnhandledInput(InputEvent e)
        {
            if (isPressed)
            {
                // Handles events outside the area, such as a release after the pointer left it,
                // through the same handler. The shape index is not used there.
                OnInputEvent(GetViewport(), e, 0);
            }
        }


        public override void _PhysicsProcess(float delta)
        {
            if (isPressed && !cancelled)
            {
                // Asks the physics space for up to 32 areas under this global point, skipping
                // bodies and this node's own input area, across all collision layers.
                var global = draggable.ToGlobal(CollisionPoint);

                //Update collisions
                Godot.Collections.Array results = GetWorld2d().DirectSpaceState.IntersectPoint(
                    global, 32, new Godot.Collections.Array() { inputArea }, 0x7FFFFFFF, false, true
                );
                // The list is rebuilt every physics frame, so Dropped reports what was under the
                // point on the last frame before the release.
                collisions = new List<Node2D>();
                foreach (Godot.Collections.Dictionary dict in results)
                {
                    // Each collider is cast to Node2D. Hidden ones are skipped, so invisible
                    // targets never count as collisions.
                    var area2d = (Node2D)dict["collider"];
                    if (area2d.IsVisibleInTree())
                    {
                        collisions.Add(area2d);
                    }
                }
            }
        }

        #endregion
    }
}
