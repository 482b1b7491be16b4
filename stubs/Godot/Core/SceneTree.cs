// Stand-in for Godot 3's C# API (GodotSharp 3.x): MainLoop, SceneTree, SceneTreeTimer.
// A stand-in, not an engine: no rendering, audio or physics. A start program (or a test) makes a
// SceneTree, adds the autoloads of res://project.godot (LoadAutoloads) and its main node under Root,
// then calls Step(delta) for each frame of simulated time until QuitRequested.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot {
	public class MainLoop : Object {
		public const int NotificationWmMouseEnter = 1002;
		public const int NotificationWmMouseExit = 1003;
		public const int NotificationWmFocusIn = 1004;
		public const int NotificationWmFocusOut = 1005;
		public const int NotificationWmQuitRequest = 1006;
		public const int NotificationWmGoBackRequest = 1007;
		public const int NotificationWmUnfocusRequest = 1008;
		public const int NotificationOsMemoryWarning = 1009;
		public const int NotificationTranslationChanged = 1010;
		public const int NotificationWmAbout = 1011;
		public const int NotificationCrash = 1012;
		public const int NotificationOsImeUpdate = 1013;
		public const int NotificationAppResumed = 1014;
		public const int NotificationAppPaused = 1015;
	}

#pragma warning disable CS8981
	public class SceneTree : MainLoop {
		[Signal] public delegate void node_added(Node node);

		/// <summary>The tree made last: what QueueFree outside the tree, Input and the translation server use.</summary>
		internal static SceneTree Current { get; private set; }

		private readonly List<SceneTreeTimer> timers = new List<SceneTreeTimer>();
		private readonly List<Node> deleteQueue = new List<Node>();
		private readonly List<Action> deferred = new List<Action>();
		private readonly EngineSynchronizationContext syncContext = new EngineSynchronizationContext();
		private bool quitOnGoBack = true;

		public Viewport Root { get; }

		/// <summary>Stand-in hook: Quit was called (or the OS asked to quit); the frame loop should stop.</summary>
		public bool QuitRequested { get; private set; }

		/// <summary>Stand-in hook: the exit code, as Godot sets it (Quit(code) with code >= 0; 0 by default).</summary>
		public int ExitCode { get; private set; }

		/// <summary>Stand-in hook: the number of frames stepped.</summary>
		public long FrameCount { get; private set; }

		/// <summary>Makes a tree whose root Viewport is 750x1334 (OS.WindowSize); its root is in the tree from the start.</summary>
		public SceneTree() {
			Current = this;
			SynchronizationContext.SetSynchronizationContext(syncContext);
			Root = new Viewport { Name = "root" };
			Root.Size = OS.WindowSize;
			Root.EnterAsRoot(this);
		}

		/// <summary>
		/// Stand-in hook: adds the [autoload] entries of res://project.godot under /root, in order, as Godot does
		/// before the main scene. A "res://X.cs" entry makes the project class named X; a "res://X.tscn" entry
		/// instances the scene of the class whose [PackedScene] names that path.
		/// </summary>
		public void LoadAutoloads() {
			foreach (var (name, path) in ProjectSettings.Autoloads()) {
				Node node = null;
				try {
					node = ResourceLoader.InstanceForPath(path);
				} catch (Exception e) {
					GD.ReportException(e, $"autoload '{name}'");
				}
				if (node == null) {
					GD.PushError($"Failed to instance autoload '{name}' from '{path}'.");
					continue;
				}
				node.Name = name;
				Root.AddChild(node);
			}
		}

		public SceneTreeTimer CreateTimer(float timeSec, bool pauseModeProcess = true) {
			var timer = new SceneTreeTimer { TimeLeft = timeSec };
			timers.Add(timer);
			return timer;
		}

		public void Quit(int exitCode = -1) {
			if (exitCode >= 0) {
				ExitCode = exitCode;
			}
			QuitRequested = true;
		}

		public void SetQuitOnGoBack(bool enabled) {
			quitOnGoBack = enabled;
		}

		public void SetInputAsHandled() {
			Root.SetInputAsHandled();
		}

		public bool IsInputHandled() {
			return Root.IsInputHandled();
		}

		/// <summary>The OS's notifications (focus, back request, quit request) go from the root to every node, as in Godot.</summary>
		internal override void EngineNotification(int what) {
			switch (what) {
				case NotificationWmFocusIn:
				case NotificationWmFocusOut:
				case NotificationWmMouseEnter:
				case NotificationWmMouseExit:
				case NotificationWmUnfocusRequest:
				case NotificationOsMemoryWarning:
				case NotificationTranslationChanged:
				case NotificationWmAbout:
				case NotificationCrash:
				case NotificationOsImeUpdate:
				case NotificationAppResumed:
				case NotificationAppPaused:
					Root.PropagateNotification(what);
					break;
				case NotificationWmGoBackRequest:
					Root.PropagateNotification(what);
					if (quitOnGoBack) {
						QuitRequested = true;
					}
					break;
				case NotificationWmQuitRequest:
					Root.PropagateNotification(what);
					QuitRequested = true;
					break;
			}
			base.EngineNotification(what);
		}

		/// <summary>
		/// Stand-in hook: one frame of <paramref name="delta"/> seconds of simulated time. The clock (OS.GetTicksMsec)
		/// advances; _PhysicsProcess, tweens, _Process and timers run in tree order; deferred work (container sorts,
		/// redraws, deferred calls) is done; queued frees happen last. Returns false once Quit was called.
		/// </summary>
		public bool Step(float delta) {
			SynchronizationContext.SetSynchronizationContext(syncContext);
			Current = this;
			OS.AdvanceClock(delta);
			FrameCount++;
			syncContext.RunPending();
			FlushDeferred();

			// Physics frame.
			foreach (var n in NodesInTreeOrder()) {
				if (n.Tree == this && !n.IsFreed && ScriptReflection.Overrides(n.GetType(), "_PhysicsProcess")) {
					n.processDelta = delta;
					n.Notification(Node.NotificationPhysicsProcess);
				}
			}
			FlushDeferred();

			// Idle frame: tweens (Godot's internal process), then _Process.
			var nodes = NodesInTreeOrder();
			foreach (var n in nodes) {
				if (n is Tween tween && n.Tree == this && !n.IsFreed) {
					tween.StepTween(delta);
				}
			}
			foreach (var n in nodes) {
				if (n.Tree == this && !n.IsFreed && ScriptReflection.Overrides(n.GetType(), "_Process")) {
					n.processDelta = delta;
					n.Notification(Node.NotificationProcess);
				}
			}
			FlushDeferred();

			// Timers.
			foreach (var timer in timers.ToArray()) {
				timer.TimeLeft -= delta;
				if (timer.TimeLeft <= 0) {
					timers.Remove(timer);
					timer.EmitSignal("timeout");
				}
			}
			FlushDeferred();
			syncContext.RunPending();
			FlushDeferred();

			// Queued frees.
			while (deleteQueue.Count > 0) {
				var pending = deleteQueue.ToArray();
				deleteQueue.Clear();
				foreach (var n in pending) {
					if (!n.IsFreed) {
						n.Free();
					}
				}
			}
			return !QuitRequested;
		}

		private List<Node> NodesInTreeOrder() {
			var list = new List<Node>();
			Root.CollectInTreeOrder(list);
			return list;
		}

		internal void QueueDelete(Node node) {
			if (!node.queuedForDeletion) {
				node.queuedForDeletion = true;
				deleteQueue.Add(node);
			}
		}

		internal void QueueDeferred(Action action) {
			lock (deferred) {
				deferred.Add(action);
			}
		}

		/// <summary>Runs deferred calls (Godot's message queue), including those queued while running.</summary>
		internal void FlushDeferred() {
			for (int guard = 0; guard < 1000; guard++) {
				Action[] batch;
				lock (deferred) {
					if (deferred.Count == 0) {
						return;
					}
					batch = deferred.ToArray();
					deferred.Clear();
				}
				foreach (var a in batch) {
					try {
						a();
					} catch (Exception e) {
						GD.ReportException(e, "deferred call");
					}
				}
			}
		}

		internal void NodeAdded(Node node) {
			EmitSignal("node_added", node);
		}
	}

	/// <summary>A one-shot timer made by SceneTree.CreateTimer; emits "timeout".</summary>
	public class SceneTreeTimer : Reference {
		[Signal] public delegate void timeout();

		public float TimeLeft { get; set; }
	}
#pragma warning restore CS8981

	/// <summary>
	/// Runs the continuations of async methods (await ToSignal) on the engine's thread, as Godot's
	/// synchronization context does; an exception from an async void method is printed, not fatal.
	/// </summary>
	internal sealed class EngineSynchronizationContext : SynchronizationContext {
		private readonly Queue<(SendOrPostCallback, object)> pending = new Queue<(SendOrPostCallback, object)>();

		public override void Post(SendOrPostCallback d, object state) {
			lock (pending) {
				pending.Enqueue((d, state));
			}
		}

		public override void Send(SendOrPostCallback d, object state) {
			d(state);
		}

		public override SynchronizationContext CreateCopy() {
			return this;
		}

		public void RunPending() {
			while (true) {
				(SendOrPostCallback, object) item;
				lock (pending) {
					if (pending.Count == 0) {
						return;
					}
					item = pending.Dequeue();
				}
				try {
					item.Item1(item.Item2);
				} catch (Exception e) {
					GD.ReportException(e, "async continuation");
				}
			}
		}
	}
}
