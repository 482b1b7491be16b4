/*
 * Holds the five audio players the match area uses for shuffle, restart, press, release and pinned
 * events, each bound by attribute to a same-named child of the attributed scene.
 */
using ColorMatch.Util;
using Godot;

namespace ColorMatch.Game
{
    [PackedScene("res://Game/MatchAreaSounds.tscn")]
    public class MatchAreaSounds : Node
    {
        [Node("Shuffle")]
        public AudioStreamPlayer Shuffle { get; private set; }

        [Node("Restart")]
        public AudioStreamPlayer Restart { get; private set; }

        [Node("Press")]
        public AudioStreamPlayer Press { get; private set; }

        [Node("Release")]
        public AudioStreamPlayer Release { get; private set; }

        [Node("Pinned")]
        public AudioStreamPlayer Pinned { get; private set; }

        public MatchAreaSounds() { }

        public void Init()
        {
        }
    }
}
