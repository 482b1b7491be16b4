// Stand-in for Godot 3's C# API (GodotSharp 3.x): Godot.Vector2.
// This is a plain stand-in, not an engine: the real single-precision maths of Godot 3's Vector2.
using System;

namespace Godot {
	/// <summary>
	/// A value struct whose arithmetic, comparisons, hashing and formatting follow Godot 3's
	/// Vector2 formulas, with &lt; and &gt; ordering by x first and then by y. Godot 3's Vector2
	/// also has the Up and Down constants and methods such as Angle, Rotated and Slide, which this
	/// struct lacks.
	/// </summary>
	[Serializable]
	public struct Vector2 : IEquatable<Vector2> {
		public float x;
		public float y;

		public Vector2(float x, float y) {
			this.x = x;
			this.y = y;
		}

		public Vector2(Vector2 v) {
			x = v.x;
			y = v.y;
		}

		public float this[int index] {
			get {
				switch (index) {
					case 0: return x;
					case 1: return y;
					default: throw new IndexOutOfRangeException();
				}
			}
			set {
				switch (index) {
					case 0: x = value; return;
					case 1: y = value; return;
					default: throw new IndexOutOfRangeException();
				}
			}
		}

		public static Vector2 Zero { get { return new Vector2(0, 0); } }
		public static Vector2 One { get { return new Vector2(1, 1); } }
		public static Vector2 Inf { get { return new Vector2(Mathf.Inf, Mathf.Inf); } }
		public static Vector2 Right { get { return new Vector2(1, 0); } }
		public static Vector2 Left { get { return new Vector2(-1, 0); } }

		public Vector2 Abs() {
			return new Vector2(Mathf.Abs(x), Mathf.Abs(y));
		}

		public Vector2 Ceil() {
			return new Vector2(Mathf.Ceil(x), Mathf.Ceil(y));
		}

		public float Cross(Vector2 b) {
			return x * b.y - y * b.x;
		}

		public float DistanceSquaredTo(Vector2 to) {
			return (x - to.x) * (x - to.x) + (y - to.y) * (y - to.y);
		}

		public float DistanceTo(Vector2 to) {
			return Mathf.Sqrt(DistanceSquaredTo(to));
		}

		public float Dot(Vector2 with) {
			return x * with.x + y * with.y;
		}

		public Vector2 Floor() {
			return new Vector2(Mathf.Floor(x), Mathf.Floor(y));
		}

		public float Length() {
			return Mathf.Sqrt(x * x + y * y);
		}

		public float LengthSquared() {
			return x * x + y * y;
		}

		public Vector2 LinearInterpolate(Vector2 b, float weight) {
			return new Vector2(Mathf.Lerp(x, b.x, weight), Mathf.Lerp(y, b.y, weight));
		}

		public Vector2 MoveToward(Vector2 to, float delta) {
			Vector2 v = this;
			Vector2 vd = to - v;
			float len = vd.Length();
			return len <= delta || len < Mathf.Epsilon ? to : v + vd / len * delta;
		}

		public Vector2 Normalized() {
			Vector2 v = this;
			float l = Length();
			if (l == 0) {
				v.x = v.y = 0f;
			} else {
				v.x /= l;
				v.y /= l;
			}
			return v;
		}

		public Vector2 PosMod(float mod) {
			return new Vector2(Mathf.PosMod(x, mod), Mathf.PosMod(y, mod));
		}

		public Vector2 Reflect(Vector2 n) {
			return 2 * Dot(n) * n - this;
		}

		public Vector2 Bounce(Vector2 n) {
			return -Reflect(n);
		}

		public Vector2 Round() {
			return new Vector2(Mathf.Round(x), Mathf.Round(y));
		}

		public Vector2 Sign() {
			return new Vector2(Mathf.Sign(x), Mathf.Sign(y));
		}

		public static Vector2 operator +(Vector2 left, Vector2 right) {
			return new Vector2(left.x + right.x, left.y + right.y);
		}

		public static Vector2 operator -(Vector2 left, Vector2 right) {
			return new Vector2(left.x - right.x, left.y - right.y);
		}

		public static Vector2 operator -(Vector2 vec) {
			return new Vector2(-vec.x, -vec.y);
		}

		public static Vector2 operator *(Vector2 vec, float scale) {
			return new Vector2(vec.x * scale, vec.y * scale);
		}

		public static Vector2 operator *(float scale, Vector2 vec) {
			return new Vector2(vec.x * scale, vec.y * scale);
		}

		public static Vector2 operator *(Vector2 left, Vector2 right) {
			return new Vector2(left.x * right.x, left.y * right.y);
		}

		public static Vector2 operator /(Vector2 vec, float divisor) {
			return new Vector2(vec.x / divisor, vec.y / divisor);
		}

		public static Vector2 operator /(Vector2 vec, Vector2 divisorv) {
			return new Vector2(vec.x / divisorv.x, vec.y / divisorv.y);
		}

		public static Vector2 operator %(Vector2 vec, float divisor) {
			return new Vector2(vec.x % divisor, vec.y % divisor);
		}

		public static Vector2 operator %(Vector2 vec, Vector2 divisorv) {
			return new Vector2(vec.x % divisorv.x, vec.y % divisorv.y);
		}

		public static bool operator ==(Vector2 left, Vector2 right) {
			return left.Equals(right);
		}

		public static bool operator !=(Vector2 left, Vector2 right) {
			return !left.Equals(right);
		}

		public static bool operator <(Vector2 left, Vector2 right) {
			if (left.x == right.x) {
				return left.y < right.y;
			}
			return left.x < right.x;
		}

		public static bool operator >(Vector2 left, Vector2 right) {
			if (left.x == right.x) {
				return left.y > right.y;
			}
			return left.x > right.x;
		}

		public static bool operator <=(Vector2 left, Vector2 right) {
			if (left.x == right.x) {
				return left.y <= right.y;
			}
			return left.x < right.x;
		}

		public static bool operator >=(Vector2 left, Vector2 right) {
			if (left.x == right.x) {
				return left.y >= right.y;
			}
			return left.x > right.x;
		}

		public override bool Equals(object obj) {
			return obj is Vector2 v && Equals(v);
		}

		public bool Equals(Vector2 other) {
			return x == other.x && y == other.y;
		}

		public bool IsEqualApprox(Vector2 other) {
			return Mathf.IsEqualApprox(x, other.x) && Mathf.IsEqualApprox(y, other.y);
		}

		public override int GetHashCode() {
			return y.GetHashCode() ^ x.GetHashCode();
		}

		public override string ToString() {
			return String.Format("({0}, {1})", x.ToString(), y.ToString());
		}

		public string ToString(string format) {
			return String.Format("({0}, {1})", x.ToString(format), y.ToString(format));
		}
	}
}
