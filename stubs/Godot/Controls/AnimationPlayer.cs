// Stand-in for Godot 3's C# API (GodotSharp 3.x): AnimationPlayer.
// A stand-in, not an engine: no animation resources exist here (they would come from scene files),
// so, as in Godot, playing an animation the player does not have prints an error and nothing plays.
namespace Godot {
	public class AnimationPlayer : Node {
		public enum AnimationProcessMode {
			Physics = 0,
			Idle = 1,
			Manual = 2
		}

		[Signal] public delegate void animation_finished(string animName);

		public string AssignedAnimation { get; set; } = string.Empty;

		public string Autoplay { get; set; } = string.Empty;

		public bool HasAnimation(string name) {
			return false;
		}

		public void Play(string name = "", float customBlend = -1f, float customSpeed = 1.0f, bool fromEnd = false) {
			if (string.IsNullOrEmpty(name)) {
				name = AssignedAnimation;
			}
			if (!HasAnimation(name)) {
				GD.PushError($"Animation not found: {name}.");
				return;
			}
		}

		public void Stop(bool reset = true) {
		}

		public bool IsPlaying() {
			return false;
		}

		public void Seek(float seconds, bool update = false) {
			GD.PushError("AnimationPlayer has no current animation to seek in.");
		}
	}
}
