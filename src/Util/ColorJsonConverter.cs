/*
 * Converts Godot Color values to and from JSON. It writes an HTML hex string, adding alpha only
 * when the color is not fully opaque, and it reads either such a string or an integer.
 */
using System;
using Godot;
using Newtonsoft.Json;

namespace ColorMatch.Util
{
	public class ColorJsonConverter : JsonConverter<Color>
	{
		public override Color ReadJson(JsonReader reader, Type objectType, Color existingValue, bool hasExistingValue, JsonSerializer serializer)
		{
			if (reader.Value is long)
			{
				// RGBA which contains 0 alpha
				int value = (int)(long)reader.Value;
				// When the top byte is zero, the number is read as RGB, shifted left, and given
				// 0xff alpha. Example: 0x336699 becomes 0x336699ff.
				if ((value >> 24) == 0)
				{
					value = value << 8 | 0xff;
				}
				return new Color(value);
			}
			else
			{
				return new Color(reader.Value.ToString());
			}
		}

		public override void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
		{
			writer.WriteValue(value.ToHtml(value.a != 1.0f));
		}
	}
}
