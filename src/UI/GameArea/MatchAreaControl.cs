/*
 * Keeps its single MatchAreaBase child sized to its own rect. Resizing happens on its own resize
 * and whenever a node added to the tree has this control as its parent. It throws if there are
 * more children or the child is another type.
 */
using System;
using ColorMatch.Game;
using Godot;
using Object = Godot.Object;

namespace ColorMatch.UI.GameArea
{
    public class MatchAreaControl : Control
    {
        public override void _Ready()
        {
            if (!IsConnected("resized", this, nameof(OnResize)))
            {
                Connect("resized", this, nameof(OnResize));
            }

            // node_added fires for the whole tree; the handler filters to direct children.
            if (!GetTree().IsConnected("node_added", this, nameof(OnNodeAddedToSceneTree)))
            {
                GetTree().Connect("node_added", this, nameof(OnNodeAddedToSceneTree));
            }

            OnResize();
        }

        private void OnResize()
        {
            var numChildren = GetChildCount();

            // Must have exactly one child -- the MatchArea.
            if (GetChildCount() > 0)
            {
                var matchArea = GetChild(0) as MatchAreaBase;
                if (numChildren > 1 || matchArea == null)
                {
                    throw new InvalidOperationException("A MatchAreaControl expects a single MatchAreaBase child.");
                }

                matchArea.Size = RectSize;
            }
        }

        private void OnNodeAddedToSceneTree(Node node)
        {
            if (node.GetParent() != this) return;
            OnResize();
        }
    }
}
