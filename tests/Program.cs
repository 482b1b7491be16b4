// Shared support for the tests: starts a program the way example/ does, in a copy of res:// and a fresh user://.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ColorMatch.Data;
using ColorMatch.Example;
using ColorMatch.Game;
using ColorMatch.UI.PuzzleSelect;
using ColorMatch.Util;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ColorMatch.Tests
{
	/// <summary>
	/// ProjectSettings paths, the resolver singleton and the log are global, which is why tests in
	/// this assembly run one at a time.
	/// </summary>
	public sealed class Program : IDisposable
	{
		public readonly SceneTree Tree;
		public readonly string ResFolder;

		/// <summary>Starts the named main class in a copy of src/ (res://) and the given or a new user:// folder.</summary>
		public Program(string mainClass, string userFolder = null, string resFolder = null)
		{
			ResFolder = resFolder ?? CopyOfRes();
			// Each program gets its own resolver instead of the previous program's.
			PackedSceneResolver.Singleton = new Lazy<PackedSceneResolver>();
			// Clearing the log means Errors and StepUntil's log excerpt only show this program's
			// lines.
			GD.ClearLog();
			Tree = Start.CreateTree(mainClass, ResFolder, userFolder ?? NewFolder());
		}

		public Node Main => Tree.Root.GetChild(Tree.Root.GetChildCount() - 1);

		public static string NewFolder()
		{
			// A new GUID per call, so folders never collide.
			var folder = Path.Combine(Path.GetTempPath(), "colormatch-tests", Guid.NewGuid().ToString("N"));
			System.IO.Directory.CreateDirectory(folder);
			return folder;
		}

		public static string CopyOfRes()
		{
			var src = Start.FindResFolder();
			var copy = NewFolder();
			foreach (var file in System.IO.Directory.GetFiles(src, "*", SearchOption.AllDirectories))
			{
				var relative = Path.GetRelativePath(src, file);
				// Any relative path beginning with bin or obj is skipped, whether it is a file or
				// a folder.
				if (relative.StartsWith("bin") || relative.StartsWith("obj") || file.EndsWith(".cs"))
				{
					continue;
				}
				var target = Path.Combine(copy, relative);
				System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
				System.IO.File.Copy(file, target);
			}
			return copy;
		}

		public void Step(float seconds = Start.FrameSeconds)
		{
			// Any positive time runs at least one frame, and a remainder counts as a whole frame.
			for (var elapsed = 0f; elapsed < seconds; elapsed += Start.FrameSeconds)
			{
				Tree.Step(Start.FrameSeconds);
			}
		}

		/// <summary>Steps frames until the condition holds; fails after the given simulated seconds.</summary>
		public void StepUntil(Func<bool> condition, float seconds = 10f)
		{
			// The condition is checked before each frame, so a condition that already holds steps
			// no frames.
			for (var elapsed = 0f; !condition(); elapsed += Start.FrameSeconds)
			{
				Assert.True(elapsed < seconds, "condition not met in time; log:\n" + string.Join("\n", GD.LogLines.TakeLast(20)));
				Tree.Step(Start.FrameSeconds);
			}
		}

		public T Find<T>(Node from = null) where T : Node => All<T>(from).FirstOrDefault();

		public IEnumerable<T> All<T>(Node from = null) where T : Node
		{
			// Depth first, each node before its children, so Find returns the first match in that
			// order.
			foreach (Node child in (from ?? Tree.Root).GetChildren())
			{
				if (child is T t)
				{
					yield return t;
				}
				foreach (var below in All<T>(child))
				{
					yield return below;
				}
			}
		}

		public static T Field<T>(object owner, string name)
		{
			// GetField does not return private fields declared on base types, so the loop walks
			// the base types itself.
			for (var type = owner.GetType(); type != null; type = type.BaseType)
			{
				var field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
				if (field != null)
				{
					return (T)field.GetValue(owner);
				}
			}
			throw new MissingFieldException(owner.GetType().Name, name);
		}

		/// <summary>A tap: press and release at a global position.</summary>
		public void Tap(Vector2 position)
		{
			Input.ParseInputEvent(new InputEventMouseButton { Position = position, Pressed = true, ButtonIndex = (int)ButtonList.Left });
			// A frame between press and release, so each event is handled on its own.
			Step();
			Input.ParseInputEvent(new InputEventMouseButton { Position = position, Pressed = false, ButtonIndex = (int)ButtonList.Left });
			Step();
		}

		/// <summary>Android's back button, sent from the root as the OS does.</summary>
		public void Back()
		{
			Tree.Notification(MainLoop.NotificationWmGoBackRequest);
			Step();
		}

		public void Press(BaseButton button)
		{
			button.EmitSignal("pressed");
			Step();
		}

		/// <summary>Writes a user:// save with the project's own PersistenceManager, for a program started on it; returns the folder.</summary>
		public static string Save(Action<PersistenceManager, PuzzleManager> change)
		{
			var user = NewFolder();
			// Set before PuzzleManager and PersistenceManager are created, because both read these
			// paths.
			ProjectSettings.ResPath = Start.FindResFolder();
			ProjectSettings.UserPath = user;
			var saved = new PersistenceManager();
			saved.RestoreState();
			change(saved, new PuzzleManager());
			return user;
		}

		/// <summary>
		/// Chooses the focused puzzle card: the scroller's PuzzleSelected, which its tap handler emits (a tap at the card lands
		/// on PuzzleSelect's full-rect buttons, whose rects only a scene sets); steps until the tiles take input.
		/// </summary>
		public MatchArea OpenFocusedPuzzle()
		{
			var select = Find<PuzzleSelect>();
			Field<PuzzleSelectScroller>(select, "scrollArea").EmitSignal(nameof(PuzzleSelectScroller.PuzzleSelected), select.FocusedItem);
			StepUntil(() => !select.Visible && Find<MatchArea>().Enabled);
			// One more second after the tiles take input.
			Step(1);
			return Find<MatchArea>();
		}

		public static Dictionary<MatchShapeBase, MatchShapePosition> Tiles(MatchArea area) => Field<Dictionary<MatchShapeBase, MatchShapePosition>>(area, "positionMap");

		public static Vector2 Center(MatchShapePosition tile) => tile.MatchShape.ToGlobal(tile.MatchShape.Bounds / 2);

		/// <summary>Taps each misplaced tile, then the tile at its place, until every tile is where it belongs (or a swap fails).</summary>
		public void Solve(MatchArea area)
		{
			var tiles = Tiles(area).Values;
			// Each pass swaps the first misplaced tile with the one at its target, placing at
			// least that tile, so Count passes are enough unless a swap fails.
			for (var i = 0; i < tiles.Count && tiles.FirstOrDefault(t => t.Position != t.TargetPosition) is MatchShapePosition wrong; i++)
			{
				Tap(Center(wrong));
				Tap(Center(tiles.First(t => t.Position == wrong.TargetPosition)));
				// Time for the swap to finish before the next pass reads positions.
				Step(0.5f);
			}
		}

		public IEnumerable<string> Errors => GD.LogLines.Where(l => l.StartsWith("ERROR"));

		public void Dispose()
		{
			ProjectSettings.ResPath = null;
			ProjectSettings.UserPath = null;
		}
	}
}
