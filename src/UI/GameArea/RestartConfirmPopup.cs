/*
 * Confirmation popup shown before a restart; its Init does nothing.
 */
using ColorMatch.Util;
using Godot;

namespace ColorMatch.UI.GameArea
{
    [PackedScene("res://UI/GameArea/RestartConfirmPopup.tscn")]
    public class RestartConfirmPopup : Popup2
    {
        public void Init()
        {
        }
    }
}
