using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ColorMatch.Util;
using Godot;
using Newtonsoft.Json;

namespace ColorMatch {
	/// <summary>
	/// Puzzle configuration. Controls all inputs throughout a puzzle and
	/// is referenced by PuzzleGenerator and GameArea to control puzzle behavior.
	/// Read from definition files at startup and when a puzzle is triggered
	/// and passed around thereafter.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Needs to match json.")]
	public class PuzzleDefinition : Godot.Object {
		/// <summary>
		/// One static lock is shared by every instance, so hash reads and invalidations across all
		/// puzzles are serialized.
		/// </summary>
		private static object HashLock = new object();
		public enum LayoutAlgorithm {
			Rect,
			Hex,
		}

		/// <summary>
		/// Properties are assigned before the null checks so that Id can appear in the error
		/// messages. PopulatePinnedMap also needs Width and Height.
		/// </summary>
		public PuzzleDefinition(int id, LayoutAlgorithm layout, int width, int height, IList<Color> colorPoints, IEnumerable<Point> pinnedIndexes) {
			this.Id = id;
			this.Layout = layout;
			this.Width = width;
			this.Height = height;
			this.ColorPoints = colorPoints;
			this.PinnedIndexes = pinnedIndexes;

			if (pinnedIndexes == null) {
				throw new ArgumentException($"{nameof(pinnedIndexes)} must not be null ({nameof(PuzzleDefinition)} Id: {Id})");
			}

			if (colorPoints == null) {
				throw new ArgumentException($"{nameof(colorPoints)} must not be null ({nameof(PuzzleDefinition)} Id: {Id})");
			}

			PopulatePinnedMap();
		}

		protected void PopulatePinnedMap() {
			// Pins must fall within 0..Width-1 and 0..Height-1 and must not repeat. For example,
			// with Width 9, x may be 0 to 8.
			pinnedMap = new bool[Width, Height];

			foreach (var pin in PinnedIndexes) {
				if (pin.x < 0 || pin.x >= Width || pin.y < 0 || pin.y >= Height) {
					throw new InvalidDataException($"{nameof(PuzzleDefinition)} (Id: {Id}) out of bounds pinned at ({pin.x}, {pin.y}). Bounds {Width}x{Height}.");
				}

				if (pinnedMap[pin.x, pin.y]) {
					throw new InvalidDataException($"{nameof(PuzzleDefinition)} (Id: {Id}) has duplicate pinned at ({pin.x}, {pin.y})");
				}

				pinnedMap[pin.x, pin.y] = true;
			}
		}

		// Use with caution - for speed, internally pinnedMap is used, but this JSON form will be out of date after generation.
		// Used just for serialization.
		[JsonProperty(PropertyName = "pinned")] public IEnumerable<Point> PinnedIndexes { get; protected set; }
		/// <summary>
		/// Bounds are checked so that callers get a message naming the puzzle rather than a bare
		/// array index error.
		/// </summary>
		public bool IsPinned(int x, int y) {
			if (x < 0 || x >= Width || y < 0 || y >= Height) {
				throw new ArgumentOutOfRangeException($"Invalid coordinate {x},{y} given for defintion {Id}, bounds {Width}x{Height}");
			}

			return pinnedMap[x, y];
		}
		bool[,] pinnedMap;
		[JsonProperty] public int Id { get; protected set; }
		[JsonProperty] public LayoutAlgorithm Layout { get; protected set; }
		[JsonProperty] public int Width { get; protected set; }
		[JsonProperty] public int Height { get; protected set; }
		[JsonProperty(PropertyName = "colors")] public IList<Color> ColorPoints { get; protected set; }

		int? ordinal;
		// This is populated when loading the chapter definition, since they are inserted into the order that they
		// are defined on the disk. We probably want some really good tooling to re-arrange them :).
		// Re-setting the ordinal seems dangerous - need to enforce that it's only setable one, but don't want
		// to dictate heavy ordinaling/deser/index structure. Manager sets, definition can use if needed.
		public int Ordinal {
			get {
				// Reading the ordinal before it is set throws InvalidOperationException from
				// Nullable.Value.
				return ordinal.Value;
			}
			set {
				// The ordinal can be written only once. A second assignment throws.
				if (ordinal.HasValue) {
					throw new InvalidOperationException($"Ordinal has already been set on puzzle (id: {Id})");
				}
				ordinal = value;
			}
		}

		public override string ToString() {
			return $"{nameof(PuzzleDefinition)} (Id: {Id}, Layout: {Layout}, Size: {Width}x{Height}, ColorPoints: {ColorPoints.Count}, Pinned: {PinnedIndexes.Count()}";
		}

		/// <summary>
		/// Subclasses call this after changing fields, so the next Hash read recomputes the value.
		/// </summary>
		protected void InvalidateHash() {
			lock (HashLock) {
				calculatedHash = null;
			}
		}

		string calculatedHash;
		/// <summary>
		/// Returns a hex hash for this puzzle that can be used to uniquely identify it.
		/// </summary>
		/// <value>The hash.</value>
		public string Hash {
			get {
				lock (HashLock) {
					if (calculatedHash == null) {
						// Pins are sorted by x, then y, so their order in the file does not change
						// the hash, but the order of the colors does. ToHtml(false) leaves alpha
						// out. For example, Id 3, Rect, 4x5, pins (3,4),(0,0) gives
						// "3:Rect:4x5:<colors>:0,0,3,4".
						var str = $"{Id}:{Layout}:{Width}x{Height}:{string.Join(",", ColorPoints.Select(c => c.ToHtml(false)))}:{string.Join(",", PinnedIndexes.OrderBy(p => p.x).ThenBy(p => p.y).Select(p => $"{p.x},{p.y}"))}";
						using (var md5 = MD5.Create()) {
							var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(str));
							var sb = new StringBuilder();
							// Each of the 16 MD5 bytes becomes two lowercase hex digits, giving 32
							// characters.
							for (var i = 0; i < hashBytes.Length; i++) {
								sb.Append(hashBytes[i].ToString("x2"));
							}
							calculatedHash = sb.ToString();
						}
					}
				}
				return calculatedHash;
			}
		}
	}
}
