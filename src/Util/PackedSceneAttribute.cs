/*
 * Tags a node class with the path of the scene resource that PackedSceneResolver loads to
 * instantiate it.
 */
using System;

namespace ColorMatch.Util
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PackedSceneAttribute : Attribute
	{
		public string Path { get; protected set; }

		public PackedSceneAttribute(string path)
		{
			this.Path = path;
		}
	}
}
