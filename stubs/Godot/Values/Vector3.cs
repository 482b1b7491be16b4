// Stand-in for Godot 3's C# API (GodotSharp 3.x): Godot.Vector3.
// This is a plain stand-in, not an engine: the real single-precision maths of Godot 3's Vector3.
using System;

namespace Godot {
	[Serializable]
	public struct Vector3 : IEquatable<Vector3> {
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 Zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 One { get { return new Vector3(1, 1, 1); } }

		public float Dot(Vector3 b) {
			return x * b.x + y * b.y + z * b.z;
		}

		public Vector3 Cross(Vector3 b) {
			return new Vector3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);
		}

		public float Length() {
			return Mathf.Sqrt(x * x + y * y + z * z);
		}

		public float LengthSquared() {
			return x * x + y * y + z * z;
		}

		public Vector3 Normalized() {
			float l = Length();
			return l == 0 ? new Vector3(0, 0, 0) : new Vector3(x / l, y / l, z / l);
		}

		public float DistanceTo(Vector3 b) {
			return (b - this).Length();
		}

		public Vector3 LinearInterpolate(Vector3 b, float weight) {
			return new Vector3(Mathf.Lerp(x, b.x, weight), Mathf.Lerp(y, b.y, weight), Mathf.Lerp(z, b.z, weight));
		}

		public static Vector3 operator +(Vector3 left, Vector3 right) {
			return new Vector3(left.x + right.x, left.y + right.y, left.z + right.z);
		}

		public static Vector3 operator -(Vector3 left, Vector3 right) {
			return new Vector3(left.x - right.x, left.y - right.y, left.z - right.z);
		}

		public static Vector3 operator -(Vector3 vec) {
			return new Vector3(-vec.x, -vec.y, -vec.z);
		}

		public static Vector3 operator *(Vector3 vec, float scale) {
			return new Vector3(vec.x * scale, vec.y * scale, vec.z * scale);
		}

		public static Vector3 operator *(float scale, Vector3 vec) {
			return new Vector3(vec.x * scale, vec.y * scale, vec.z * scale);
		}

		public static Vector3 operator *(Vector3 left, Vector3 right) {
			return new Vector3(left.x * right.x, left.y * right.y, left.z * right.z);
		}

		public static Vector3 operator /(Vector3 vec, float divisor) {
			return new Vector3(vec.x / divisor, vec.y / divisor, vec.z / divisor);
		}

		public static bool operator ==(Vector3 left, Vector3 right) {
			return left.Equals(right);
		}

		public static bool operator !=(Vector3 left, Vector3 right) {
			return !left.Equals(right);
		}

		public override bool Equals(object obj) {
			return obj is Vector3 v && Equals(v);
		}

		public bool Equals(Vector3 other) {
			return x == other.x && y == other.y && z == other.z;
		}

		public override int GetHashCode() {
			return y.GetHashCode() ^ x.GetHashCode() ^ z.GetHashCode();
		}

		public override string ToString() {
			return String.Format("({0}, {1}, {2})", x.ToString(), y.ToString(), z.ToString());
		}
	}
}
