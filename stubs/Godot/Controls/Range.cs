// Stand-in for Godot 3's C# API (GodotSharp 3.x): Range, Slider, HSlider, VSlider.
// A stand-in, not an engine: the value is stepped and clamped as Godot 3's Range does it
// (default range 0..100, step 1), and "value_changed" is emitted only when the value changes.
using System;

namespace Godot {
	public class Range : Control {
		[Signal] public delegate void value_changed(float value);
		[Signal] public delegate void changed();

		private double value;
		private double minValue;
		private double maxValue = 100;
		private double step = 1;
		private double page;

		public double Value {
			get { return value; }
			set { SetValue(value); }
		}

		public double MaxValue {
			get { return maxValue; }
			set {
				maxValue = value;
				SetValue(this.value);
				EmitSignal("changed");
			}
		}

		public double Step {
			get { return step; }
			set {
				if (step == value) {
					return;
				}
				step = value;
				EmitSignal("changed");
			}
		}

		public bool Rounded { get; set; }

		public bool AllowGreater { get; set; }

		public bool AllowLesser { get; set; }

		private void SetValue(double val) {
			if (step > 0) {
				val = Math.Round(val / step, MidpointRounding.AwayFromZero) * step;
			}
			if (Rounded) {
				val = Math.Round(val, MidpointRounding.AwayFromZero);
			}
			if (!AllowGreater && val > maxValue - page) {
				val = maxValue - page;
			}
			if (!AllowLesser && val < minValue) {
				val = minValue;
			}
			if (value == val) {
				return;
			}
			value = val;
			Update();
			EmitSignal("value_changed", (float)value);
		}
	}

	public class Slider : Range {
		public bool Editable { get; set; } = true;
	}

	public class HSlider : Slider {
	}

	public class VSlider : Slider {
	}
}
