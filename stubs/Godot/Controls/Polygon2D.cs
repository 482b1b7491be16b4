// Stand-in for Godot 3's C# API (GodotSharp 3.x): Polygon2D.
// A stand-in, not an engine: the polygon and its colour are held, nothing is drawn.
namespace Godot {
	public class Polygon2D : Node2D {
		private Vector2[] polygon = new Vector2[0];

		public Vector2[] Polygon {
			get { return (Vector2[])polygon.Clone(); }
			set {
				polygon = value == null ? new Vector2[0] : (Vector2[])value.Clone();
				Update();
			}
		}

		public Color Color { get; set; } = new Color(1, 1, 1, 1);
	}
}
