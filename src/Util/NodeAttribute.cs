/*
 * Marks a field or property for node injection by PackedSceneResolver, which uses the member name
 * when Path is empty.
 */
using System;
using Godot;

namespace ColorMatch.Util
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class NodeAttribute : Attribute
	{
		public string Path { get; set; }

		public NodeAttribute()
		{
		}

		public NodeAttribute(string path)
		{
			this.Path = path;
		}
	}
}
