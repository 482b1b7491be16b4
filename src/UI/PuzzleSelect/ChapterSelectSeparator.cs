/*
 * Sets up the divider between chapter groups. Init shows the icon for the group type and, when an
 * unlock chapter number is given, an unlock hint showing that number; HideUnlockHint removes the
 * hint later.
 */
using ColorMatch.UI.GameArea;
using ColorMatch.Util;
using Godot;

namespace ColorMatch.UI.PuzzleSelect
{
    [PackedScene("res://UI/PuzzleSelect/ChapterSelectSeparator.tscn")]
    public class ChapterSelectSeparator : Control
    {
        [Node("HexIcon")]
        private Control hexIcon;

        [Node("RectIcon")]
        private Control rectIcon;

        [Node("UnlockWrapper")]
        private Control unlockWrapper;

        [Node("UnlockLabel")]
        private DataLabel unlockLabel;

        public void Init(ChapterDefinition.ChapterGroupIcon groupIcon, int? unlockAt)
        {
            // Both icons start hidden so that exactly one is visible after the switch; any other
            // icon value throws.
            this.hexIcon.Visible = this.rectIcon.Visible = false;
            switch (groupIcon)
            {
                case ChapterDefinition.ChapterGroupIcon.Rect:
                    this.rectIcon.Visible = true;
                    break;
                case ChapterDefinition.ChapterGroupIcon.Hex:
                    this.hexIcon.Visible = true;
                    break;
                default:
                    throw new System.NotImplementedException();
            }

            // A null unlockAt hides the hint; otherwise ChapterNum shows its value.
            this.unlockWrapper.Visible = unlockAt != null;
            if(unlockAt != null) {
                this.unlockLabel.TextData("ChapterNum", unlockAt.Value);
            }
        }

        public void HideUnlockHint()
        {
            this.unlockWrapper.Visible = false;
        }
    }
}
