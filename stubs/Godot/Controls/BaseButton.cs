// Stand-in for Godot 3's C# API (GodotSharp 3.x): BaseButton, Button and ToolButton.
// A stand-in, not an engine: nothing is drawn. A left mouse button pressed and released on the
// button (through _GuiInput, as the input stand-in delivers it) presses it as Godot 3 does:
// "pressed" on release (and "toggled" first in toggle mode), "button_down" / "button_up".
using System;

namespace Godot {
	public class BaseButton : Control {
		public enum ActionModeEnum {
			ButtonPress = 0,
			ButtonRelease = 1
		}

		public enum DrawMode {
			Normal = 0,
			Pressed = 1,
			Hover = 2,
			Disabled = 3,
			HoverPressed = 4
		}

		[Signal] public delegate void pressed();
		[Signal] public delegate void toggled(bool buttonPressed);
		[Signal] public delegate void button_down();
		[Signal] public delegate void button_up();

		private bool disabled;
		private bool toggleMode;
		private bool statusPressed;
		private bool pressAttempt;
		private bool pressingInside;
		private bool hovering;

		public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.ButtonRelease;

		/// <summary>Mouse buttons that press the button (bit n-1 for button n; the left one by default).</summary>
		public int ButtonMask { get; set; } = 1;

		public bool KeepPressedOutside { get; set; }

		public bool Disabled {
			get { return disabled; }
			set {
				if (disabled == value) {
					return;
				}
				disabled = value;
				if (value) {
					if (!toggleMode) {
						statusPressed = false;
					}
					pressAttempt = false;
					pressingInside = false;
				}
				Update();
			}
		}

		public bool ToggleMode {
			get { return toggleMode; }
			set {
				// As in Godot: leaving toggle mode unpresses the button.
				if (!value) {
					Pressed = false;
				}
				toggleMode = value;
			}
		}

		/// <summary>As in Godot 3: the toggled state in toggle mode (set only then), else whether a press is under way.</summary>
		public bool Pressed {
			get { return toggleMode ? statusPressed : pressAttempt; }
			set {
				if (!toggleMode) {
					return;
				}
				if (statusPressed == value) {
					return;
				}
				statusPressed = value;
				OnToggled(statusPressed);
				Update();
			}
		}

		public bool IsPressed() {
			return Pressed;
		}

		public DrawMode GetDrawMode() {
			if (disabled) {
				return DrawMode.Disabled;
			}
			if (!pressAttempt && hovering) {
				return statusPressed ? DrawMode.HoverPressed : DrawMode.Hover;
			}
			bool pressing;
			if (pressAttempt) {
				pressing = pressingInside || KeepPressedOutside;
				if (statusPressed) {
					pressing = !pressing;
				}
			} else {
				pressing = statusPressed;
			}
			return pressing ? DrawMode.Pressed : DrawMode.Normal;
		}

		/// <summary>Called when the button is pressed, before the "pressed" signal (scripts override it).</summary>
		public virtual void _Pressed() {
		}

		/// <summary>Called when the button is toggled, before the "toggled" signal (scripts override it).</summary>
		public virtual void _Toggled(bool buttonPressed) {
		}

		/// <summary>The engine's own reaction to a press (ColorPickerButton opens its popup here).</summary>
		internal virtual void OnEnginePressed() {
		}

		public override void _GuiInput(InputEvent @event) {
			HandleButtonInput(@event);
			base._GuiInput(@event);
		}

		internal void HandleButtonInput(InputEvent @event) {
			if (@event == null || disabled) {
				return;
			}
			if (@event is InputEventMouseButton mouseButton) {
				// An event made without a button index counts as the left button.
				int index = mouseButton.ButtonIndex <= 0 ? 1 : mouseButton.ButtonIndex;
				if (((1 << (index - 1)) & ButtonMask) == 0) {
					return;
				}
				OnActionEvent(mouseButton.Pressed, mouseButton.Position);
			}
		}

		private void OnActionEvent(bool isPressed, Vector2 position) {
			if (isPressed) {
				pressAttempt = true;
				pressingInside = true;
				EmitSignal("button_down");
			}

			if (pressAttempt && pressingInside) {
				bool fire = (isPressed && ActionMode == ActionModeEnum.ButtonPress) ||
					(!isPressed && ActionMode == ActionModeEnum.ButtonRelease);
				if (fire) {
					if (toggleMode) {
						if (ActionMode == ActionModeEnum.ButtonPress) {
							pressAttempt = false;
							pressingInside = false;
						}
						statusPressed = !statusPressed;
						OnToggled(statusPressed);
					}
					OnPressed();
				}
			}

			if (!isPressed) {
				if (!new Rect2(Vector2.Zero, RectSize).HasPoint(position)) {
					hovering = false;
				}
				pressAttempt = false;
				pressingInside = false;
				EmitSignal("button_up");
			}
			Update();
		}

		private void OnPressed() {
			_Pressed();
			OnEnginePressed();
			EmitSignal("pressed");
		}

		private void OnToggled(bool value) {
			_Toggled(value);
			EmitSignal("toggled", value);
		}
	}

	public class Button : BaseButton {
		public enum TextAlign {
			Left = 0,
			Center = 1,
			Right = 2
		}

		public string Text { get; set; } = string.Empty;

		public bool Flat { get; set; }

		public bool ClipText { get; set; }

		public TextAlign Align { get; set; } = TextAlign.Center;
	}

	/// <summary>A flat Button (Godot 3's ToolButton).</summary>
	public class ToolButton : Button {
		public ToolButton() {
			Flat = true;
		}
	}
}
