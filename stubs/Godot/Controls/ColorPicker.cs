// Stand-in for Godot 3's C# API (GodotSharp 3.x): ColorPicker and ColorPickerButton.
// A stand-in, not an engine: nothing is drawn. Setting Color from code does not emit
// "color_changed" (as in Godot 3); a change made in the picker (its "color_changed") sets the
// button's colour and the button emits "color_changed". Pressing the button opens the picker's popup.
namespace Godot {
	public class ColorPicker : BoxContainer {
		[Signal] public delegate void color_changed(Color color);

		private Color color = new Color(1, 1, 1, 1);

		/// <summary>As in Godot 3, a picker is a vertical box.</summary>
		public ColorPicker() : base(true) {
		}

		public Color Color {
			get { return color; }
			set {
				color = value;
				if (!EditAlpha) {
					color.a = 1;
				}
			}
		}

		public bool EditAlpha { get; set; } = true;

		public bool HsvMode { get; set; }
	}

	public class ColorPickerButton : Button {
		[Signal] public delegate void color_changed(Color color);
		[Signal] public delegate void popup_closed();
		[Signal] public delegate void picker_created();

		private Color color = new Color(0, 0, 0, 1);
		private bool editAlpha = true;
		private PopupPanel popup;
		private ColorPicker picker;

		public ColorPickerButton() {
			ToggleMode = true;
		}

		public Color Color {
			get { return color; }
			set {
				color = value;
				if (picker != null) {
					picker.Color = value;
				}
				Update();
			}
		}

		public bool EditAlpha {
			get { return editAlpha; }
			set {
				editAlpha = value;
				if (picker != null) {
					picker.EditAlpha = value;
				}
			}
		}

		public ColorPicker GetPicker() {
			UpdatePicker();
			return picker;
		}

		public PopupPanel GetPopup() {
			UpdatePicker();
			return popup;
		}

		internal override void OnEnginePressed() {
			UpdatePicker();
			popup.Popup_();
		}

		private void UpdatePicker() {
			if (picker != null) {
				return;
			}
			popup = new PopupPanel();
			picker = new ColorPicker();
			popup.AddChild(picker);
			AddChild(popup);
			picker.Connect("color_changed", this, nameof(OnPickerColorChanged));
			popup.Connect("popup_hide", this, nameof(OnModalClosed));
			picker.EditAlpha = editAlpha;
			picker.Color = color;
			EmitSignal("picker_created");
		}

		private void OnPickerColorChanged(Color newColor) {
			color = newColor;
			Update();
			EmitSignal("color_changed", color);
		}

		private void OnModalClosed() {
			EmitSignal("popup_closed");
			Pressed = false;
		}
	}
}
