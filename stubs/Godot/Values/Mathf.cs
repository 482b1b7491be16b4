// Stand-in for Godot 3's C# API (GodotSharp 3.x): Godot.Mathf.
// This is a plain stand-in, not an engine: single-precision maths as Godot 3's Mathf does it.
using System;

namespace Godot {
	/// <summary>
	/// Single-precision helpers that either work directly on floats or call System.Math and cast
	/// the result back to float. Round and RoundToInt use Math.Round's default half-to-even rule,
	/// so 2.5 gives 2. Godot 3's Mathf also has members such as Atan2, Tan and Stepify, which this
	/// class lacks.
	/// </summary>
	public static class Mathf {
		public const float Pi = (float)Math.PI;
		public const float Inf = float.PositiveInfinity;
		public const float NaN = float.NaN;
		public const float E = (float)Math.E;
		public const float Epsilon = 1e-06f;

		private const float Deg2RadConst = (float)(Math.PI / 180.0);
		private const float Rad2DegConst = (float)(180.0 / Math.PI);

		public static int Abs(int s) {
			return Math.Abs(s);
		}

		public static float Abs(float s) {
			return Math.Abs(s);
		}

		public static float Ceil(float s) {
			return (float)Math.Ceiling(s);
		}

		public static int Clamp(int value, int min, int max) {
			return value < min ? min : value > max ? max : value;
		}

		public static float Clamp(float value, float min, float max) {
			return value < min ? min : value > max ? max : value;
		}

		public static float Cos(float s) {
			return (float)Math.Cos(s);
		}

		public static float Deg2Rad(float deg) {
			return deg * Deg2RadConst;
		}

		public static float Exp(float s) {
			return (float)Math.Exp(s);
		}

		public static float Floor(float s) {
			return (float)Math.Floor(s);
		}

		public static int FloorToInt(float s) {
			return (int)Math.Floor(s);
		}

		public static bool IsEqualApprox(float a, float b) {
			if (a == b) {
				return true;
			}
			float tolerance = Epsilon * Abs(a);
			if (tolerance < Epsilon) {
				tolerance = Epsilon;
			}
			return Abs(a - b) < tolerance;
		}

		public static bool IsZeroApprox(float s) {
			return Abs(s) < Epsilon;
		}

		public static bool IsNaN(float s) {
			return float.IsNaN(s);
		}

		public static float Lerp(float from, float to, float weight) {
			return from + (to - from) * weight;
		}

		public static float Log(float s) {
			return (float)Math.Log(s);
		}

		public static int Max(int a, int b) {
			return a > b ? a : b;
		}

		public static float Max(float a, float b) {
			return a > b ? a : b;
		}

		public static int Min(int a, int b) {
			return a < b ? a : b;
		}

		public static float Min(float a, float b) {
			return a < b ? a : b;
		}

		public static float MoveToward(float from, float to, float delta) {
			return Abs(to - from) <= delta ? to : from + Sign(to - from) * delta;
		}

		public static float PosMod(float a, float b) {
			float c = a % b;
			if ((c < 0 && b > 0) || (c > 0 && b < 0)) {
				c += b;
			}
			return c;
		}

		public static int PosMod(int a, int b) {
			int c = a % b;
			if ((c < 0 && b > 0) || (c > 0 && b < 0)) {
				c += b;
			}
			return c;
		}

		public static float Pow(float x, float y) {
			return (float)Math.Pow(x, y);
		}

		public static float Round(float s) {
			return (float)Math.Round(s);
		}

		public static int RoundToInt(float s) {
			return (int)Math.Round(s);
		}

		public static int Sign(int s) {
			return s < 0 ? -1 : s > 0 ? 1 : 0;
		}

		public static int Sign(float s) {
			return s < 0 ? -1 : s > 0 ? 1 : 0;
		}

		public static float Sin(float s) {
			return (float)Math.Sin(s);
		}

		public static float Sqrt(float s) {
			return (float)Math.Sqrt(s);
		}
	}
}
