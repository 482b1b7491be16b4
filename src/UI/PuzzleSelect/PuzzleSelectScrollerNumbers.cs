/*
 * Shows a row of one-based card numbers under the scroller, sliding it so the fractional Position
 * sits at the center and fading and shrinking each number by its distance from that position. Init
 * must run before Count is first set, so that the template is detached and only its copies are
 * shown.
 */
using ColorMatch;
using ColorMatch.UI;
using ColorMatch.Util;
using Godot;
using System.Linq;

namespace ColorMatch.UI.PuzzleSelect {
    [PackedScene("res://UI/PuzzleSelect/PuzzleSelectScrollerNumbers.tscn")]
    public class PuzzleSelectScrollerNumbers: Control {
        [Node("ItemTemplate")]
        private Control itemTemplate;
        [Node("ItemContainer")]
        private Control scrollContainer;
        private float position;

        public void Init() {
            itemTemplate.GetParent().RemoveChild(itemTemplate);
        }

        /// <summary>
        /// Re-applies the layout on every redraw, so size changes re-center the row.
        /// </summary>
        public override void _Draw() {
            OnPositionChanged();
            base._Draw();
        }

        /// <summary>
        /// Rebuilds the row from the detached template; each label's pivot is centered so its
        /// scaling stays centered.
        /// </summary>
        private void CreateNumberItems(int count) {
            foreach (Control child in scrollContainer.GetChildren().Cast<Control>()) {
                scrollContainer.RemoveChild(child);
                child.QueueFree();
            }

            for (int i = 0; i < count; i++) {
                Control item = itemTemplate.Duplicate(15) as Control;
                FormatLabel label = item.FindNode("NumLabel", true, false) as FormatLabel;
                label.Data = i + 1;
                label.RectPivotOffset = label.RectSize / 2;
                scrollContainer.AddChild(item);
            }
        }

        /// <summary>
        /// Assumes each number is as wide as the template, with no spacing. For example, Position 2
        /// with 60 px items shifts the row by -150 px plus half the width, which centers the third
        /// number. Opacity is 1.0 at distance 0 and about 0.43 at distance 1; scale runs from 1.0
        /// through 0.85 toward 0.7.
        /// </summary>
        private void OnPositionChanged() {
            float best_offset = -(itemTemplate.RectSize.x / 2) -position * itemTemplate.RectSize.x;
            scrollContainer.RectPosition = new Vector2(best_offset + RectSize.x / 2, scrollContainer.RectPosition.y);

            for(int i=0; i<scrollContainer.GetChildCount(); i++) {
                Control child = scrollContainer.GetChild(i) as Control;
                var dist = Mathf.Abs(position - i);
                float opacity_distance_multiplier = 0.15f + 1f / (dist + 0.5f) * .5f * 0.85f;
                child.Modulate = new Color(1,1,1,opacity_distance_multiplier);

                float text_scale_distance_multipler = 0.7f + 1f / (dist + 1f) * .3f;
                Label num_label = child.FindNode("NumLabel", true, false) as Label;
                num_label.RectScale = new Vector2(text_scale_distance_multipler, text_scale_distance_multipler);
            }
        }

        /// <summary>
        /// Write-only; rebuilds the numbers only when the count changes.
        /// </summary>
        public int Count {
            set {
                if(scrollContainer.GetChildCount() != value) {
                    CreateNumberItems(value);
                }
            }
        }

        public float Position {
            get => position;
            set {
                position = value;
                OnPositionChanged();
            }
        }
    }
}
