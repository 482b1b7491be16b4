// Stand-in for Godot 3's C# API (GodotSharp 3.x): Godot.Rect2.
// This is a plain stand-in, not an engine: the real maths of Godot 3's Rect2 (axis-aligned rectangle).
using System;

namespace Godot {
	[Serializable]
	public struct Rect2 : IEquatable<Rect2> {
		private Vector2 _position;
		private Vector2 _size;

		public Vector2 Position {
			get { return _position; }
			set { _position = value; }
		}

		public Vector2 Size {
			get { return _size; }
			set { _size = value; }
		}

		public Vector2 End {
			get { return _position + _size; }
			set { _size = value - _position; }
		}

		public Rect2(Vector2 position, Vector2 size) {
			_position = position;
			_size = size;
		}

		public Rect2(Vector2 position, float width, float height) {
			_position = position;
			_size = new Vector2(width, height);
		}

		public Rect2(float x, float y, Vector2 size) {
			_position = new Vector2(x, y);
			_size = size;
		}

		public Rect2(float x, float y, float width, float height) {
			_position = new Vector2(x, y);
			_size = new Vector2(width, height);
		}

		public Rect2 Abs() {
			Vector2 end = End;
			Vector2 topLeft = new Vector2(Mathf.Min(_position.x, end.x), Mathf.Min(_position.y, end.y));
			return new Rect2(topLeft, _size.Abs());
		}

		public Rect2 Expand(Vector2 to) {
			Rect2 expanded = this;
			Vector2 begin = expanded._position;
			Vector2 end = expanded._position + expanded._size;
			if (to.x < begin.x) {
				begin.x = to.x;
			}
			if (to.y < begin.y) {
				begin.y = to.y;
			}
			if (to.x > end.x) {
				end.x = to.x;
			}
			if (to.y > end.y) {
				end.y = to.y;
			}
			expanded._position = begin;
			expanded._size = end - begin;
			return expanded;
		}

		public bool HasNoArea() {
			return _size.x <= 0 || _size.y <= 0;
		}

		public bool HasPoint(Vector2 point) {
			if (point.x < _position.x) {
				return false;
			}
			if (point.y < _position.y) {
				return false;
			}
			if (point.x >= _position.x + _size.x) {
				return false;
			}
			if (point.y >= _position.y + _size.y) {
				return false;
			}
			return true;
		}

		public static bool operator ==(Rect2 left, Rect2 right) {
			return left.Equals(right);
		}

		public static bool operator !=(Rect2 left, Rect2 right) {
			return !left.Equals(right);
		}

		public override bool Equals(object obj) {
			return obj is Rect2 r && Equals(r);
		}

		public bool Equals(Rect2 other) {
			return _position.Equals(other._position) && _size.Equals(other._size);
		}

		public bool IsEqualApprox(Rect2 other) {
			return _position.IsEqualApprox(other._position) && _size.IsEqualApprox(other._size);
		}

		public override int GetHashCode() {
			return _position.GetHashCode() ^ _size.GetHashCode();
		}

		public override string ToString() {
			return String.Format("{0}, {1}", _position.ToString(), _size.ToString());
		}
	}
}
