// Stand-in for Godot 3's C# API (GodotSharp 3.x): Control, the base of the GUI.
// A stand-in, not an engine: nothing is drawn. There are no scene files to give controls anchors, so a
// control takes its parent's rect (the viewport's, at the top) until its size is set; a size change
// emits "resized" and NotificationResized. Theme constants come from overrides ("custom_constants/...").
using System;

namespace Godot {
#pragma warning disable CS8981
	public class Control : CanvasItem {
		public const int NotificationResized = 40;
		public const int NotificationThemeChanged = 45;

		public enum MouseFilterEnum {
			Stop = 0,
			Pass = 1,
			Ignore = 2,
		}

		[Flags]
		public enum SizeFlags {
			Fill = 1,
			Expand = 2,
			ExpandFill = 3,
			ShrinkCenter = 4,
			ShrinkEnd = 8,
		}

		[Signal] public delegate void resized();
		[Signal] public delegate void gui_input(InputEvent @event);
		[Signal] public delegate void minimum_size_changed();
		[Signal] public delegate void size_flags_changed();

		private Vector2 position = new Vector2(0, 0);
		private Vector2 size = new Vector2(0, 0);
		private bool sizeSet;
		private Vector2 lastSize = new Vector2(0, 0);
		private Vector2 scale = new Vector2(1, 1);
		private Vector2 minSize = new Vector2(0, 0);
		private int sizeFlagsHorizontal = (int)SizeFlags.Fill;
		private int sizeFlagsVertical = (int)SizeFlags.Fill;

		public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;

		public Vector2 RectPosition {
			get => position;
			set => position = value;
		}

		/// <summary>The size set, or (until one is set) the parent's size, the viewport's at the top; never below the minimum size.</summary>
		public Vector2 RectSize {
			get => EffectiveSize();
			set {
				size = value;
				sizeSet = true;
				CheckResized();
			}
		}

		public Vector2 RectScale {
			get => scale;
			set => scale = value;
		}

		public Vector2 RectPivotOffset { get; set; } = new Vector2(0, 0);

		public Vector2 RectMinSize {
			get => minSize;
			set {
				if (minSize == value) {
					return;
				}
				minSize = value;
				MinimumSizeChanged();
			}
		}

		public Vector2 RectGlobalPosition {
			get {
				var g = GlobalXform;
				return new Vector2(g.Ox, g.Oy);
			}
			set {
				var parentItem = ParentItem;
				RectPosition = parentItem == null ? value : parentItem.GlobalXform.Inverse().Apply(value);
			}
		}

		public int SizeFlagsHorizontal {
			get => sizeFlagsHorizontal;
			set {
				if (sizeFlagsHorizontal != value) {
					sizeFlagsHorizontal = value;
					SizeFlagsChanged();
				}
			}
		}

		public int SizeFlagsVertical {
			get => sizeFlagsVertical;
			set {
				if (sizeFlagsVertical != value) {
					sizeFlagsVertical = value;
					SizeFlagsChanged();
				}
			}
		}

		internal override Xform LocalXform {
			get {
				var pivot = RectPivotOffset;
				var x = Xform.Make(new Vector2(0, 0), 0, scale);
				x.Ox = position.x + pivot.x - (x.A * pivot.x + x.C * pivot.y);
				x.Oy = position.y + pivot.y - (x.B * pivot.x + x.D * pivot.y);
				return x;
			}
		}

		public Rect2 GetGlobalRect() {
			return new Rect2(RectGlobalPosition, RectSize);
		}

		/// <summary>Whether a point in the control's own coordinates is inside it (used to find the control under the mouse).</summary>
		public virtual bool HasPoint(Vector2 point) {
			var s = RectSize;
			return point.x >= 0 && point.y >= 0 && point.x < s.x && point.y < s.y;
		}

		#region Size

		internal bool SizeIsSet => sizeSet;

		private Vector2 EffectiveSize() {
			var s = sizeSet ? size : InheritedSize();
			var min = GetCombinedMinimumSize();
			return new Vector2(Math.Max(s.x, min.x), Math.Max(s.y, min.y));
		}

		private Vector2 InheritedSize() {
			if (!IsSetAsToplevel() && GetParent() is Control parentControl) {
				return parentControl.RectSize;
			}
			var vp = GetViewport();
			return vp != null ? vp.Size : new Vector2(0, 0);
		}

		/// <summary>Emits "resized" and NotificationResized when the size changed, and passes the change to the children that follow it.</summary>
		internal void CheckResized() {
			var now = EffectiveSize();
			if (now == lastSize) {
				return;
			}
			lastSize = now;
			if (IsInsideTree()) {
				Notification(NotificationResized);
				EmitSignal("resized");
			}
			foreach (var child in System.Linq.Enumerable.ToArray(ChildList)) {
				if (child is Control c && !c.sizeSet && c.IsInsideTree() == IsInsideTree()) {
					c.CheckResized();
				}
			}
		}

		public Vector2 GetMinimumSize() {
			if (ScriptReflection.Overrides(GetType(), "_GetMinimumSize")) {
				try {
					return _GetMinimumSize();
				} catch (Exception e) {
					GD.ReportException(e, $"{GetType().Name}._GetMinimumSize");
				}
			}
			return ComputeMinimumSize();
		}

		public virtual Vector2 _GetMinimumSize() {
			return new Vector2(0, 0);
		}

		/// <summary>The stand-in class's own minimum size (containers: from their children).</summary>
		internal virtual Vector2 ComputeMinimumSize() {
			return new Vector2(0, 0);
		}

		public Vector2 GetCombinedMinimumSize() {
			var m = GetMinimumSize();
			return new Vector2(Math.Max(m.x, minSize.x), Math.Max(m.y, minSize.y));
		}

		public void MinimumSizeChanged() {
			EmitSignal("minimum_size_changed");
			CheckResized();
			(GetParent() as Container)?.ChildMinimumSizeChanged();
		}

		private void SizeFlagsChanged() {
			EmitSignal("size_flags_changed");
			(GetParent() as Container)?.QueueSort();
		}

		internal void ChildVisibilityChanged(CanvasItem child) {
			if (this is Container container && child is Control) {
				container.ChildMinimumSizeChanged();
			}
		}

		#endregion

		#region Input

		public virtual void _GuiInput(InputEvent @event) {
		}

		/// <summary>Marks the event being handled as accepted: it goes no further.</summary>
		public void AcceptEvent() {
			GetViewport()?.SetInputAsHandled();
		}

		#endregion

		#region Theme

		/// <summary>The constant's override (AddConstantOverride, Set("custom_constants/name")), else the theme's default.</summary>
		public int GetConstant(string name, string type = "") {
			if (TryGetStored("custom_constants/" + name, out var value) && value != null) {
				return (int)value;
			}
			return DefaultConstant(name);
		}

		public void AddConstantOverride(string name, int constant) {
			Set("custom_constants/" + name, constant);
		}

		/// <summary>The stand-in has no theme: a style box is only there if overridden ("custom_styles/name").</summary>
		public StyleBox GetStylebox(string name, string type = "") {
			return TryGetStored("custom_styles/" + name, out var value) ? value as StyleBox : null;
		}

		/// <summary>The default theme's value of a constant for this class.</summary>
		internal virtual int DefaultConstant(string name) {
			return 0;
		}

		internal override void OnIndexedStoreChanged(string key) {
			if (key.StartsWith("custom_constants/", StringComparison.Ordinal) && IsInsideTree()) {
				Notification(NotificationThemeChanged);
				MinimumSizeChanged();
			}
		}

		#endregion

		internal override void EngineNotification(int what) {
			base.EngineNotification(what);
			switch (what) {
				case NotificationEnterTree:
					CheckResized();
					break;
			}
		}
	}
#pragma warning restore CS8981
}
