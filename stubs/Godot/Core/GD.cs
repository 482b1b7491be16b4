// Stand-in for Godot 3's C# API (GodotSharp 3.x): GD, the printing and math helpers.
// A stand-in, not an engine: no rendering, audio or physics. Every line printed is also kept in
// memory (GD.LogLines) so that a start program and tests can read what the engine printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot {
	public static class GD {
		private static readonly List<string> log = new List<string>();

		/// <summary>Stand-in hook: every line printed so far (Print, PrintErr, PushWarning, PushError, engine errors).</summary>
		public static IReadOnlyList<string> LogLines {
			get {
				lock (log) {
					return log.ToArray();
				}
			}
		}

		/// <summary>Stand-in hook: forgets the lines printed so far.</summary>
		public static void ClearLog() {
			lock (log) {
				log.Clear();
			}
		}

		private static void Write(string line, bool error) {
			lock (log) {
				log.Add(line);
			}
			Console.Out.WriteLine(line);
		}

		public static void Print(params object[] what) {
			Write(Join(what), false);
		}

		public static void PrintErr(params object[] what) {
			Write(Join(what), true);
		}

		public static void PushError(string message) {
			Write("ERROR: " + message, true);
		}

		public static void PushWarning(string message) {
			Write("WARNING: " + message, true);
		}

		public static float Db2Linear(float db) {
			return (float)Math.Exp(db * 0.11512925464970228420089957273422);
		}

		public static float Linear2Db(float linear) {
			return (float)(Math.Log(linear) * 8.6858896380650365530225783783321);
		}

		private static string Join(object[] what) {
			if (what == null) {
				return "Null";
			}
			return string.Concat(what.Select(o => o == null ? "Null" : o.ToString()));
		}

		/// <summary>Prints an exception thrown by a callback the engine made, and lets the engine go on.</summary>
		internal static void ReportException(Exception e, string context) {
			while (e is TargetInvocationException && e.InnerException != null) {
				e = e.InnerException;
			}
			PushError($"Unhandled exception in {context}: {e}");
		}
	}
}
