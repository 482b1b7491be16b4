/*
 * A Popup2 for locked chapters that switches between a plain locked message and a label showing
 * the unlock threshold.
 */
using ColorMatch.UI;
using ColorMatch.Util;
using Godot;

namespace ColorMatch.UI.PuzzleSelect
{
    [PackedScene("res://UI/PuzzleSelect/ChapterLockedPopup.tscn")]
    public class ChapterLockedPopup : Popup2
    {
        // Node caches
        [Node("LockedLabel")]
        protected Label lockedLabel;

        [Node("EarlyLockedLabel")]
        protected DataLabel earlyLockedLabel;



        // Constructor and Godot callbacks
        public ChapterLockedPopup()
        {
            // Left blank
        }

		
		
		
        #region Public methods

        public void Init()
        {
            // Init is simply the zero case, which shows the plain locked label.
            UnlockAt(0);
        }
		
		
        /// <summary>
        /// Zero shows lockedLabel. Any other value shows earlyLockedLabel instead, but only a
        /// positive value writes its "UnlockAt" text, so a negative value shows the label with
        /// whatever text it had before.
        /// </summary>
        public void UnlockAt(int unlockAt)
        {
            if (unlockAt > 0)
            {
                earlyLockedLabel.TextData("UnlockAt", unlockAt);
            }
            
            lockedLabel.Visible = (unlockAt == 0);
            earlyLockedLabel.Visible = (!lockedLabel.Visible);
        }
        

        #endregion
    }
}
