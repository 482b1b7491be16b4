// Stand-in for Godot 3's C# API (GodotSharp 3.x): the attributes scripts use.
// A stand-in, not an engine: no rendering, audio or physics. [Signal] delegates declare signals
// by their name; the stand-in's own classes declare the engine signals they emit the same way.
using System;

namespace Godot {
	[AttributeUsage(AttributeTargets.Delegate)]
	public class SignalAttribute : Attribute {
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class ExportAttribute : Attribute {
		public PropertyHint Hint { get; }
		public string HintString { get; }

		public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") {
			Hint = hint;
			HintString = hintString;
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ToolAttribute : Attribute {
	}

	public enum PropertyHint {
		None = 0,
		Range = 1,
		ExpRange = 2,
		Enum = 3,
		ExpEasing = 4,
		Length = 5,
		SpriteFrame = 6,
		KeyAccel = 7,
		Flags = 8,
		Layers2dRender = 9,
		Layers2dPhysics = 10,
		Layers3dRender = 11,
		Layers3dPhysics = 12,
		File = 13,
		Dir = 14,
		GlobalFile = 15,
		GlobalDir = 16,
		ResourceType = 17,
		MultilineText = 18,
		PlaceholderText = 19,
		ColorNoAlpha = 20,
		ImageCompressLossy = 21,
		ImageCompressLossless = 22,
	}
}
