// Stand-in for Godot 3's C# API (GodotSharp 3.x): Container and the containers the project uses.
// A stand-in, not an engine: nothing is drawn. A container sorts its children in a deferred step of the
// frame after a child, a child's minimum size or its own size changes (NotificationSortChildren):
// box containers place them side by side (their minimum sizes, the "separation" constant), margin and
// scroll containers fit each child to their own rect.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot {
#pragma warning disable CS8981
	public class Container : Control {
		public const int NotificationSortChildren = 50;

		[Signal] public delegate void sort_children();

		private bool pendingSort;

		public Container() {
			MouseFilter = MouseFilterEnum.Pass;
		}

		public void QueueSort() {
			if (pendingSort || !IsInsideTree()) {
				return;
			}
			pendingSort = true;
			Tree.QueueDeferred(SortChildrenNow);
		}

		private void SortChildrenNow() {
			if (!IsInsideTree() || IsFreed) {
				pendingSort = false;
				return;
			}
			Notification(NotificationSortChildren);
			EmitSignal("sort_children");
			pendingSort = false;
		}

		/// <summary>Places a child in a rect, as Godot does: without the Fill flag the child keeps its minimum size on that axis.</summary>
		public void FitChildInRect(Control child, Rect2 rect) {
			if (child == null || child.GetParent() != this) {
				GD.PushError("fit_child_in_rect: the child must be a child of this container.");
				return;
			}
			var min = child.GetCombinedMinimumSize();
			float x = rect.Position.x, y = rect.Position.y, w = rect.Size.x, h = rect.Size.y;
			if ((child.SizeFlagsHorizontal & (int)SizeFlags.Fill) == 0) {
				w = min.x;
				if ((child.SizeFlagsHorizontal & (int)SizeFlags.ShrinkEnd) != 0) {
					x += rect.Size.x - min.x;
				} else if ((child.SizeFlagsHorizontal & (int)SizeFlags.ShrinkCenter) != 0) {
					x += (float)Math.Floor((rect.Size.x - min.x) / 2);
				}
			}
			if ((child.SizeFlagsVertical & (int)SizeFlags.Fill) == 0) {
				h = min.y;
				if ((child.SizeFlagsVertical & (int)SizeFlags.ShrinkEnd) != 0) {
					y += rect.Size.y - min.y;
				} else if ((child.SizeFlagsVertical & (int)SizeFlags.ShrinkCenter) != 0) {
					y += (float)Math.Floor((rect.Size.y - min.y) / 2);
				}
			}
			child.RectPosition = new Vector2(x, y);
			child.RectSize = new Vector2(w, h);
			child.RectScale = new Vector2(1, 1);
		}

		/// <summary>The visible child controls a container lays out.</summary>
		internal List<Control> SortableChildren() {
			return ChildList.OfType<Control>().Where(c => c.Visible && !c.IsSetAsToplevel()).ToList();
		}

		internal void ChildMinimumSizeChanged() {
			MinimumSizeChanged();
			QueueSort();
		}

		/// <summary>The stand-in class's own layout, done before the script's _Notification sees NotificationSortChildren.</summary>
		internal virtual void SortChildren() {
		}

		internal override void AddChildNotify(Node child) {
			if (child is Control) {
				ChildMinimumSizeChanged();
			}
		}

		internal override void RemoveChildNotify(Node child) {
			if (child is Control) {
				ChildMinimumSizeChanged();
			}
		}

		internal override void MoveChildNotify(Node child) {
			if (child is Control) {
				QueueSort();
			}
		}

		internal override void EngineNotification(int what) {
			base.EngineNotification(what);
			switch (what) {
				case NotificationEnterTree:
				case NotificationResized:
				case NotificationThemeChanged:
					QueueSort();
					break;
				case NotificationSortChildren:
					SortChildren();
					break;
			}
		}
	}

	public abstract class BoxContainer : Container {
		public enum AlignMode {
			Begin = 0,
			Center = 1,
			End = 2,
		}

		private readonly bool vertical;

		protected BoxContainer(bool vertical) {
			this.vertical = vertical;
		}

		public AlignMode Alignment { get; set; } = AlignMode.Begin;

		internal override int DefaultConstant(string name) {
			return name == "separation" ? 4 : 0;
		}

		private float Along(Vector2 v) => vertical ? v.y : v.x;
		private float Across(Vector2 v) => vertical ? v.x : v.y;
		private int AlongFlags(Control c) => vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal;

		internal override Vector2 ComputeMinimumSize() {
			var children = SortableChildren();
			int sep = GetConstant("separation");
			float along = 0, across = 0;
			foreach (var c in children) {
				var m = c.GetCombinedMinimumSize();
				along += Along(m);
				across = Math.Max(across, Across(m));
			}
			if (children.Count > 1) {
				along += sep * (children.Count - 1);
			}
			return vertical ? new Vector2(across, along) : new Vector2(along, across);
		}

		/// <summary>Children side by side at their minimum sizes, the expanding ones sharing the space left over.</summary>
		internal override void SortChildren() {
			var children = SortableChildren();
			if (children.Count == 0) {
				return;
			}
			int sep = GetConstant("separation");
			var size = RectSize;
			float total = Along(size);
			float fixedSize = sep * (children.Count - 1);
			int expanding = 0;
			foreach (var c in children) {
				if ((AlongFlags(c) & (int)SizeFlags.Expand) != 0) {
					expanding++;
				} else {
					fixedSize += Along(c.GetCombinedMinimumSize());
				}
			}
			float share = expanding > 0 ? Math.Max(0, (total - fixedSize) / expanding) : 0;
			var lengths = children.Select(c => (AlongFlags(c) & (int)SizeFlags.Expand) != 0
				? Math.Max(Along(c.GetCombinedMinimumSize()), share)
				: Along(c.GetCombinedMinimumSize())).ToList();
			float used = lengths.Sum() + sep * (children.Count - 1);
			float offset = 0;
			if (expanding == 0) {
				if (Alignment == AlignMode.Center) {
					offset = (float)Math.Floor((total - used) / 2);
				} else if (Alignment == AlignMode.End) {
					offset = total - used;
				}
			}
			for (int i = 0; i < children.Count; i++) {
				var rect = vertical
					? new Rect2(0, offset, size.x, lengths[i])
					: new Rect2(offset, 0, lengths[i], size.y);
				FitChildInRect(children[i], rect);
				offset += lengths[i] + sep;
			}
		}
	}

	public class HBoxContainer : BoxContainer {
		public HBoxContainer() : base(false) {
		}
	}

	/// <summary>Fits each child to its rect less the margin_* constants.</summary>
	public class MarginContainer : Container {
		private Rect2 Inner() {
			var size = RectSize;
			int left = GetConstant("margin_left"), top = GetConstant("margin_top");
			int right = GetConstant("margin_right"), bottom = GetConstant("margin_bottom");
			return new Rect2(left, top, size.x - left - right, size.y - top - bottom);
		}

		internal override Vector2 ComputeMinimumSize() {
			float w = 0, h = 0;
			foreach (var c in SortableChildren()) {
				var m = c.GetCombinedMinimumSize();
				w = Math.Max(w, m.x);
				h = Math.Max(h, m.y);
			}
			return new Vector2(w + GetConstant("margin_left") + GetConstant("margin_right"),
				h + GetConstant("margin_top") + GetConstant("margin_bottom"));
		}

		internal override void SortChildren() {
			var inner = Inner();
			foreach (var c in SortableChildren()) {
				FitChildInRect(c, inner);
			}
		}
	}

	/// <summary>Fits each child to its rect (at least the child's minimum size), moved by the scroll offsets.</summary>
	public class ScrollContainer : Container {
		private int scrollVertical;
		private int scrollHorizontal;

		public int ScrollVertical {
			get => scrollVertical;
			set {
				scrollVertical = Clamp(value, ContentSize().y - RectSize.y);
				QueueSort();
			}
		}

		private static int Clamp(int value, float max) {
			return Math.Max(0, Math.Min(value, (int)Math.Max(0, max)));
		}

		private Vector2 ContentSize() {
			float w = 0, h = 0;
			foreach (var c in SortableChildren()) {
				var m = c.GetCombinedMinimumSize();
				w = Math.Max(w, m.x);
				h = Math.Max(h, m.y);
			}
			return new Vector2(w, h);
		}

		internal override void SortChildren() {
			var size = RectSize;
			foreach (var c in SortableChildren()) {
				var m = c.GetCombinedMinimumSize();
				float w = (c.SizeFlagsHorizontal & (int)SizeFlags.Expand) != 0 ? Math.Max(size.x, m.x) : m.x;
				float h = (c.SizeFlagsVertical & (int)SizeFlags.Expand) != 0 ? Math.Max(size.y, m.y) : m.y;
				float x = m.x > size.x ? -scrollHorizontal : 0;
				float y = m.y > size.y ? -scrollVertical : 0;
				FitChildInRect(c, new Rect2(x, y, w, h));
			}
		}
	}
#pragma warning restore CS8981
}
