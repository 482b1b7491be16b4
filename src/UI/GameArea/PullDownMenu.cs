/*
 * Shows an abstract panel that slides down from above the screen when opened and back up when
 * closed, using one tween owned by the panel. Init must run before any transition, because it
 * creates that tween. Opening pushes the panel onto the Android back-key stack. Closing pops it
 * only when the slide-up finishes, then emits Closed.
 */
using ColorMatch.Util;
using ColorMatch.Util.Android;
using Godot;
using Object = Godot.Object;

namespace ColorMatch.UI.GameArea
{
  public abstract class PullDownMenu : Control, IAndroidKeyListener
  {
    [Node("CloseButton")]
    protected Button closeButton;
    [Node("ButtonSound")]
    protected AudioStreamPlayer buttonSound;

    protected string AndroidKeyStackLayer { get; set; }
    public bool IsOpen { get; private set; }

    private bool enabled;
    private Tween transitionTween;

    /// <summary>
    /// Subclasses must call this; the tween it creates is needed by both transitions.
    /// </summary>
    public virtual void Init()
    {
      transitionTween = new Tween();
      AddChild(transitionTween);

      closeButton.Connect("pressed", this, nameof(OnCloseButtonPressed));
      enabled = true;
      AndroidKeyStackLayer = null;
    }

    #region Godot Overrides
    public override void _Ready()
    {
      // The panel starts hidden just above the top edge, one full height up.
      RectPosition = new Vector2(0, -RectSize.y);
      Visible = false;
    }
    #endregion

    #region Public
    public void TransitionOpen()
    {
      if (!IsOpen)
      {
        // A pending close is cancelled, so its completion cannot hide the panel or pop the key
        // listener after this open.
        transitionTween.RemoveAll();
        if (transitionTween.IsConnected("tween_all_completed", this, nameof(OnTransitionCloseCompleted)))
        {
          transitionTween.Disconnect("tween_all_completed", this, nameof(OnTransitionCloseCompleted));
        }
        const float duration = 0.3f;
        // Slides from wherever the panel is now, so a close that was cut off continues smoothly
        // from its current spot.
        transitionTween.InterpolateProperty(this, "rect_position", RectPosition, new Vector2(0, 0), duration, Tween.TransitionType.Sine, Tween.EaseType.Out);
        transitionTween.Start();
        Visible = true;
        buttonSound.Play();

        IsOpen = true;
        Enabled = true;
        // The listener stays on the back-key stack until the close animation completes.
        AndroidKeyStackManager.Instance.PushListener(this, AndroidKeyStackLayer);
      }
    }

    public void TransitionClose()
    {
      if (IsOpen)
      {
        transitionTween.RemoveAll();
        const float duration = 0.2f;
        transitionTween.InterpolateProperty(this, "rect_position", RectPosition, new Vector2(0, -RectSize.y), duration, Tween.TransitionType.Linear, Tween.EaseType.In);
        // One-shot, so each close runs its completion once and the connection does not pile up.
        transitionTween.Connect("tween_all_completed", this, nameof(OnTransitionCloseCompleted), null, (uint)Object.ConnectFlags.Oneshot);
        transitionTween.Start();
        buttonSound.Play();

        // Marked closed straight away, so a repeated close call during the slide does nothing.
        IsOpen = false;
        Enabled = false;
      }
    }

    public virtual bool Enabled
    {
      get => enabled;
      protected set
      {
        enabled = value;
        // While disabled, the close button lets mouse input through untouched, so it cannot start
        // another close.
        closeButton.MouseFilter = enabled ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
      }
    }
    #endregion

    #region Private
    private void OnTransitionCloseCompleted()
    {
      Visible = false;
      AndroidKeyStackManager.Instance.PopListener(this, AndroidKeyStackLayer);
      EmitSignal(nameof(Closed));
    }

    protected void OnCloseButtonPressed()
    {
      TransitionClose();
    }
    #endregion

    #region Android Interface

    public virtual void OnAndroidBackButton()
    {
      // The back key closes the panel only while it is enabled, meaning open.
      if (Enabled)
      {
        OnCloseButtonPressed();
      }
    }
    #endregion

    [Signal]
    public delegate void Closed();
  }
}
