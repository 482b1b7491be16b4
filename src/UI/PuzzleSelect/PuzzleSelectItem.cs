/*
 * Shows one puzzle in the selection scroller: a miniature preview built from the shared shape
 * pool, plus play, replay and complete icons. Init must run before the node enters the tree, or
 * _Ready throws. RefreshPreview recycles the old preview and builds a new one, attaching it only
 * while ShouldRenderPreview is true; turning that on later attaches the waiting preview.
 * PuzzleSelectItemPlayMarker separately draws a triangle sized and tinted through exported
 * properties.
 */
using Godot;
using ColorMatch.Data;
using System;
using ColorMatch.Game;
using ColorMatch.UI.GameArea;
using ColorMatch.Util;

namespace ColorMatch.UI.PuzzleSelect
{
    [PackedScene("res://UI/PuzzleSelect/PuzzleSelectItem.tscn")]
    public class PuzzleSelectItem : Control
    {
        [Node("PreviewContainer")]
        private MarginContainer previewContainer;

        [Node("MatchAreaWrapper")]
        private MatchAreaControl matchAreaWrapper;
        private MatchAreaLite matchArea;

        [Node("PlayIcon")]
        private Control playIcon;

        [Node("ReplayIcon")]
        private Control replayIcon;

        [Node("CompleteIcon")]
        private Control completeIcon;

        public PuzzleDefinition PuzzleDefinition { get; private set; }
        private NodePool<MatchShapeBase> pool;

        public void Init(PuzzleDefinition def, MatchAreaProgressState previousState, bool completed, NodePool<MatchShapeBase> pool)
        {
            PuzzleDefinition = def;
            this.pool = pool;

            if (def.Layout == PuzzleDefinition.LayoutAlgorithm.Hex)
            {
                // Hex layouts get 18 more on each of the four margins, for example 10 becomes 28.
                // Each Init call adds it again.
                var EXTRA_HEX_MARGIN = 18;
                previewContainer.Set("custom_constants/margin_top", (int)previewContainer.Get("custom_constants/margin_top") + EXTRA_HEX_MARGIN);
                previewContainer.Set("custom_constants/margin_right", (int)previewContainer.Get("custom_constants/margin_right") + EXTRA_HEX_MARGIN);
                previewContainer.Set("custom_constants/margin_bottom", (int)previewContainer.Get("custom_constants/margin_bottom") + EXTRA_HEX_MARGIN);
                previewContainer.Set("custom_constants/margin_left", (int)previewContainer.Get("custom_constants/margin_left") + EXTRA_HEX_MARGIN);
            }

            // The wrapper starts hidden, so RefreshPreview builds the preview without attaching
            // it.
            this.matchAreaWrapper.Visible = false; // Don't render until requested
            RefreshPreview(previousState, completed);
        }

        public override void _Ready()
        {
            if (PuzzleDefinition == null)
            {
                throw new System.InvalidOperationException("Init property must be called before using this object");
            }
        }

        public void RefreshPreview(MatchAreaProgressState newState, bool completed)
        {
            // The old preview is detached first and its shapes returned through QueueRecycleFree
            // before a replacement is created from the same pool.
            if (matchArea != null)
            {
                if (this.matchArea.GetParent() != null)
                {
                    this.matchAreaWrapper.RemoveChild(this.matchArea);
                }
                matchArea.QueueRecycleFree();
            }
            matchArea = new MatchAreaLite(PuzzleDefinition, newState, this.pool);
            if (ShouldRenderPreview)
            {
                matchAreaWrapper.AddChild(matchArea);
            }

            // Replay shows only for a completed puzzle with no saved progress, and play shows
            // otherwise. For example, a completed puzzle with progress saved shows play plus the
            // complete mark.
            this.playIcon.Visible = !(this.replayIcon.Visible = (newState == null && completed));
            this.completeIcon.Visible = completed;
        }

        public Rect2 GetGlobalPreviewRect()
        {
            return matchAreaWrapper.GetGlobalRect();
        }

        public bool ShouldRenderPreview
        {
            get
            {
                return matchAreaWrapper.Visible;
            }
            set
            {
                // Only a real change acts. Turning it on attaches a preview built while hidden;
                // turning it off hides the wrapper but keeps the preview attached.
                var shouldUpdateVisibility = value != matchAreaWrapper.Visible;
                if (shouldUpdateVisibility)
                {
                    if (matchArea.GetParent() == null && value == true)
                    {
                        matchAreaWrapper.AddChild(matchArea);
                    }
                    matchAreaWrapper.Visible = value;
                }
            }
        }

        public void QueueRecycleFree()
        {
            // Returns the preview's shapes to the pool before freeing the item itself.
            if (matchArea != null)
            {
                matchArea.QueueRecycleFree();
            }
            QueueFree();
        }
    }

    public class PuzzleSelectItemPlayMarker : Node2D
    {
        private Vector2 size;
        private Color color = new Godot.Color(0.808f, 0.816f, 0.855f, 0.5f);

        public override void _Draw()
        {
            // A right-pointing triangle spanning size: the left edge runs top to bottom, and the
            // tip sits at the middle of the right edge.
            var points = new Vector2[] {
                new Vector2(0,0),
                new Vector2(size.x, size.y / 2),
                new Vector2(0, size.y),
            };
            this.DrawColoredPolygon(points, this.color);
        }

        [Export]
        public Vector2 Size
        {
            get => size;
            set
            {
                // Update queues a redraw so the new size or color appears.
                size = value;
                Update();
            }
        }

        [Export]
        public Color Color
        {
            get => color;
            set
            {
                color = value;
                Update();
            }
        }
    }
}
