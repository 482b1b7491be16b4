// Stand-in for Godot 3's C# API (GodotSharp 3.x): Viewport, World2D, the 2D direct space state and
// the pickable areas. A stand-in, not an engine: no rendering or physics simulation; collision polygons
// are only tested for holding a point.
//
// An input event (Input.ParseInputEvent) goes, as in Godot, through these steps, each skipped once the
// event is handled (SetInputAsHandled, AcceptEvent):
//   1. _Input of the nodes, last in tree order first;
//   2. the GUI: _GuiInput of the top-most visible control under the point whose MouseFilter is not Ignore
//      (a release or drag goes to the control that got the press), in its own coordinates, then of its
//      parents while the filter is Pass;
//   3. the "input_event" signal (viewport, event, shape_idx) of each input-pickable Area2D whose
//      CollisionPolygon2D holds the point (global coordinates), last in tree order first;
//   4. _UnhandledInput of the nodes, last in tree order first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot {
#pragma warning disable CS8981
	public class Viewport : Node {
		[Signal] public delegate void size_changed();

		private Vector2 size = new Vector2(0, 0);
		private bool inputHandled;
		private Control mouseFocus;

		public World2D World2d { get; } = new World2D();

		public Vector2 Size {
			get => size;
			set {
				if (size == value) {
					return;
				}
				size = value;
				EmitSignal("size_changed");
				var nodes = new List<Node>();
				CollectInTreeOrder(nodes);
				foreach (var c in nodes.OfType<Control>()) {
					if (c.IsSetAsToplevel() || !(c.GetParent() is Control)) {
						c.CheckResized();
					}
				}
			}
		}

		public Rect2 GetVisibleRect() {
			return new Rect2(new Vector2(0, 0), size);
		}

		public void SetInputAsHandled() {
			inputHandled = true;
		}

		public bool IsInputHandled() {
			return inputHandled;
		}

		internal void EnterAsRoot(SceneTree tree) {
			World2d.Owner = this;
			EnterTreeAsRoot(tree);
		}

		internal void PushInput(InputEvent ev) {
			if (ev == null) {
				GD.PushError("Input event is null.");
				return;
			}
			inputHandled = false;
			var nodes = new List<Node>();
			CollectInTreeOrder(nodes);

			for (int i = nodes.Count - 1; i >= 0 && !inputHandled; i--) {
				var n = nodes[i];
				if (n.Tree != null && !n.IsFreed && ScriptReflection.Overrides(n.GetType(), "_Input")) {
					n.SafeCallback("_Input", () => n._Input(ev));
				}
			}
			if (!inputHandled) {
				GuiInput(ev);
			}
			if (!inputHandled) {
				PickAreas(ev, nodes);
			}
			for (int i = nodes.Count - 1; i >= 0 && !inputHandled; i--) {
				var n = nodes[i];
				if (n.Tree != null && !n.IsFreed && ScriptReflection.Overrides(n.GetType(), "_UnhandledInput")) {
					n.SafeCallback("_UnhandledInput", () => n._UnhandledInput(ev));
				}
			}
			Tree?.FlushDeferred();
		}

		#region GUI

		private void GuiInput(InputEvent ev) {
			var position = ev.PointerPosition;
			if (position == null) {
				return;
			}
			bool press = ev is InputEventMouseButton;
			Control target;
			if (press && ev.IsPressed()) {
				target = FindControlAt(position.Value);
				mouseFocus = target;
			} else if (press) {
				target = mouseFocus;
				mouseFocus = null;
			} else {
				target = mouseFocus ?? FindControlAt(position.Value);
			}
			if (target == null || target.IsFreed || !target.IsInsideTree()) {
				return;
			}
			var local = ev.XformedBy(target.GlobalXform.Inverse());
			GuiCallInput(target, local);
		}

		private void GuiCallInput(Control control, InputEvent ev) {
			CanvasItem ci = control;
			while (ci != null) {
				if (ci is Control c) {
					if (c.MouseFilter != Control.MouseFilterEnum.Ignore) {
						c.EmitSignal("gui_input", ev);
					}
					if (inputHandled || !c.IsInsideTree()) {
						break;
					}
					if (c.MouseFilter != Control.MouseFilterEnum.Ignore) {
						var current = ev;
						c.SafeCallback("_GuiInput", () => c._GuiInput(current));
					}
					if (inputHandled || !c.IsInsideTree() || c.IsSetAsToplevel()) {
						break;
					}
					if (c.MouseFilter == Control.MouseFilterEnum.Stop) {
						break;
					}
				}
				if (ci.IsSetAsToplevel()) {
					break;
				}
				ev = ev.XformedBy(ci.LocalXform);
				ci = ci.ParentItem;
			}
		}

		/// <summary>The top-most visible control under a point: pop-ups first, then the others, last in tree order first.</summary>
		internal Control FindControlAt(Vector2 point) {
			var tops = new List<CanvasItem>();
			CollectTops(this, tops);
			foreach (var top in tops.Where(t => t.IsSetAsToplevel()).Reverse().Concat(tops.Where(t => !t.IsSetAsToplevel()).Reverse())) {
				var found = FindAt(top, point, Xform.Identity);
				if (found != null) {
					return found;
				}
			}
			return null;
		}

		private static void CollectTops(Node node, List<CanvasItem> tops) {
			foreach (var child in node.ChildList) {
				if (child is CanvasItem ci && (ci.IsSetAsToplevel() || !(node is CanvasItem))) {
					tops.Add(ci);
				}
				CollectTops(child, tops);
			}
		}

		private static Control FindAt(CanvasItem item, Vector2 point, Xform parent) {
			if (!item.Visible) {
				return null;
			}
			var m = parent * item.LocalXform;
			if (m.Determinant == 0) {
				return null;
			}
			var children = item.ChildList;
			for (int i = children.Count - 1; i >= 0; i--) {
				if (children[i] is CanvasItem ci && !ci.IsSetAsToplevel()) {
					var found = FindAt(ci, point, m);
					if (found != null) {
						return found;
					}
				}
			}
			if (item is Control c && c.MouseFilter != Control.MouseFilterEnum.Ignore && c.HasPoint(m.Inverse().Apply(point))) {
				return c;
			}
			return null;
		}

		#endregion

		#region Physics picking

		private void PickAreas(InputEvent ev, List<Node> nodes) {
			var position = ev.PointerPosition;
			if (position == null) {
				return;
			}
			for (int i = nodes.Count - 1; i >= 0 && !inputHandled; i--) {
				if (nodes[i] is CollisionObject2D area && area.InputPickable && area.Tree != null && !area.IsFreed) {
					int shape = area.ShapeAt(position.Value);
					if (shape >= 0) {
						area.EmitInputEvent(this, ev, shape);
					}
				}
			}
		}

		#endregion
	}

	public class World2D : Resource {
		internal Viewport Owner;

		public Physics2DDirectSpaceState DirectSpaceState => new Physics2DDirectSpaceState(this);
	}

	public class Physics2DDirectSpaceState : Object {
		private readonly World2D world;

		internal Physics2DDirectSpaceState(World2D world) {
			this.world = world;
		}

		/// <summary>The areas whose collision polygons hold the point, as dictionaries with "collider", "collider_id", "shape", less the excluded ones.</summary>
		public Godot.Collections.Array IntersectPoint(Vector2 point, int maxResults = 32, Godot.Collections.Array exclude = null, uint collisionLayer = 2147483647, bool collideWithBodies = true, bool collideWithAreas = false) {
			var results = new Godot.Collections.Array();
			var root = world.Owner;
			if (root == null || !collideWithAreas) {
				return results;
			}
			var excluded = new HashSet<object>(exclude == null ? Enumerable.Empty<object>() : exclude.Cast<object>());
			var nodes = new List<Node>();
			root.CollectInTreeOrder(nodes);
			foreach (var area in nodes.OfType<Area2D>()) {
				if (results.Count >= maxResults) {
					break;
				}
				if (excluded.Contains(area) || (area.CollisionLayer & collisionLayer) == 0) {
					continue;
				}
				int shape = area.ShapeAt(point);
				if (shape >= 0) {
					var d = new Godot.Collections.Dictionary();
					d["collider"] = area;
					d["collider_id"] = area.GetInstanceId();
					d["metadata"] = null;
					d["rid"] = null;
					d["shape"] = shape;
					results.Add(d);
				}
			}
			return results;
		}
	}

	public class CollisionObject2D : Node2D {
		[Signal] public delegate void input_event(Node viewport, InputEvent @event, int shape_idx);

		public bool InputPickable { get; set; } = true;
		public uint CollisionLayer { get; set; } = 1;

		/// <summary>The index of the first enabled collision polygon child that holds the global point, or -1.</summary>
		internal int ShapeAt(Vector2 globalPoint) {
			int index = 0;
			foreach (var poly in ChildList.OfType<CollisionPolygon2D>()) {
				if (!poly.Disabled && poly.HoldsGlobalPoint(globalPoint)) {
					return index;
				}
				index++;
			}
			return -1;
		}

		internal void EmitInputEvent(Viewport viewport, InputEvent ev, int shape) {
			EmitSignal("input_event", viewport, ev, shape);
		}
	}

	public class Area2D : CollisionObject2D {
		public bool Monitoring { get; set; } = true;
		public bool Monitorable { get; set; } = true;
	}

	public class CollisionPolygon2D : Node2D {
		public Vector2[] Polygon { get; set; } = new Vector2[0];
		public bool Disabled { get; set; }

		internal bool HoldsGlobalPoint(Vector2 globalPoint) {
			var polygon = Polygon;
			if (polygon == null || polygon.Length < 3) {
				return false;
			}
			var p = ToLocal(globalPoint);
			bool inside = false;
			for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++) {
				var a = polygon[i];
				var b = polygon[j];
				if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) {
					inside = !inside;
				}
			}
			return inside;
		}
	}
#pragma warning restore CS8981
}
