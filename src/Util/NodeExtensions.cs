using Godot;
using System;
using Godot.Collections;

namespace ColorMatch.Util
{
	public static class NodeExtensions
	{
		// Satisfy need to query children of given type that are loosely coupled
		public static Array<Node> GetChildrenByType(this Node node, Type t)
		{
			var matches = new Array<Node>();
			int childCount = node.GetChildCount();
			for (int i = 0; i < childCount; i++)
			{
				var c = node.GetChild(i);
				if (c.GetType() == t)
				{
					matches.Add(c);
				}
			}
			return matches;
		}
	}
}
