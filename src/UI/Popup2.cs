using ColorMatch.Util.Android;
using Godot;

namespace ColorMatch.UI
{
    /// <summary>
    /// <para>Extends PopupPanel with a few more basic features like providing a message. This also handles a lot of
    /// boilerplate stuff</para>
    /// 
    /// <para>Features: Android back button dismisses the popup and calls cancelled or confirmed based when there is a 
    /// cancel button or not.</para>
    /// </summary>
    [Tool]
    public class Popup2 : PopupPanel, IAndroidKeyListener
    {
        //Exportables
        [Export] public bool AutoClose = true;// Call PopupHideTransition() after button pressed

        /// <summary>
        /// Read once in _Ready. Hiding or showing the cancel button later does not change what the
        /// back key does.
        /// </summary>
        private bool hasCancelButton;         // Whether this popup has a cancel button or not. This determines if the Android Back key calls Cancelled or Confirmed

        //Cached Nodes
        private AudioStreamPlayer confirmSound; // For pop-up sounds. I wrote this because Button sound causes an infinite loop in editor.
        private AudioStreamPlayer buttonSound;  // Other buttons get their own sound
        private Tween transitionTween;          // Popup slides in from the bottom of the screen and slides out through the top


        //Signals
        [Signal] public delegate void Confirmed();
        [Signal] public delegate void Cancelled();



        // Constructor and Godot callbacks
        public Popup2()
        {
            // Create the tween used for the show and hide transitions
            this.transitionTween = new Tween();
            // Created in the constructor rather than _Ready, so the transitions have a tween even
            // before the node enters the tree.
            this.AddChild(this.transitionTween);
        }

        public override void _Ready()
        {
            ((Button)FindNode("ConfirmButton", recursive: true, owned: true)).Connect("pressed", this, nameof(OnConfirmButtonPressed));

            var cancelButton = FindNode("CancelButton", recursive: true, owned: true);
            if (cancelButton != null)
            {
                ((Button)cancelButton).Connect("pressed", this, nameof(OnCancelButtonPressed));
            }
            this.hasCancelButton = cancelButton != null && ((Button)cancelButton).Visible;

            // Both sounds are optional. `as` leaves them null, and they are checked before
            // playing.
            confirmSound = FindNode("ConfirmSound", recursive: true, owned: true) as AudioStreamPlayer;
            buttonSound = FindNode("ButtonSound", recursive: true, owned: true) as AudioStreamPlayer;
        }



        //Public methods

        /// <summary>
        /// Call this instead of PopupCentered to trigger the tween and play the confirmation sound
        /// </summary>
        public void PopupCenteredTransition(Vector2? size = null)
        {
            // Centering first yields the final on-screen position, which the slide-in uses as its
            // target.
            base.PopupCentered(size);
            Vector2 position = this.RectPosition;

            // Drops a hide still in progress. Without the disconnect, its one-shot completion
            // would call Hide on the popup being shown.
            this.transitionTween.RemoveAll();
            if (this.transitionTween.IsConnected("tween_all_completed", this, nameof(OnPopupHideTransitionCompleted)))
            {
                this.transitionTween.Disconnect("tween_all_completed", this, nameof(OnPopupHideTransitionCompleted));
            }

            float duration = 0.45f;
            // Slides in from the bottom edge of the viewport.
            float startYPos = this.GetViewportRect().Size.y;

            this.transitionTween.InterpolateProperty(
                this, "rect_position",
                new Vector2(position.x, startYPos), position, duration,
                Tween.TransitionType.Quart, Tween.EaseType.Out, 0f
            );


            this.transitionTween.InterpolateProperty(
                this, "modulate:a",
                0, 1, duration,
                Tween.TransitionType.Quart, Tween.EaseType.Out, 0f
            );

            this.transitionTween.Start();

            // Start the menu offscreen
            this.RectPosition = new Vector2(position.x, startYPos);

            if (confirmSound != null)
            {
                confirmSound.Play(0);
            }

            AndroidKeyStackManager.Instance.PushListener(this);
        }



        // Hide
        public void PopupHideTransition()
        {
            this.transitionTween.RemoveAll();

            float duration = 0.55f;
            // Ends fully above the top edge. A 300-high popup ends at y = -300.
            float endYPos = 0 - this.RectSize.y;
            this.transitionTween.InterpolateProperty(
                this, "rect_position",
                this.RectPosition, new Vector2(this.RectPosition.x, endYPos), duration,
                Tween.TransitionType.Quart, Tween.EaseType.Out, 0f
            );

            this.transitionTween.InterpolateProperty(
                this, "modulate:a",
                1, 0, duration,
                Tween.TransitionType.Quart, Tween.EaseType.Out, 0f
            );

            // Oneshot removes the connection after it fires, so repeated hides do not stack
            // handlers.
            this.transitionTween.Connect("tween_all_completed", this, nameof(OnPopupHideTransitionCompleted), null, (uint)ConnectFlags.Oneshot);

            this.transitionTween.Start();

            // Popped when the hide starts, so the back key no longer reaches this popup during the
            // slide-out.
            AndroidKeyStackManager.Instance.PopListener(this);
        }


        /// <summary>
        /// Callback that calls the base method to hide the popup
        /// </summary>
        private void OnPopupHideTransitionCompleted()
        {
            // Hide the popup panel for real
            base.Hide();
        }
        // End popup hide transition



        /// <summary>
        /// All inheritors classes can validate their form by overriding this method.
        /// </summary>
        /// <returns>False if the form is invalid and should block validation</returns>
        protected virtual bool IsFormValid() { return true; }


        /// <summary>
        /// Validates the form and, when it is valid, passes "Confirmed" to OnButtonPressed
        /// </summary>
        protected virtual void OnConfirmButtonPressed()
        {
            if (this.IsFormValid())
            {
                OnButtonPressed("Confirmed");
            }
        }


        /// <summary>
        /// Passes "Cancelled" to OnButtonPressed
        /// </summary>
        protected virtual void OnCancelButtonPressed()
        {
            OnButtonPressed("Cancelled");
        }


        /// <summary>
        /// Called by the inheriting Popup2 to handle popup signals
        /// </summary>
        /// <param name="buttonEvent">Whether the popup was confirmed or cancelled</param>
        protected void OnButtonPressed(string buttonEvent)
        {
            if (this.buttonSound != null)
            {
                buttonSound.Play(0);
            }

            // Presses during any transition, including the slide-in, play the sound but emit
            // nothing.
            if (!transitionTween.IsActive())
            {
                if (AutoClose)
                {
                    PopupHideTransition();
                }

                // buttonEvent must be a declared signal name, "Confirmed" or "Cancelled". The hide
                // has already started when handlers run.
                EmitSignal(buttonEvent);
            }
        }


        // Android back key support

        public void OnAndroidBackButton()
        {
            // Without a visible cancel button, the back key confirms, and that still goes through
            // IsFormValid.
            if (hasCancelButton)
            {
                OnCancelButtonPressed();
            }
            else
            {
                OnConfirmButtonPressed();
            }
        }
    }
}
