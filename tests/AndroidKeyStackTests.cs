/*
 * Checks how AndroidKeyStackManager sends a back request to the listeners it holds. Each listener
 * appends its name to a shared list when it is called. The local Back function raises the go-back
 * notification on the tree and expects exactly one name in that list, so the test fails if a
 * request reaches more than one listener.
 */
using System.Collections.Generic;
using ColorMatch.Util.Android;
using Godot;
using Xunit;

namespace ColorMatch.Tests
{
	public class AndroidKeyStackTests
	{
		private class Listener : IAndroidKeyListener
		{
			private readonly List<string> calls;
			private readonly string name;

			public Listener(List<string> calls, string name)
			{
				this.calls = calls;
				this.name = name;
			}

			public void OnAndroidBackButton()
			{
				calls.Add(name);
			}
		}

		[Fact]
		public void TheBackRequestReachesOnlyTheListenerOnTopOfTheStack()
		{
			var tree = new SceneTree();
			var main = new Node();
			tree.Root.AddChild(main);
			AndroidKeyStackManager.Init(main);
			var calls = new List<string>();
			var screen = new Listener(calls, "screen");
			var menu = new Listener(calls, "menu");
			var popup = new Listener(calls, "popup");
			var stack = AndroidKeyStackManager.Instance;
			// The list is cleared first, so each check sees only the calls made by this one
			// request.
			void Back(string expected)
			{
				calls.Clear();
				tree.Notification(MainLoop.NotificationWmGoBackRequest);
				Assert.Equal(new[] { expected }, calls);
			}

			stack.PushListener(screen);
			stack.PushListener(popup, "popups");
			stack.PushListener(menu);
			// A named layer lies above the default one, whatever was pushed since.
			Back("popup");
			stack.PopListener(popup, "popups");
			Back("menu");
			// screen is already at the bottom of the default layer; pushing it again puts a second
			// entry above menu.
			stack.PushListener(screen);
			Back("screen");
			// One pop removes only the top screen entry; the first screen entry stays under menu,
			// so menu answers.
			stack.PopListener(screen);
			Back("menu");
			// The listeners handle the request; the program goes on.
			Assert.False(tree.QuitRequested);
		}
	}
}
