// Stand-in for Godot 3's C# API (GodotSharp 3.x): NinePatchRect.
// A stand-in, not an engine: the patch margins are held, nothing is drawn.
namespace Godot {
	public class NinePatchRect : Control {
		public NinePatchRect() {
			// As in Godot 3, a nine-patch lets the mouse through.
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public int PatchMarginLeft { get; set; }

		public int PatchMarginTop { get; set; }

		public int PatchMarginRight { get; set; }

		public int PatchMarginBottom { get; set; }

		public bool DrawCenter { get; set; } = true;
	}
}
