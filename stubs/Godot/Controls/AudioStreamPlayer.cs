// Stand-in for Godot 3's C# API (GodotSharp 3.x): AudioStreamPlayer and AudioStream.
// A stand-in, not an engine: no sound is made. Play() marks the player as playing (from the given
// position) until Stop(); the volume, bus and pause state are held as set.
namespace Godot {
	public class AudioStream : Resource {
		public virtual float GetLength() {
			return 0f;
		}
	}

	public class AudioStreamPlayer : Node {
		public enum MixTargetEnum {
			Stereo = 0,
			Surround = 1,
			Center = 2
		}

		[Signal] public delegate void finished();

		private float playbackPosition;

		public AudioStream Stream { get; set; }

		public float VolumeDb { get; set; }

		public bool Autoplay { get; set; }

		public bool StreamPaused { get; set; }

		public string Bus { get; set; } = "Master";

		public bool Playing { get; private set; }

		public void Play(float fromPosition = 0.0f) {
			playbackPosition = fromPosition;
			Playing = true;
		}

		public void Stop() {
			Playing = false;
			playbackPosition = 0f;
		}

		public void Seek(float toPosition) {
			if (Playing) {
				playbackPosition = toPosition;
			}
		}

		public bool IsPlaying() {
			return Playing;
		}
	}
}
