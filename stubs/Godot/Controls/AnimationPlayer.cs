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
		[Signal] public delegate void animation_started(string animName);
		[Signal] public delegate void animation_changed(string oldName, string newName);
		[Signal] public delegate void caches_cleared();

		public string AssignedAnimation { get; set; } = string.Empty;

		public string Autoplay { get; set; } = string.Empty;

		public float PlaybackSpeed { get; set; } = 1.0f;

		public float PlaybackDefaultBlendTime { get; set; }

		public AnimationProcessMode PlaybackProcessMode { get; set; } = AnimationProcessMode.Idle;

		public bool PlaybackActive {
			get { return false; }
			set { }
		}

		public string CurrentAnimation {
			get { return string.Empty; }
			set {
				if (string.IsNullOrEmpty(value)) {
					Stop();
				} else {
					Play(value);
				}
			}
		}

		public bool HasAnimation(string name) {
			return false;
		}

		public string[] GetAnimationList() {
			return new string[0];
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

		public void PlayBackwards(string name = "", float customBlend = -1f) {
			Play(name, customBlend, -1, true);
		}

		public void Stop(bool reset = true) {
		}

		public bool IsPlaying() {
			return false;
		}

		public void Seek(float seconds, bool update = false) {
			GD.PushError("AnimationPlayer has no current animation to seek in.");
		}

		public float GetCurrentAnimationPosition() {
			GD.PushError("AnimationPlayer has no current animation.");
			return 0f;
		}
	}
}
