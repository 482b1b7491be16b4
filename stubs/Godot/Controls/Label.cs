// Stand-in for Godot 3's C# API (GodotSharp 3.x): Label.
// A stand-in, not an engine: the text is held, nothing is drawn.
namespace Godot {
	public class Label : Control {
		public enum AlignEnum {
			Left = 0,
			Center = 1,
			Right = 2,
			Fill = 3
		}

		public enum VAlign {
			Top = 0,
			Center = 1,
			Bottom = 2,
			Fill = 3
		}

		private string text = string.Empty;

		public Label() {
			// As in Godot 3, a label lets the mouse through.
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public string Text {
			get { return text; }
			set {
				if (text == value) {
					return;
				}
				text = value ?? string.Empty;
				Update();
			}
		}

		public AlignEnum Align { get; set; } = AlignEnum.Left;

		public bool ClipText { get; set; }
	}
}
