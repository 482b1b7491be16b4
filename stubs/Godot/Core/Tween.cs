// Stand-in for Godot 3's C# API (GodotSharp 3.x): Tween.
// A stand-in, not an engine: interpolations of numbers, Vector2 and Color are advanced by the scene
// tree's frame step (all easing curves are linear here). Signals as in Godot 3: tween_started,
// tween_step, tween_completed (object, key) per interpolation, tween_all_completed in the frame after
// the last one completes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot {
#pragma warning disable CS8981
	/// <summary>
	/// Keeps a list of property or method interpolations that the scene tree's frame step advances
	/// through StepTween once Start has set the tween active, writing each frame's value to its
	/// target and emitting the start, step and completion signals. Every interpolation here is
	/// linear: the transition and ease arguments are accepted and ignored, whereas Godot shapes the
	/// curve with them.
	/// </summary>
	public class Tween : Node {
		public enum TransitionType {
			Linear = 0,
			Sine = 1,
			Quint = 2,
			Quart = 3,
			Quad = 4,
			Expo = 5,
			Elastic = 6,
			Cubic = 7,
			Circ = 8,
			Bounce = 9,
			Back = 10,
		}

		public enum EaseType {
			In = 0,
			Out = 1,
			InOut = 2,
			OutIn = 3,
		}

		[Signal] public delegate void tween_started(Object @object, NodePath key);
		[Signal] public delegate void tween_step(Object @object, NodePath key, float elapsed, Object value);
		[Signal] public delegate void tween_completed(Object @object, NodePath key);
		[Signal] public delegate void tween_all_completed();

		private sealed class Interpolation {
			public Object Target;
			public string Key;
			public bool IsMethod;
			public object Initial;
			public object Final;
			public float Duration;
			public float Delay;
			public float Elapsed;
			public bool Finished;
			public bool Active = true;
		}

		private readonly List<Interpolation> interpolations = new List<Interpolation>();
		private bool active;
		private bool wasStopped;

		public bool Repeat { get; set; }

		public bool InterpolateProperty(Object @object, NodePath property, object initialVal, object finalVal, float duration, TransitionType transType = TransitionType.Linear, EaseType easeType = EaseType.InOut, float delay = 0) {
			if (@object == null || !IsInstanceValid(@object)) {
				GD.PushError("Invalid object provided to Tween.");
				return false;
			}
			string key = property?.ToString() ?? "";
			if (key.StartsWith(":", StringComparison.Ordinal)) {
				key = key.Substring(1);
			}
			if (initialVal == null) {
				initialVal = @object.GetIndexed(key, out _);
			}
			@object.GetIndexed(key, out bool valid);
			if (!valid) {
				GD.PushError($"Tween target object has no property named: {key}.");
				return false;
			}
			return Add(@object, key, false, initialVal, finalVal, duration, delay);
		}

		public bool InterpolateMethod(Object @object, string method, object initialVal, object finalVal, float duration, TransitionType transType = TransitionType.Linear, EaseType easeType = EaseType.InOut, float delay = 0) {
			if (@object == null || !IsInstanceValid(@object)) {
				GD.PushError("Invalid object provided to Tween.");
				return false;
			}
			if (!@object.HasMethod(method)) {
				GD.PushError($"Tween target object has no method named: {method}.");
				return false;
			}
			return Add(@object, method, true, initialVal, finalVal, duration, delay);
		}

		private bool Add(Object target, string key, bool isMethod, object initial, object final, float duration, float delay) {
			initial = Normalize(initial);
			final = Normalize(final);
			if (initial == null || final == null || initial.GetType() != final.GetType()) {
				GD.PushError($"Initial value type '{initial?.GetType().Name ?? "Nil"}' does not match final value type '{final?.GetType().Name ?? "Nil"}'.");
				return false;
			}
			// Only reals (after Normalize), Vector2 and Color are accepted here; Godot 3 also
			// tweens other types such as Vector3, Rect2 and Transform2D, which this stub rejects
			// with an error.
			if (!(initial is double || initial is Vector2 || initial is Color)) {
				GD.PushError($"Tween: values of type '{initial.GetType().Name}' can't be interpolated.");
				return false;
			}
			if (duration <= 0) {
				GD.PushError("Only duration > 0 is accepted.");
				return false;
			}
			interpolations.Add(new Interpolation {
				Target = target,
				Key = key,
				IsMethod = isMethod,
				Initial = initial,
				Final = final,
				Duration = duration,
				Delay = delay,
			});
			return true;
		}

		/// <summary>Numbers are interpolated as reals, as Godot 3 does.</summary>
		private static object Normalize(object value) {
			switch (value) {
				case int i: return (double)i;
				case long l: return (double)l;
				case uint u: return (double)u;
				case float f: return (double)f;
				case double d: return d;
				default: return value;
			}
		}

		public bool Start() {
			if (!IsInsideTree()) {
				GD.PushError("Tween was not added to the SceneTree!");
				return false;
			}
			active = true;
			if (wasStopped) {
				Seek(0);
			}
			wasStopped = false;
			return true;
		}

		public bool IsActive() {
			return active;
		}

		public bool RemoveAll() {
			active = false;
			interpolations.Clear();
			return true;
		}

		public bool Remove(Object @object, string key = "") {
			interpolations.RemoveAll(i => i.Target == @object && (string.IsNullOrEmpty(key) || i.Key == key));
			return true;
		}

		public bool StopAll() {
			active = false;
			wasStopped = true;
			foreach (var i in interpolations) {
				i.Active = false;
			}
			return true;
		}

		private void ResetAll() {
			foreach (var i in interpolations) {
				i.Elapsed = 0;
				i.Finished = false;
			}
		}

		/// <summary>Moves every interpolation to the given time and applies its value there.</summary>
		public bool Seek(float time) {
			foreach (var i in interpolations.ToArray()) {
				i.Elapsed = time;
				if (i.Elapsed < i.Delay) {
					i.Finished = false;
					continue;
				}
				if (i.Elapsed >= i.Delay + i.Duration) {
					i.Elapsed = i.Delay + i.Duration;
					i.Finished = true;
				} else {
					i.Finished = false;
				}
				Apply(i, ValueAt(i));
			}
			return true;
		}

		public float GetRuntime() {
			float runtime = 0;
			foreach (var i in interpolations) {
				runtime = Math.Max(runtime, i.Delay + i.Duration);
			}
			return runtime;
		}

		/// <summary>One frame of the tween, called by the scene tree's step (Godot's internal process).</summary>
		internal void StepTween(float delta) {
			if (!active) {
				return;
			}
			if (Repeat && interpolations.Count > 0 && interpolations.All(i => i.Finished)) {
				ResetAll();
			}
			bool allFinished = true;
			var finishedNow = new List<Interpolation>();
			foreach (var data in interpolations.ToArray()) {
				if (!interpolations.Contains(data)) {
					continue;
				}
				allFinished = allFinished && data.Finished;
				if (!data.Active || data.Finished) {
					continue;
				}
				var target = data.Target;
				if (!IsInstanceValid(target)) {
					continue;
				}
				bool wasDelaying = data.Elapsed <= data.Delay;
				data.Elapsed += delta;
				if (data.Elapsed < data.Delay) {
					continue;
				}
				NodePath key = data.Key;
				if (wasDelaying) {
					Apply(data, data.Initial);
					EmitSignal("tween_started", target, key);
				}
				if (data.Elapsed > data.Delay + data.Duration) {
					data.Elapsed = data.Delay + data.Duration;
					data.Finished = true;
				}
				var value = ValueAt(data);
				Apply(data, value);
				EmitSignal("tween_step", target, key, data.Elapsed, ToSignalValue(value));
				if (data.Finished) {
					Apply(data, data.Final);
					EmitSignal("tween_completed", target, key);
					if (!Repeat) {
						finishedNow.Add(data);
					}
				}
			}
			foreach (var data in finishedNow) {
				interpolations.Remove(data);
			}
			if (allFinished) {
				active = false;
				EmitSignal("tween_all_completed");
			}
		}

		private static object ToSignalValue(object value) {
			return value is double d ? (float)d : value;
		}

		private static object ValueAt(Interpolation i) {
			float t = i.Duration <= 0 ? 1 : Math.Min(1, Math.Max(0, (i.Elapsed - i.Delay) / i.Duration));
			switch (i.Initial) {
				case double a:
					return a + ((double)i.Final - a) * t;
				case Vector2 v:
					var vf = (Vector2)i.Final;
					return new Vector2(v.x + (vf.x - v.x) * t, v.y + (vf.y - v.y) * t);
				case Color c:
					var cf = (Color)i.Final;
					return new Color(c.r + (cf.r - c.r) * t, c.g + (cf.g - c.g) * t, c.b + (cf.b - c.b) * t, c.a + (cf.a - c.a) * t);
				default:
					return i.Final;
			}
		}

		private void Apply(Interpolation i, object value) {
			var target = i.Target;
			if (!IsInstanceValid(target)) {
				return;
			}
			try {
				if (i.IsMethod) {
					ScriptReflection.Invoke(target, i.Key, new[] { ToSignalValue(value) }, out var error);
					if (error != null) {
						GD.PushError($"Tween: error calling method '{i.Key}': {error}.");
					}
				} else if (!target.SetIndexed(i.Key, value)) {
					GD.PushError($"Tween: can't set property '{i.Key}'.");
				}
			} catch (Exception e) {
				GD.ReportException(e, $"Tween step of {target.GetType().Name}.{i.Key}");
			}
		}
	}
#pragma warning restore CS8981
}
