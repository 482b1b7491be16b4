/*
 * Models a chapter as an icon kind, an ordered puzzle list and an optional unlock value,
 * serialized through Json.NET opt-in properties. The constructor builds a puzzle-to-position map
 * once, which GetPuzzleIndexWithinChapter reads, so it reflects the list as passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ColorMatch {
	/// <summary>
	/// A group of puzzles shown together, with an icon and an optional unlock condition.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class ChapterDefinition : Godot.Object {
		public enum ChapterGroupIcon {
			Rect,
			Hex,
		}

		protected Dictionary<PuzzleDefinition, int> puzzleToIndexMap;

		[JsonProperty] public ChapterGroupIcon Icon { get; private set; }
		[JsonProperty] public IList<PuzzleDefinition> Puzzles { get; protected set; }
		[JsonProperty] public int? UnlockAfter { get; protected set; }

		public ChapterDefinition(ChapterGroupIcon icon, IList<PuzzleDefinition> puzzles) {
			Icon = icon;
			Puzzles = puzzles;
			UnlockAfter = default;
			// Puzzles [A, B] map A to 0 and B to 1; a duplicate puzzle makes ToDictionary throw.
			puzzleToIndexMap = Puzzles.Select((p, idx) => new { p, idx }).ToDictionary(a => a.p, a => a.idx);
		}

		public int GetPuzzleIndexWithinChapter(PuzzleDefinition def) {
			// A puzzle from another chapter throws rather than returning -1.
			if (!puzzleToIndexMap.TryGetValue(def, out var index)) {
				throw new System.ArgumentOutOfRangeException(nameof(def), $"Puzzle with Id {def.Id} was not found in this chapter");
			}
			return index;
		}

		/// <summary>
		/// Json.NET's ShouldSerialize convention leaves UnlockAfter out of the output while it is
		/// null.
		/// </summary>
		public bool ShouldSerializeUnlockAfter() {
			return UnlockAfter.HasValue;
		}
	}
}
