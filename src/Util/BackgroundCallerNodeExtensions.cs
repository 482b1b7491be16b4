/*
 * Lets any node in the scene tree queue work on the BackgroundCaller autoload at
 * /root/BackgroundCaller. It throws InvalidOperationException when the node is outside the tree or
 * when that autoload is missing or of another type.
 */
using System;
using Godot;

namespace ColorMatch.Util
{
	public static class BackgroundCallerNodeExtensions
	{
		public static void CallBackground(this Node node, Action action, bool godotThreadSafe = false)
		{
			if (!node.IsInsideTree())
			{
				throw new InvalidOperationException("Cannot call CallBackground on a node outside the SceneTree");
			}

			var caller = node.GetNode("/root/BackgroundCaller") as BackgroundCaller;
			if (caller == null)
			{
				throw new InvalidOperationException("Unable to find BackgroundCaller singleton. Has it been added to Godot Auto-Load?");
			}

			caller.CallBackground(action, godotThreadSafe);
		}
	}
}
