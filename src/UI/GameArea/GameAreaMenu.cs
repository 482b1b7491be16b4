/*
 * Pull-down menu with restart, exit and settings buttons. Restart emits its signal at once and
 * leaves closing to the listener. Exit and settings first close the menu and emit their signal
 * only when a single Closed signal arrives. Disabling the menu makes its buttons ignore mouse
 * input.
 */
using ColorMatch.Util;
using Godot;
using Object = Godot.Object;

namespace ColorMatch.UI.GameArea
{
    [PackedScene("res://UI/GameArea/GameAreaMenu.tscn")]
    public class GameAreaMenu : PullDownMenu
    {
        #region Signals

        /// <summary>
        /// Emitted after this menu's buttons are pressed and any exit animations are completed.
        /// </summary>
        [Signal]
        public delegate void RestartPuzzle();
        [Signal]
        public delegate void ExitPuzzle();
        [Signal]
        public delegate void Settings();

        #endregion

        [Node("RestartButton")]
        private Button restartButton;
        [Node("ExitButton")]
        private Button exitButton;
        [Node("SettingsButton")]
        private Button settingsButton;

        [Node("SafeAreaSpacer")]
        private Control safeAreaSpacer;
        [Node("SafeAreaSpacerButton")]
        private Control buttonSafeAreaSpacer;

        [Node("ButtonsMargin")]
        private MarginContainer buttonsMarginContainer;

        /// <summary>
        /// Button handlers are connected before the base Init runs.
        /// </summary>
        public override void Init()
        {
            restartButton.Connect("pressed", this, nameof(OnRestartButtonPressed));
            exitButton.Connect("pressed", this, nameof(OnExitButtonPressed));
            settingsButton.Connect("pressed", this, nameof(OnSettingsButtonPressed));

            base.Init();
        }

        public override void _Ready()
        {
            // The button spacer copies the top spacer's minimum size before the base class
            // readies.
            buttonSafeAreaSpacer.RectMinSize = safeAreaSpacer.RectMinSize;

            base._Ready();
        }

        public override bool Enabled
        {
            get => base.Enabled;
            protected set
            {
                base.Enabled = value;
                // While disabled, the Ignore filter keeps all three buttons from receiving mouse
                // events.
                restartButton.MouseFilter =
                    exitButton.MouseFilter =
                        settingsButton.MouseFilter = base.Enabled ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
            }
        }

        private void OnRestartButtonPressed()
        {
            buttonSound.Play();
            // The menu stays open here; GameArea closes it only after the restart is confirmed.
            EmitSignal(nameof(RestartPuzzle));
        }

        private void OnExitButtonPressed()
        {
            buttonSound.Play();
            TransitionClose();
            // The oneshot connection means ExitPuzzle fires once per press, after the close
            // animation.
            Connect(nameof(Closed), this, nameof(OnTransitionForExitCompleted),
                null, (uint)ConnectFlags.Oneshot);
        }

        private void OnTransitionForExitCompleted()
        {
            EmitSignal(nameof(ExitPuzzle));
        }

        private void OnSettingsButtonPressed()
        {
            buttonSound.Play();
            TransitionClose();
            Connect(nameof(Closed), this, nameof(OnTransitionForSettingsCompleted),
                null, (uint)ConnectFlags.Oneshot);
        }

        private void OnTransitionForSettingsCompleted()
        {
            EmitSignal(nameof(Settings));
        }
    }
}
