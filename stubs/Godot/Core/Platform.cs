// Stand-in for Godot 3's C# API (GodotSharp 3.x): OS, Engine, AudioServer, TranslationServer.
// A stand-in, not an engine: no window, no audio output. The OS's clock is the simulated time of
// SceneTree.Step; its name is "X11" unless a test sets OS.SimulatedName; singletons exist only when a
// test registers them (Engine.RegisterSingleton).
using System;
using System.Collections.Generic;

namespace Godot {
	public static class OS {
		private static double ticksUsec;

		/// <summary>Stand-in hook: what GetName() returns ("X11", Godot 3's name for Linux, unless a test sets e.g. "Android").</summary>
		public static string SimulatedName { get; set; } = "X11";

		public static string GetName() {
			return SimulatedName;
		}

		public static bool KeepScreenOn { get; set; } = true;

		/// <summary>The window's size (the root viewport's when a scene tree is made): 750x1334 unless set.</summary>
		public static Vector2 WindowSize { get; set; } = new Vector2(750, 1334);

		public static Vector2 GetScreenSize(int screen = -1) {
			return WindowSize;
		}

		public static Rect2 GetWindowSafeArea() {
			return new Rect2(new Vector2(0, 0), WindowSize);
		}

		/// <summary>The locale from the environment's LANG, without its character set, as Godot 3 on Linux.</summary>
		public static string GetLocale() {
			var lang = Environment.GetEnvironmentVariable("LANG");
			int dot = lang?.IndexOf('.') ?? -1;
			lang = dot >= 0 ? lang.Substring(0, dot) : lang;
			// Unset, or the C/POSIX locale, which names no language (a device always has one): "en".
			return lang == null || lang == "C" || lang == "POSIX" ? "en" : lang;
		}

		/// <summary>Nothing is opened here: the request is printed.</summary>
		public static Error ShellOpen(string uri) {
			GD.Print($"OS.ShellOpen: {uri}");
			return Error.Ok;
		}

		/// <summary>Milliseconds of simulated time (advanced by SceneTree.Step).</summary>
		public static ulong GetTicksMsec() {
			return (ulong)(ticksUsec / 1000);
		}

		internal static void AdvanceClock(float seconds) {
			ticksUsec += seconds * 1000000.0;
		}
	}

	public static class Engine {
		private static readonly Dictionary<string, Object> singletons = new Dictionary<string, Object>();

		public static bool EditorHint { get; set; }

		public static bool HasSingleton(string name) {
			return singletons.ContainsKey(name);
		}

		public static Object GetSingleton(string name) {
			if (!singletons.TryGetValue(name, out var singleton)) {
				GD.PushError($"Failed to retrieve non-existent singleton '{name}'.");
				return null;
			}
			return singleton;
		}

		/// <summary>Stand-in hook: makes a singleton (such as an Android plugin) available to HasSingleton/GetSingleton; null removes it.</summary>
		public static void RegisterSingleton(string name, Object singleton) {
			if (singleton == null) {
				singletons.Remove(name);
			} else {
				singletons[name] = singleton;
			}
		}
	}

	/// <summary>The audio buses of the project's bus layout (Master, Music, Sounds); nothing is heard.</summary>
	public static class AudioServer {
		private sealed class Bus {
			public string Name;
			public bool Mute;
		}

		private static readonly List<Bus> buses = new List<Bus> {
			new Bus { Name = "Master" },
			new Bus { Name = "Music" },
			new Bus { Name = "Sounds" },
		};

		public static int GetBusIndex(string busName) {
			return buses.FindIndex(b => b.Name == busName);
		}

		public static void SetBusMute(int busIdx, bool enable) {
			if (Check(busIdx)) {
				buses[busIdx].Mute = enable;
			}
		}

		public static bool IsBusMute(int busIdx) {
			return Check(busIdx) && buses[busIdx].Mute;
		}

		private static bool Check(int busIdx) {
			if (busIdx < 0 || busIdx >= buses.Count) {
				GD.PushError($"Index p_bus = {busIdx} is out of bounds (buses.size() = {buses.Count}).");
				return false;
			}
			return true;
		}
	}

	public static class TranslationServer {
		private static string locale;

		public static string GetLocale() {
			return locale ?? OS.GetLocale();
		}

		/// <summary>Sets the locale; the tree's nodes get NotificationTranslationChanged, as in Godot.</summary>
		public static void SetLocale(string newLocale) {
			locale = newLocale;
			SceneTree.Current?.Notification(MainLoop.NotificationTranslationChanged);
		}
	}
}
