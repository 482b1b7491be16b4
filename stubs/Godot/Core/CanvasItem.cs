// Stand-in for Godot 3's C# API (GodotSharp 3.x): CanvasItem and Node2D.
// A stand-in, not an engine: nothing is drawn. Visibility, modulation, the _Draw hook (called when an
// item asks for Update, as Godot does, with draw calls doing nothing) and 2D transforms through parents.
using System;

namespace Godot {
	/// <summary>A 2D affine transform (x' = a*x + c*y + ox, y' = b*x + d*y + oy), the stand-in's Transform2D.</summary>
	internal struct Xform {
		public float A, B, C, D, Ox, Oy;

		public static readonly Xform Identity = new Xform { A = 1, D = 1 };

		public static Xform Make(Vector2 position, float rotation, Vector2 scale) {
			float cos = (float)Math.Cos(rotation), sin = (float)Math.Sin(rotation);
			return new Xform { A = cos * scale.x, B = sin * scale.x, C = -sin * scale.y, D = cos * scale.y, Ox = position.x, Oy = position.y };
		}

		public static Xform operator *(Xform l, Xform r) {
			return new Xform {
				A = l.A * r.A + l.C * r.B,
				B = l.B * r.A + l.D * r.B,
				C = l.A * r.C + l.C * r.D,
				D = l.B * r.C + l.D * r.D,
				Ox = l.A * r.Ox + l.C * r.Oy + l.Ox,
				Oy = l.B * r.Ox + l.D * r.Oy + l.Oy,
			};
		}

		public float Determinant => A * D - B * C;

		public Xform Inverse() {
			float det = Determinant;
			if (det == 0) {
				return Identity;
			}
			float ia = D / det, ib = -B / det, ic = -C / det, id = A / det;
			return new Xform { A = ia, B = ib, C = ic, D = id, Ox = -(ia * Ox + ic * Oy), Oy = -(ib * Ox + id * Oy) };
		}

		public Vector2 Apply(Vector2 p) {
			return new Vector2(A * p.x + C * p.y + Ox, B * p.x + D * p.y + Oy);
		}

		public Vector2 ApplyBasis(Vector2 v) {
			return new Vector2(A * v.x + C * v.y, B * v.x + D * v.y);
		}
	}

#pragma warning disable CS8981
	public abstract class CanvasItem : Node {
		public const int NotificationDraw = 30;
		public const int NotificationVisibilityChanged = 31;

		[Signal] public delegate void draw();
		[Signal] public delegate void visibility_changed();
		[Signal] public delegate void hide();

		private bool visible = true;
		private bool pendingUpdate;

		public bool Visible {
			get => visible;
			set {
				if (visible == value) {
					return;
				}
				visible = value;
				if (visible) {
					Update();
				}
				Notification(NotificationVisibilityChanged);
				EmitSignal("visibility_changed");
				if (!visible) {
					EmitSignal("hide");
				}
				(GetParent() as Control)?.ChildVisibilityChanged(this);
			}
		}

		public Color Modulate { get; set; } = new Color(1, 1, 1, 1);

		public void Hide() {
			Visible = false;
		}

		public bool IsVisibleInTree() {
			if (!IsInsideTree()) {
				return false;
			}
			for (CanvasItem ci = this; ci != null; ci = ci.ParentItem) {
				if (!ci.visible) {
					return false;
				}
			}
			return true;
		}

		/// <summary>As in Godot 3, a Popup is top-level: placed and picked in the viewport's space, not its parent's.</summary>
		internal bool IsSetAsToplevel() {
			return this is Popup;
		}

		/// <summary>The parent canvas item (none past a plain Node, or for a top-level item).</summary>
		internal CanvasItem ParentItem => IsSetAsToplevel() ? null : GetParent() as CanvasItem;

		/// <summary>The transform to the parent item's space.</summary>
		internal abstract Xform LocalXform { get; }

		internal Xform GlobalXform {
			get {
				var x = LocalXform;
				for (var p = ParentItem; p != null; p = p.ParentItem) {
					x = p.LocalXform * x;
				}
				return x;
			}
		}

		/// <summary>Asks for a redraw: _Draw runs at the frame's deferred flush, if the item is visible in the tree.</summary>
		public void Update() {
			if (pendingUpdate || !IsInsideTree()) {
				return;
			}
			pendingUpdate = true;
			Tree.QueueDeferred(DrawCallback);
		}

		private void DrawCallback() {
			pendingUpdate = false;
			if (IsFreed || !IsVisibleInTree()) {
				return;
			}
			Notification(NotificationDraw);
			EmitSignal("draw");
			SafeCallback("_Draw", _Draw);
		}

		public virtual void _Draw() {
		}

		internal override void EngineNotification(int what) {
			if (what == NotificationEnterTree) {
				Update();
			}
			base.EngineNotification(what);
		}

		public Rect2 GetViewportRect() {
			var vp = GetViewport();
			if (vp == null) {
				GD.PushError("get_viewport_rect: Condition \"!is_inside_tree()\" is true. Returned: Rect2()");
				return new Rect2(0, 0, 0, 0);
			}
			return vp.GetVisibleRect();
		}

		public World2D GetWorld2d() {
			var vp = GetViewport();
			if (vp == null) {
				GD.PushError("get_world_2d: Condition \"!is_inside_tree()\" is true. Returned: Ref<World2D>()");
				return null;
			}
			return vp.World2d;
		}

		// Drawing: nothing is drawn by the stand-in.
		public void DrawCircle(Vector2 position, float radius, Color color) {
		}

		public void DrawColoredPolygon(Vector2[] points, Color color) {
		}
	}

	public class Node2D : CanvasItem {
		private Vector2 position = new Vector2(0, 0);
		private float rotation;
		private Vector2 scale = new Vector2(1, 1);

		public Vector2 Position {
			get => position;
			set => position = value;
		}

		public float Rotation {
			get => rotation;
			set => rotation = value;
		}

		public Vector2 Scale {
			get => scale;
			set => scale = value;
		}

		internal override Xform LocalXform => Xform.Make(position, rotation, scale);

		public Vector2 GlobalPosition {
			get {
				var g = GlobalXform;
				return new Vector2(g.Ox, g.Oy);
			}
			set {
				var parentItem = ParentItem;
				Position = parentItem == null ? value : parentItem.GlobalXform.Inverse().Apply(value);
			}
		}

		/// <summary>A point in this node's space, in global (canvas) coordinates, through the parents' transforms.</summary>
		public Vector2 ToGlobal(Vector2 localPoint) {
			return GlobalXform.Apply(localPoint);
		}

		/// <summary>A global (canvas) point in this node's space.</summary>
		public Vector2 ToLocal(Vector2 globalPoint) {
			return GlobalXform.Inverse().Apply(globalPoint);
		}
	}
#pragma warning restore CS8981
}
