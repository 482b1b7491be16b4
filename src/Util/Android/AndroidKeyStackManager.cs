using System.Collections.Generic;
using Godot;

namespace ColorMatch.Util.Android
{
    /// <summary>
    /// Hands Android's back request to the listener on top of the stack: the most recently pushed
    /// listener of the highest layer that has any. The default layer (null) is the lowest; named
    /// layers lie above it in the order they were first used.
    /// </summary>
    public class AndroidKeyStackManager : Node
    {
        public static AndroidKeyStackManager Instance { get; private set; }

        private readonly List<string> layerOrder = new List<string> { null };
        private readonly Dictionary<string, List<IAndroidKeyListener>> namedLayers = new Dictionary<string, List<IAndroidKeyListener>>();
        private readonly List<IAndroidKeyListener> defaultLayer = new List<IAndroidKeyListener>();

        /// <summary>
        /// Creates the manager as a child of the given node, which receives the back request propagated from the root.
        /// </summary>
        public static void Init(Node root)
        {
            Instance = new AndroidKeyStackManager { Name = nameof(AndroidKeyStackManager) };
            root.AddChild(Instance);
        }

        public override void _EnterTree()
        {
            // The back request is handled by the listeners, not by quitting.
            GetTree().SetQuitOnGoBack(false);
        }

        public void PushListener(IAndroidKeyListener listener, string layer = null)
        {
            var listeners = GetLayer(layer);
            listeners.Remove(listener);
            listeners.Add(listener);
        }

        public void PopListener(IAndroidKeyListener listener, string layer = null)
        {
            GetLayer(layer).Remove(listener);
        }

        public override void _Notification(int what)
        {
            if (what == MainLoop.NotificationWmGoBackRequest)
            {
                for (var i = layerOrder.Count - 1; i >= 0; i--)
                {
                    var listeners = GetLayer(layerOrder[i]);
                    if (listeners.Count > 0)
                    {
                        listeners[listeners.Count - 1].OnAndroidBackButton();
                        break;
                    }
                }
            }
        }

        private List<IAndroidKeyListener> GetLayer(string layer)
        {
            if (layer == null)
            {
                return defaultLayer;
            }

            if (!namedLayers.TryGetValue(layer, out var listeners))
            {
                listeners = new List<IAndroidKeyListener>();
                namedLayers.Add(layer, listeners);
                layerOrder.Add(layer);
            }

            return listeners;
        }
    }
}
