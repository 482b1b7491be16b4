using Newtonsoft.Json;

namespace ColorMatch.Data
{
	/// <summary>
	/// The record of a solved puzzle.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class PuzzleCompletedState
	{
		[JsonProperty]
		public uint Moves { get; private set; }

		/// <summary>
		/// Time taken, in seconds.
		/// </summary>
		[JsonProperty]
		public uint Duration { get; private set; }

		public PuzzleCompletedState(uint moves, uint duration)
		{
			Moves = moves;
			Duration = duration;
		}
	}
}
