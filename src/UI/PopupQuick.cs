/*
 * A Popup2 scene that shows a message with a confirm button and an optional cancel button, using
 * fields marked with Node attributes. Init writes straight into those fields, so they must already
 * be set when it runs.
 */
using ColorMatch.Util;
using Godot;

namespace ColorMatch.UI
{
    [PackedScene("res://UI/PopupQuick.tscn")]
    public class PopupQuick : Popup2
    {
        // Node caches
        [Node("MessageLabel")]
        private Label messageLabel;

        [Node("ConfirmButton")]
        private Button confirmButton;

        [Node("CancelButton")]
        private Button cancelButton;


        // Signals / Events
        [Signal] public delegate void Never();


		// Constructors and initialization
        public PopupQuick()
        {
            // Left blank
        }
        

        public void Init(string messageBody, string confirmText, string cancelText = null)
        {
            this.messageLabel.Text = messageBody;
            this.confirmButton.Text = confirmText;
            // A null or empty cancelText hides the cancel button. Popup2 reads that visibility in
            // _Ready to decide whether the back key cancels or confirms, so changing it later does
            // not change that choice.
            this.cancelButton.Visible = !string.IsNullOrEmpty(cancelText);
            this.cancelButton.Text = cancelText ?? "";
        }


		
        // Public properties
        public string MessageBody
        {
            get { return this.messageLabel.Text; }
            set{ this.messageLabel.Text = value; }
        }
    }
}
