using ColorMatch.Util;
using Newtonsoft.Json;

namespace ColorMatch.Data
{
	/// <summary>
	/// The state of a puzzle in progress: where each tile is, how many moves were made and how long it took.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class MatchAreaProgressState
	{
		/// <summary>
		/// The hash of the puzzle definition the state was saved for.
		/// </summary>
		[JsonProperty]
		public string PuzzleHash { get; private set; }

		/// <summary>
		/// For the tile at [x, y], the position it belongs in.
		/// </summary>
		[JsonProperty]
		public Point?[,] Positions { get; private set; }

		[JsonProperty]
		public uint Moves { get; private set; }

		/// <summary>
		/// Time played, in seconds.
		/// </summary>
		[JsonProperty]
		public uint Duration { get; private set; }

		public MatchAreaProgressState(PuzzleDefinition def, Point?[,] positions, uint moves, uint durationSeconds)
		{
			PuzzleHash = def.Hash;
			Positions = positions;
			Moves = moves;
			Duration = durationSeconds;
		}

		[JsonConstructor]
		private MatchAreaProgressState()
		{
		}
	}
}
