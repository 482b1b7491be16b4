// Stand-in for Godot 3's C# API (GodotSharp 3.x): Popup and PopupPanel.
// A stand-in, not an engine: a popup is a control hidden until popped up; PopupCentered
// places it in the middle of the viewport as Godot 3 does. Nothing is drawn.
namespace Godot {
	public class Popup : Control {
		public const int NotificationPostPopup = 80;
		public const int NotificationPopupHide = 81;

		[Signal] public delegate void about_to_show();
		[Signal] public delegate void popup_hide();

		private bool poppedUp;

		public Popup() {
			// As in Godot 3, a popup starts hidden.
			Visible = false;
		}

		internal override void EngineNotification(int what) {
			base.EngineNotification(what);
			if (what == NotificationVisibilityChanged && poppedUp && !Visible) {
				poppedUp = false;
				Notification(NotificationPopupHide);
				EmitSignal("popup_hide");
			}
		}

		/// <summary>Shows the popup, in the given bounds when they have an area (Godot's popup()).</summary>
		public void Popup_(Rect2? bounds = null) {
			EmitSignal("about_to_show");
			Visible = true;
			if (bounds.HasValue && !bounds.Value.HasNoArea()) {
				RectSize = bounds.Value.Size;
				RectPosition = bounds.Value.Position;
			}
			Notification(NotificationPostPopup);
			poppedUp = true;
		}

		/// <summary>Shows the popup in the middle of the viewport, at the given size or its own.</summary>
		public void PopupCentered(Vector2? size = null) {
			Vector2 windowSize = GetViewportRect().Size;
			Vector2 popupSize = size ?? Vector2.Zero;
			if (popupSize == Vector2.Zero) {
				popupSize = RectSize;
			}
			var rect = new Rect2(((windowSize - popupSize) / 2.0f).Floor(), popupSize);
			Popup_(rect);
		}
	}

	public class PopupPanel : Popup {
	}
}
