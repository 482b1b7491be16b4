// Stand-in for Godot 3's C# API (GodotSharp 3.x): StyleBox and StyleBoxFlat.
// A stand-in, not an engine: plain holders of their values; nothing is drawn.
namespace Godot {
	public class StyleBox : Resource {
	}

	public class StyleBoxFlat : StyleBox {
		public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f, 1f);

		public bool DrawCenter { get; set; } = true;
	}
}
