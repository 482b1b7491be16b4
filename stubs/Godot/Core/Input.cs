// Stand-in for Godot 3's C# API (GodotSharp 3.x): Input and the input events.
// A stand-in, not an engine: there is no OS input. Input.ParseInputEvent feeds an event as the OS would,
// to the current scene tree's root viewport (see Viewport for the order it goes through).
namespace Godot {
	public enum ButtonList {
		Left = 1,
		Right = 2,
		Middle = 3,
		WheelUp = 4,
		WheelDown = 5,
		WheelLeft = 6,
		WheelRight = 7,
		Xbutton1 = 8,
		Xbutton2 = 9,
		MaskLeft = 1,
		MaskRight = 2,
		MaskMiddle = 4,
		MaskXbutton1 = 128,
		MaskXbutton2 = 256,
	}

	public static class Input {
		/// <summary>Feeds an event as the OS would: _Input, the GUI, input-pickable areas, then _UnhandledInput.</summary>
		public static void ParseInputEvent(InputEvent @event) {
			var tree = SceneTree.Current;
			if (tree == null) {
				GD.PushError("Input.ParseInputEvent: there is no scene tree.");
				return;
			}
			tree.Root.PushInput(@event);
		}
	}

	public abstract class InputEvent : Resource {
		public virtual bool IsPressed() {
			return false;
		}

		/// <summary>A copy of the event with its positions in another space (Godot's xformed_by).</summary>
		internal virtual InputEvent XformedBy(Xform xform) {
			return (InputEvent)MemberwiseClone();
		}

		/// <summary>The event's position in viewport coordinates, for events that have one.</summary>
		internal virtual Vector2? PointerPosition => null;
	}

	public abstract class InputEventWithModifiers : InputEvent {
	}

	public abstract class InputEventMouse : InputEventWithModifiers {
		public Vector2 Position { get; set; }

		internal override InputEvent XformedBy(Xform xform) {
			var e = (InputEventMouse)MemberwiseClone();
			e.Position = xform.Apply(Position);
			return e;
		}

		internal override Vector2? PointerPosition => Position;
	}

	public class InputEventMouseButton : InputEventMouse {
		public int ButtonIndex { get; set; }
		public bool Pressed { get; set; }
		public bool Doubleclick { get; set; }

		public override bool IsPressed() {
			return Pressed;
		}
	}

	public class InputEventScreenDrag : InputEvent {
		public int Index { get; set; }
		public Vector2 Position { get; set; }
		public Vector2 Relative { get; set; }

		internal override InputEvent XformedBy(Xform xform) {
			var e = (InputEventScreenDrag)MemberwiseClone();
			e.Position = xform.Apply(Position);
			e.Relative = xform.ApplyBasis(Relative);
			return e;
		}

		internal override Vector2? PointerPosition => Position;
	}
}
