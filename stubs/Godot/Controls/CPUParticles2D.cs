// Stand-in for Godot 3's C# API (GodotSharp 3.x): CPUParticles2D.
// A stand-in, not an engine: no particles are simulated or drawn; the settings are held.
namespace Godot {
	public class CPUParticles2D : Node2D {
		// As in Godot 3, CPU particles emit from the start.
		public bool Emitting { get; set; } = true;

		public int Amount { get; set; } = 8;

		public float Lifetime { get; set; } = 1.0f;

		public void Restart() {
			Emitting = true;
		}
	}
}
