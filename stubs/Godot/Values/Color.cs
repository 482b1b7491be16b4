// Stand-in for Godot 3's C# API (GodotSharp 3.x): Godot.Color.
// This is a plain stand-in, not an engine: Godot 3's colour maths and formats
// (html strings "[#][aa]rrggbb", 32-bit ints 0xRRGGBBAA, ToHtml "aarrggbb"/"rrggbb", HSV).
using System;

namespace Godot {
	[Serializable]
	public struct Color : IEquatable<Color> {
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a = 1.0f) {
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public Color(Color c, float a = 1.0f) {
			r = c.r;
			g = c.g;
			b = c.b;
			this.a = a;
		}

		/// <summary>A colour from a 32-bit int in RGBA form (0xRRGGBBAA).</summary>
		public Color(int rgba) {
			a = (rgba & 0xFF) / 255.0f;
			rgba >>= 8;
			b = (rgba & 0xFF) / 255.0f;
			rgba >>= 8;
			g = (rgba & 0xFF) / 255.0f;
			rgba >>= 8;
			r = (rgba & 0xFF) / 255.0f;
		}

		/// <summary>A colour from a 64-bit int in RGBA form (0xRRRRGGGGBBBBAAAA).</summary>
		public Color(long rgba) {
			a = (rgba & 0xFFFF) / 65535.0f;
			rgba >>= 16;
			b = (rgba & 0xFFFF) / 65535.0f;
			rgba >>= 16;
			g = (rgba & 0xFFFF) / 65535.0f;
			rgba >>= 16;
			r = (rgba & 0xFFFF) / 65535.0f;
		}

		/// <summary>A colour from an html string: "#rrggbb", "rrggbb", "#aarrggbb" or "aarrggbb" (alpha first, as in Godot 3).</summary>
		public Color(string rgba) {
			if (rgba.Length == 0) {
				r = 0f;
				g = 0f;
				b = 0f;
				a = 1.0f;
				return;
			}

			if (rgba[0] == '#') {
				rgba = rgba.Substring(1);
			}

			bool alpha;
			if (rgba.Length == 8) {
				alpha = true;
			} else if (rgba.Length == 6) {
				alpha = false;
			} else {
				throw new ArgumentOutOfRangeException("Invalid color code. Length is " + rgba.Length + " but a length of 6 or 8 is expected: " + rgba);
			}

			if (alpha) {
				a = ParseCol8(rgba, 0) / 255f;
				if (a < 0) {
					throw new ArgumentOutOfRangeException("Invalid color code. Alpha part is not valid hexadecimal: " + rgba);
				}
			} else {
				a = 1.0f;
			}

			int from = alpha ? 2 : 0;

			r = ParseCol8(rgba, from + 0) / 255f;
			if (r < 0) {
				throw new ArgumentOutOfRangeException("Invalid color code. Red part is not valid hexadecimal: " + rgba);
			}
			g = ParseCol8(rgba, from + 2) / 255f;
			if (g < 0) {
				throw new ArgumentOutOfRangeException("Invalid color code. Green part is not valid hexadecimal: " + rgba);
			}
			b = ParseCol8(rgba, from + 4) / 255f;
			if (b < 0) {
				throw new ArgumentOutOfRangeException("Invalid color code. Blue part is not valid hexadecimal: " + rgba);
			}
		}

		public float h {
			get {
				float max = Math.Max(r, Math.Max(g, b));
				float min = Math.Min(r, Math.Min(g, b));
				float delta = max - min;
				if (delta == 0) {
					return 0;
				}
				float hue;
				if (r == max) {
					hue = (g - b) / delta; // Between yellow & magenta
				} else if (g == max) {
					hue = 2 + (b - r) / delta; // Between cyan & yellow
				} else {
					hue = 4 + (r - g) / delta; // Between magenta & cyan
				}
				hue /= 6.0f;
				if (hue < 0) {
					hue += 1.0f;
				}
				return hue;
			}
			set {
				this = FromHsv(value, s, v, a);
			}
		}

		public float s {
			get {
				float max = Math.Max(r, Math.Max(g, b));
				float min = Math.Min(r, Math.Min(g, b));
				float delta = max - min;
				return max != 0 ? delta / max : 0;
			}
			set {
				this = FromHsv(h, value, v, a);
			}
		}

		public float v {
			get {
				return Math.Max(r, Math.Max(g, b));
			}
			set {
				this = FromHsv(h, s, value, a);
			}
		}

		public float this[int index] {
			get {
				switch (index) {
					case 0: return r;
					case 1: return g;
					case 2: return b;
					case 3: return a;
					default: throw new IndexOutOfRangeException();
				}
			}
			set {
				switch (index) {
					case 0: r = value; return;
					case 1: g = value; return;
					case 2: b = value; return;
					case 3: a = value; return;
					default: throw new IndexOutOfRangeException();
				}
			}
		}

		public static Color FromHsv(float hue, float saturation, float value, float alpha = 1.0f) {
			if (saturation == 0) {
				// Achromatic (grey)
				return new Color(value, value, value, alpha);
			}

			int i;
			float f, p, q, t;

			hue *= 6.0f;
			hue %= 6f;
			i = (int)hue;

			f = hue - i;
			p = value * (1 - saturation);
			q = value * (1 - saturation * f);
			t = value * (1 - saturation * (1 - f));

			switch (i) {
				case 0: // Red is the dominant color
					return new Color(value, t, p, alpha);
				case 1: // Green is the dominant color
					return new Color(q, value, p, alpha);
				case 2:
					return new Color(p, value, t, alpha);
				case 3: // Blue is the dominant color
					return new Color(p, q, value, alpha);
				case 4:
					return new Color(t, p, value, alpha);
				default: // (5) Red is the dominant color
					return new Color(value, p, q, alpha);
			}
		}

		public Color LinearInterpolate(Color c, float t) {
			return new Color(
				Mathf.Lerp(r, c.r, t),
				Mathf.Lerp(g, c.g, t),
				Mathf.Lerp(b, c.b, t),
				Mathf.Lerp(a, c.a, t)
			);
		}

		/// <summary>Godot 3's html form: lower-case hex, no '#', "aarrggbb" with alpha, "rrggbb" without.</summary>
		public string ToHtml(bool includeAlpha = true) {
			string txt = string.Empty;
			txt += ToHex32(r);
			txt += ToHex32(g);
			txt += ToHex32(b);
			if (includeAlpha) {
				txt = ToHex32(a) + txt;
			}
			return txt;
		}

		private static string ToHex32(float val) {
			int v = Mathf.RoundToInt(Mathf.Clamp(val * 255, 0, 255));
			string ret = string.Empty;
			for (int i = 0; i < 2; i++) {
				char c;
				int lv = v & 0xF;
				if (lv < 10) {
					c = (char)('0' + lv);
				} else {
					c = (char)('a' + lv - 10);
				}
				v >>= 4;
				ret = c + ret;
			}
			return ret;
		}

		private static int ParseCol8(string str, int ofs) {
			int ig = 0;
			for (int i = 0; i < 2; i++) {
				int c = str[i + ofs];
				int v;
				if (c >= '0' && c <= '9') {
					v = c - '0';
				} else if (c >= 'a' && c <= 'f') {
					v = c - 'a';
					v += 10;
				} else if (c >= 'A' && c <= 'F') {
					v = c - 'A';
					v += 10;
				} else {
					return -1;
				}
				if (i == 0) {
					ig += v * 16;
				} else {
					ig += v;
				}
			}
			return ig;
		}

		public static Color operator +(Color left, Color right) {
			return new Color(left.r + right.r, left.g + right.g, left.b + right.b, left.a + right.a);
		}

		public static Color operator -(Color left, Color right) {
			return new Color(left.r - right.r, left.g - right.g, left.b - right.b, left.a - right.a);
		}

		public static Color operator -(Color color) {
			return new Color(1f - color.r, 1f - color.g, 1f - color.b, 1f - color.a);
		}

		public static Color operator *(Color color, float scale) {
			return new Color(color.r * scale, color.g * scale, color.b * scale, color.a * scale);
		}

		public static Color operator *(float scale, Color color) {
			return new Color(color.r * scale, color.g * scale, color.b * scale, color.a * scale);
		}

		public static Color operator *(Color left, Color right) {
			return new Color(left.r * right.r, left.g * right.g, left.b * right.b, left.a * right.a);
		}

		public static Color operator /(Color color, float scale) {
			return new Color(color.r / scale, color.g / scale, color.b / scale, color.a / scale);
		}

		public static Color operator /(Color left, Color right) {
			return new Color(left.r / right.r, left.g / right.g, left.b / right.b, left.a / right.a);
		}

		public static bool operator ==(Color left, Color right) {
			return left.Equals(right);
		}

		public static bool operator !=(Color left, Color right) {
			return !left.Equals(right);
		}

		public override bool Equals(object obj) {
			return obj is Color c && Equals(c);
		}

		public bool Equals(Color other) {
			return r == other.r && g == other.g && b == other.b && a == other.a;
		}

		public bool IsEqualApprox(Color other) {
			return Mathf.IsEqualApprox(r, other.r) && Mathf.IsEqualApprox(g, other.g) &&
				Mathf.IsEqualApprox(b, other.b) && Mathf.IsEqualApprox(a, other.a);
		}

		public override int GetHashCode() {
			return r.GetHashCode() ^ g.GetHashCode() ^ b.GetHashCode() ^ a.GetHashCode();
		}

		public override string ToString() {
			return String.Format("{0},{1},{2},{3}", r.ToString(), g.ToString(), b.ToString(), a.ToString());
		}
	}
}
