// Stand-in for Godot 3's C# API (GodotSharp 3.x): Godot.NodePath.
// This is a plain stand-in, not an engine: a parsed path "a/b/c:prop:sub" (names, then sub-names).
using System;
using System.Collections.Generic;

namespace Godot {
	/// <summary>
	/// Splits the path into slash-separated names and colon sub-names, skipping empty parts.
	/// </summary>
	public sealed class NodePath : IDisposable {
		private readonly string path;
		private readonly string[] names;
		private readonly string[] subNames;

		public NodePath() : this(string.Empty) {
		}

		public NodePath(string path) {
			this.path = path ?? string.Empty;

			string nodePart = this.path;
			var subs = new List<string>();
			int colon = this.path.IndexOf(':');
			if (colon >= 0) {
				nodePart = this.path.Substring(0, colon);
				foreach (var s in this.path.Substring(colon + 1).Split(':')) {
					if (s.Length > 0) {
						subs.Add(s);
					}
				}
			}
			var nameList = new List<string>();
			foreach (var n in nodePart.Split('/')) {
				if (n.Length > 0) {
					nameList.Add(n);
				}
			}
			names = nameList.ToArray();
			subNames = subs.ToArray();
		}

		public static implicit operator NodePath(string from) {
			return new NodePath(from);
		}

		public static implicit operator string(NodePath from) {
			return from?.path;
		}

		public override string ToString() {
			return path;
		}

		public string GetName(int idx) {
			return names[idx];
		}

		/// <summary>
		/// Empty here, while Godot's NodePath frees its native engine object.
		/// </summary>
		public void Dispose() {
		}
	}
}
