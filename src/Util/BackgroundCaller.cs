using Godot;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

namespace ColorMatch.Util
{
	/// <summary>
	/// Runs actions without godotThreadSafe on the main thread in _Process. Actions with
	/// godotThreadSafe run on one worker thread.
	/// </summary>
	public class BackgroundCaller : Node
	{
		// Maximum amount of time to spend synchronously executing the queue in one frame.
		// Longer jobs remain in the queue until next frame.
		public uint MaxBlockingExecutionTimeMsecs = 15;

		// Function queues for synchronous calls and those to be made on background threads.
		private Queue<Action> threadSafeActions;
		private Queue<Action> actions;

		private Stopwatch stopwatch;

		// Thread management
		private EventWaitHandle threadWaitHandle;

		// Thread handling asynchronous action, or null
		private System.Threading.Thread safeThread;

		public BackgroundCaller()
		{
			threadSafeActions = new Queue<Action>();
			actions = new Queue<Action>();
			stopwatch = new Stopwatch();
		}

		public void CallBackground(Action action, bool godotThreadSafe = false)
		{
			if (!godotThreadSafe)
			{
				lock (actions)
				{
					actions.Enqueue(action);
				}
			}
			else
			{
				lock (threadSafeActions)
				{
					threadSafeActions.Enqueue(action);
					// A worker is created lazily and recreated only after the old one has stopped.
					// The lock prevents two workers being started.
					if (safeThread == null || safeThread.ThreadState == System.Threading.ThreadState.Stopped)
					{
						// AutoReset starting signalled: the first WaitOne returns at once, and
						// each Set wakes the worker for one pass.
						threadWaitHandle = new EventWaitHandle(true, EventResetMode.AutoReset);

						safeThread = new System.Threading.Thread(ProcessThreadSafe)
						{
							Name = "BackgroundCaller Safe Worker",
							Priority = ThreadPriority.BelowNormal
						};
						safeThread.Start();
					}
					threadWaitHandle.Set();
				}
			}
		}

		public override void _Process(float delta)
		{
			stopwatch.Restart();
			while (true)
			{
				Action action = null;
				lock (actions)
				{
					action = actions.Count > 0 ? actions.Dequeue() : null;
				}
				if (action == null) break;
				action();
				// The budget is checked after each action, so at least one action runs per frame
				// and a long action can overrun 15 ms.
				if (stopwatch.ElapsedMilliseconds >= MaxBlockingExecutionTimeMsecs) break;
			}
			stopwatch.Stop();
		}

		private void ProcessThreadSafe()
		{
			// The loop never exits. Each exception is logged so one failing action does not stop
			// the worker.
			while (true)
			{
				try
				{
					Action action = null;
					lock (threadSafeActions)
					{
						action = threadSafeActions.Count > 0 ? threadSafeActions.Dequeue() : null;
					}

					if (action != null)
					{
						action();
					}
					else
					{
						threadWaitHandle.WaitOne();
					}
				}
				catch (Exception e)
				{
					GD.PushError(e.ToString());
				}
			}
		}
	}
}
