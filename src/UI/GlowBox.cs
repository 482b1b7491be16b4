/*
 * Keeps this nine-patch sized to its parent Control plus its patch margins. It connects to the
 * parent's resized signal when it is parented and disconnects when it is unparented. The size only
 * changes when the parent resizes, not when the box is first attached.
 */
using ColorMatch.UI.PuzzleSelect;
using ColorMatch.Util;
using ColorMatch.Util.Android;
using Godot;

namespace ColorMatch.UI
{
    /// <summary>
    /// <para>A ninepatch for use as a glow effect for providing borders on dynamically changing controls.</para>
    /// </summary>
    public class GlowBox : NinePatchRect
    {
        private Node parent; // Reference to parent for parent tracking


        public override void _Ready()
        {
            base._Ready();
        }

        public override void _Notification(int what)
        {
            switch (what)
            {
                case NotificationParented:
                    // A parent that is not a Control gives null here, so no signal is connected.
                    parent = GetParent() as Control;
					
                    if(parent != null)
                    {
                        parent.Connect("resized", this, nameof(OnParentResized));
                    }
                    break;
                case NotificationUnparented:
					
                    if (parent != null)
                    {
                        parent.Disconnect("resized", this, nameof(OnParentResized));
                    }
                    break;
            }
			
            base._Notification(what);
        }
		
        private void OnParentResized()
        {
            // A 200x100 parent with margins of 10 on every side gives a 220x120 box. Only the size
            // is set here, not the position.
            Vector2 parentSize = ((Control)GetParent()).RectSize;
            RectSize = new Vector2(
                parentSize.x + PatchMarginLeft + PatchMarginRight,
                parentSize.y + PatchMarginTop + PatchMarginBottom);
        }
    }
}
