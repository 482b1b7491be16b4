// Stand-in for Godot 3's C# API (GodotSharp 3.x): LineEdit.
// A stand-in, not an engine: the text is held, nothing is drawn. As in Godot 3, setting Text
// from code does not emit "text_changed".
namespace Godot {
	public class LineEdit : Control {
		[Signal] public delegate void text_changed(string newText);

		private string text = string.Empty;

		public string Text {
			get { return text; }
			set {
				value = value ?? string.Empty;
				if (MaxLength > 0 && value.Length > MaxLength) {
					value = value.Substring(0, MaxLength);
				}
				text = value;
				Update();
			}
		}

		public bool Editable { get; set; } = true;

		public int MaxLength { get; set; }

		public string PlaceholderText { get; set; } = string.Empty;
	}
}
