// The start: does the engine's part and no more. Godot would load res://project.godot, add its autoloads
// under /root, add the main scene's script and step frames; here the Godot stand-in (stubs/) does that.
//   dotnet run --project example -- <Main|DesignerMain|DemoMain> [seconds]
// res:// is src/ (or COLORMATCH_RES), user:// is COLORMATCH_USER (or the stand-in's per-user folder).
using System;
using System.IO;
using System.Linq;
using Godot;

namespace ColorMatch.Example
{
	public static class Start
	{
		public const float FrameSeconds = 1f / 60f;

		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- <Main|DesignerMain|DemoMain> [seconds]");
				return 2;
			}
			var seconds = args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 10f;
			var tree = CreateTree(args[0], FindResFolder(), Environment.GetEnvironmentVariable("COLORMATCH_USER"));
			for (var elapsed = 0f; elapsed < seconds && tree.Step(FrameSeconds); elapsed += FrameSeconds)
			{
			}
			// No renderer here: what the screen would show in words, the visible labels' and buttons' text.
			GD.Print($"Exit code {tree.ExitCode} after {tree.FrameCount} frames; text on screen:");
			PrintText(tree.Root);
			return tree.ExitCode;
		}

		private static void PrintText(Node node)
		{
			foreach (Node child in node.GetChildren())
			{
				var visible = !(child is CanvasItem item) || item.IsVisibleInTree();
				var text = child is Label label ? label.Text : child is Button button ? button.Text : null;
				if (visible && !string.IsNullOrEmpty(text))
				{
					GD.Print($"  {child.GetPath()}: {text}");
				}
				if (visible)
				{
					PrintText(child);
				}
			}
		}

		/// <summary>
		/// Builds the tree as the engine does: res:// and user:// folders, the autoloads, then a new instance of the
		/// named main class under /root (entering the tree runs its _Ready).
		/// </summary>
		public static SceneTree CreateTree(string mainClass, string resFolder, string userFolder)
		{
			var type = typeof(ColorMatch.Main).Assembly.GetTypes()
				.SingleOrDefault(t => t.Name == mainClass && typeof(Node).IsAssignableFrom(t));
			if (type == null)
			{
				throw new ArgumentException($"No main class '{mainClass}' in the project");
			}

			ProjectSettings.ResPath = resFolder;
			ProjectSettings.UserPath = userFolder;
			var tree = new SceneTree();
			tree.LoadAutoloads();
			var main = (Node)Activator.CreateInstance(type);
			main.Name = mainClass;
			tree.Root.AddChild(main);
			return tree;
		}

		public static string FindResFolder()
		{
			var configured = Environment.GetEnvironmentVariable("COLORMATCH_RES");
			if (!string.IsNullOrEmpty(configured))
			{
				return configured;
			}
			for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
			{
				if (System.IO.File.Exists(Path.Combine(dir.FullName, "src", "project.godot")))
				{
					return Path.Combine(dir.FullName, "src");
				}
			}
			throw new DirectoryNotFoundException("src/project.godot not found; set COLORMATCH_RES");
		}
	}
}
