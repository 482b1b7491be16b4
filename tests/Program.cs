// Shared support for the tests: starts a program the way example/ does, in a copy of res:// and a fresh user://.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ColorMatch.Data;
using ColorMatch.Example;
using ColorMatch.Game;
using ColorMatch.UI.GameArea;
using ColorMatch.UI.PuzzleSelect;
using ColorMatch.Util;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ColorMatch.Tests
{
	public sealed class Program : IDisposable
	{
		public readonly SceneTree Tree;
		public readonly string ResFolder;
		public readonly string UserFolder;

		/// <summary>Starts the named main class in a copy of src/ (res://) and the given or a new user:// folder.</summary>
		public Program(string mainClass, string userFolder = null, string resFolder = null)
		{
			ResFolder = resFolder ?? CopyOfRes();
			UserFolder = userFolder ?? NewFolder();
			PackedSceneResolver.Singleton = new Lazy<PackedSceneResolver>();
			GD.ClearLog();
			Tree = Start.CreateTree(mainClass, ResFolder, UserFolder);
		}

		public Node Main => Tree.Root.GetChild(Tree.Root.GetChildCount() - 1);

		public static string NewFolder()
		{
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

		/// <summary>A new user:// folder holding the progress that the given action makes (on the given res://).</summary>
		public static string NewUser(string resFolder, Action<PersistenceManager, PuzzleManager> progress)
		{
			var userFolder = NewFolder();
			ProjectSettings.ResPath = resFolder;
			ProjectSettings.UserPath = userFolder;
			var persistence = new PersistenceManager();
			persistence.RestoreState();
			progress(persistence, new PuzzleManager());
			return userFolder;
		}

		public void Step(float seconds = Start.FrameSeconds)
		{
			for (var elapsed = 0f; elapsed < seconds; elapsed += Start.FrameSeconds)
			{
				Tree.Step(Start.FrameSeconds);
			}
		}

		/// <summary>Steps frames until the condition holds; fails after the given simulated seconds.</summary>
		public void StepUntil(Func<bool> condition, float seconds = 10f)
		{
			for (var elapsed = 0f; !condition(); elapsed += Start.FrameSeconds)
			{
				Assert.True(elapsed < seconds, "condition not met in time; log:\n" + string.Join("\n", GD.LogLines.TakeLast(20)));
				Tree.Step(Start.FrameSeconds);
			}
		}

		public T Find<T>(Node from = null) where T : Node => All<T>(from).FirstOrDefault();

		public IEnumerable<T> All<T>(Node from = null) where T : Node
		{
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
			Step();
			Input.ParseInputEvent(new InputEventMouseButton { Position = position, Pressed = false, ButtonIndex = (int)ButtonList.Left });
			Step();
		}

		/// <summary>
		/// Opens the puzzle select's focused puzzle as a tap on its preview does: the scroller's tap handler emits
		/// PuzzleSelected. The previews have no size to tap here: the scroller's one layout pass subtracts the height of
		/// PuzzleSelectScrollerNumbers, which, without its scene, is the scroller's own.
		/// </summary>
		public MatchArea PlayFocusedPuzzle()
		{
			Find<PuzzleSelectScroller>().EmitSignal(nameof(PuzzleSelectScroller.PuzzleSelected), Find<PuzzleSelect>().FocusedItem);
			return Field<MatchArea>(Find<GameArea>(), "matchArea");
		}

		/// <summary>Once the puzzle is shuffled, solves it by taps: each pair of taps puts one colour in its place.</summary>
		public void SolveByTaps(MatchArea area)
		{
			var positions = Field<Dictionary<MatchShapeBase, MatchShapePosition>>(area, "positionMap").Values;
			StepUntil(() => area.Enabled && positions.Any(p => p.Position != p.TargetPosition));
			for (var wrong = positions.FirstOrDefault(p => p.Position != p.TargetPosition); wrong != null; wrong = positions.FirstOrDefault(p => p.Position != p.TargetPosition))
			{
				var place = positions.Single(p => p.Position == wrong.TargetPosition).MatchShape;
				Tap(wrong.MatchShape.ToGlobal(wrong.MatchShape.Bounds / 2));
				Tap(place.ToGlobal(place.Bounds / 2));
				Step(0.25f);
			}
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

		public IEnumerable<string> Errors => GD.LogLines.Where(l => l.StartsWith("ERROR"));

		public void Dispose()
		{
			ProjectSettings.ResPath = null;
			ProjectSettings.UserPath = null;
		}
	}
}
