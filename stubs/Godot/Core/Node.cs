// Stand-in for Godot 3's C# API (GodotSharp 3.x): Node, the scene tree's building block.
// A stand-in, not an engine: no rendering, audio or physics. Children, names, paths, entering and
// leaving the tree (_EnterTree, then _Ready once per node, children before parents), notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot {
#pragma warning disable CS8981
	public class Node : Object {
		public const int NotificationEnterTree = 10;
		public const int NotificationExitTree = 11;
		public const int NotificationMovedInParent = 12;
		public const int NotificationReady = 13;
		public const int NotificationPhysicsProcess = 16;
		public const int NotificationProcess = 17;
		public const int NotificationParented = 18;
		public const int NotificationUnparented = 19;
		public const int NotificationInstanced = 20;

		[Signal] public delegate void ready();
		[Signal] public delegate void tree_entered();
		[Signal] public delegate void tree_exiting();
		[Signal] public delegate void tree_exited();

		private static int uniqueNameCounter = 1;

		private string name = "";
		private Node parent;
		private readonly List<Node> children = new List<Node>();
		private Node owner;
		private SceneTree tree;
		private Viewport viewport;
		private bool readyDone;
		private int blocked;
		internal bool queuedForDeletion;
		internal float processDelta;

		public string Name {
			get => name;
			set {
				var validated = ValidateNodeName(value ?? "");
				if (validated == name) {
					return;
				}
				name = validated;
				parent?.ValidateChildName(this);
			}
		}

		public Node Owner {
			get => owner;
			set {
				if (value != null && !value.IsAParentOf(this)) {
					GD.PushError("Invalid owner. Owner must be an ancestor in the tree.");
					return;
				}
				owner = value;
			}
		}

		internal string Filename { get; set; } = "";

		#region Virtual callbacks

		public virtual void _EnterTree() {
		}

		public virtual void _ExitTree() {
		}

		public virtual void _Ready() {
		}

		public virtual void _Process(float delta) {
		}

		public virtual void _PhysicsProcess(float delta) {
		}

		public virtual void _Input(InputEvent @event) {
		}

		public virtual void _UnhandledInput(InputEvent @event) {
		}

		/// <summary>The editor's configuration warning; there is no editor here, so nothing shows it.</summary>
		public virtual string _GetConfigurationWarning() {
			return "";
		}

		public void UpdateConfigurationWarning() {
		}

		internal override void EngineNotification(int what) {
			switch (what) {
				case NotificationReady:
					SafeCallback("_Ready", _Ready);
					break;
				case NotificationProcess:
					SafeCallback("_Process", () => _Process(processDelta));
					break;
				case NotificationPhysicsProcess:
					SafeCallback("_PhysicsProcess", () => _PhysicsProcess(processDelta));
					break;
				case NotificationPredelete:
					if (parent != null) {
						parent.RemoveChild(this);
					}
					while (children.Count > 0) {
						var child = children[children.Count - 1];
						RemoveChild(child);
						if (child.parent == this) {
							children.Remove(child);
							child.parent = null;
						}
						child.Free();
					}
					break;
			}
			base.EngineNotification(what);
		}

		#endregion

		#region Children

		public void AddChild(Node node, bool legibleUniqueName = false) {
			if (node == null) {
				GD.PushError("Invalid child node to add (null).");
				return;
			}
			if (node == this) {
				GD.PushError($"Can't add child '{node.Name}' to itself.");
				return;
			}
			if (node.parent != null) {
				GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node.parent.Name}'.");
				return;
			}
			if (node.IsFreed || IsFreed) {
				GD.PushError("Can't add a freed node.");
				return;
			}
			if (blocked > 0) {
				GD.PushError("Parent node is busy setting up children, add_node() failed. Consider using call_deferred(\"add_child\", child) instead.");
				return;
			}
			children.Add(node);
			node.parent = this;
			ValidateChildName(node);
			node.Notification(NotificationParented);
			if (tree != null) {
				node.SetTree(tree);
			}
			AddChildNotify(node);
		}

		public void RemoveChild(Node node) {
			if (node == null) {
				GD.PushError("Invalid child node to remove (null).");
				return;
			}
			if (node.parent != this) {
				GD.PushError($"Cannot remove child node '{node.Name}' as it is not a child of this node.");
				return;
			}
			if (blocked > 0) {
				GD.PushError("Parent node is busy setting up children, remove_node() failed. Consider using call_deferred(\"remove_child\", child) instead.");
				return;
			}
			if (node.tree != null) {
				node.SetTree(null);
			}
			RemoveChildNotify(node);
			node.Notification(NotificationUnparented);
			children.Remove(node);
			node.parent = null;
			node.ClearForeignOwners(node);
		}

		public void MoveChild(Node childNode, int toPosition) {
			if (childNode == null || childNode.parent != this) {
				GD.PushError("Child is not a child of this node.");
				return;
			}
			if (toPosition < 0 || toPosition > children.Count) {
				GD.PushError($"Invalid new child position: {toPosition}.");
				return;
			}
			if (toPosition == children.Count) {
				toPosition--;
			}
			children.Remove(childNode);
			children.Insert(toPosition, childNode);
			// Every child gets NotificationMovedInParent here. Godot sends it only to the children
			// whose index lies between the moved child's old and new positions.
			foreach (var c in children.ToArray()) {
				c.Notification(NotificationMovedInParent);
			}
			MoveChildNotify(childNode);
		}

		public Node GetChild(int idx) {
			if (idx < 0 || idx >= children.Count) {
				GD.PushError($"Index p_index = {idx} is out of bounds (data.children.size() = {children.Count}).");
				return null;
			}
			return children[idx];
		}

		public T GetChild<T>(int idx) where T : class {
			return (T)(object)GetChild(idx);
		}

		public int GetChildCount() {
			return children.Count;
		}

		public Godot.Collections.Array GetChildren() {
			return new Godot.Collections.Array(children.ToArray());
		}

		internal IReadOnlyList<Node> ChildList => children;

		public Node GetParent() {
			return parent;
		}

		public T GetParent<T>() where T : class {
			return (T)(object)GetParent();
		}

		internal bool IsAParentOf(Node node) {
			for (var p = node?.parent; p != null; p = p.parent) {
				if (p == this) {
					return true;
				}
			}
			return false;
		}

		/// <summary>Container-like reactions of the stand-in classes to their children changing.</summary>
		internal virtual void AddChildNotify(Node child) {
		}

		internal virtual void RemoveChildNotify(Node child) {
		}

		internal virtual void MoveChildNotify(Node child) {
		}

		private void ClearForeignOwners(Node root) {
			if (owner != null && owner != root && !owner.IsAParentOf(this)) {
				owner = null;
			}
			foreach (var c in children) {
				c.ClearForeignOwners(root);
			}
		}

		#endregion

		#region Names and paths

		private static string ValidateNodeName(string value) {
			foreach (var c in new[] { ".", ":", "@", "/", "\"" }) {
				value = value.Replace(c, "");
			}
			return value;
		}

		private void ValidateChildName(Node child) {
			bool unique = child.name.Length > 0;
			if (unique) {
				foreach (var c in children) {
					if (c != child && c.name == child.name) {
						unique = false;
						break;
					}
				}
			}
			if (!unique) {
				int count;
				lock (typeof(Node)) {
					count = ++uniqueNameCounter;
				}
				child.name = "@" + child.name + "@" + count;
			}
		}

		/// <summary>
		/// Outside the tree, this stub returns a one-part path made of the node's name, or its
		/// class name if the name is empty. Godot instead pushes an error and returns an empty
		/// NodePath.
		/// </summary>
		public NodePath GetPath() {
			return new NodePath(PathString());
		}

		internal string PathString() {
			if (!IsInsideTree()) {
				return Name.Length > 0 ? Name : GetClass();
			}
			var names = new List<string>();
			for (var n = this; n != null; n = n.parent) {
				names.Add(n.name);
			}
			names.Reverse();
			return "/" + string.Join("/", names);
		}

		public Node GetNode(NodePath path) {
			var node = Resolve(path?.ToString() ?? "");
			if (node == null) {
				string desc = IsInsideTree() ? PathString() : (Name.Length > 0 ? Name : GetClass());
				string how = (path?.ToString() ?? "").StartsWith("/", StringComparison.Ordinal) ? "absolute path attempted from" : "relative to";
				GD.PushError($"Node not found: \"{path}\" ({how} \"{desc}\").");
			}
			return node;
		}

		public T GetNode<T>(NodePath path) where T : class {
			return (T)(object)GetNode(path);
		}

		public Node GetNodeOrNull(NodePath path) {
			return Resolve(path?.ToString() ?? "");
		}

		public T GetNodeOrNull<T>(NodePath path) where T : class {
			return GetNodeOrNull(path) as T;
		}

		private Node Resolve(string path) {
			int colon = path.IndexOf(':');
			if (colon >= 0) {
				path = path.Substring(0, colon);
			}
			if (path.Length == 0) {
				return null;
			}
			Node current = this;
			bool absolute = path.StartsWith("/", StringComparison.Ordinal);
			if (absolute) {
				if (!IsInsideTree()) {
					return null;
				}
				while (current.parent != null) {
					current = current.parent;
				}
			}
			var names = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < names.Length; i++) {
				var n = names[i];
				if (absolute && i == 0) {
					if (current.name != n) {
						return null;
					}
					continue;
				}
				if (n == ".") {
					continue;
				}
				if (n == "..") {
					current = current.parent;
				} else {
					current = current.children.FirstOrDefault(c => c.name == n);
				}
				if (current == null) {
					return null;
				}
			}
			return current;
		}

		/// <summary>Finds a descendant whose name matches the mask (* and ? wildcards); owned: only nodes that have an owner.</summary>
		public Node FindNode(string mask, bool recursive = true, bool owned = true) {
			foreach (var c in children) {
				if (owned && c.owner == null) {
					continue;
				}
				if (WildcardMatch(c.name, mask)) {
					return c;
				}
				if (!recursive) {
					continue;
				}
				var found = c.FindNode(mask, true, owned);
				if (found != null) {
					return found;
				}
			}
			return null;
		}

		private static bool WildcardMatch(string s, string mask) {
			return Match(s, 0, mask, 0);
		}

		private static bool Match(string s, int si, string m, int mi) {
			while (mi < m.Length) {
				if (m[mi] == '*') {
					for (int k = si; k <= s.Length; k++) {
						if (Match(s, k, m, mi + 1)) {
							return true;
						}
					}
					return false;
				}
				if (si >= s.Length || (m[mi] != '?' && m[mi] != s[si])) {
					return false;
				}
				si++;
				mi++;
			}
			return si == s.Length;
		}

		#endregion

		#region Tree

		public bool IsInsideTree() {
			return tree != null;
		}

		public SceneTree GetTree() {
			if (tree == null) {
				GD.PushError("get_tree: Condition \"!data.tree\" is true. Returned: NULL");
			}
			return tree;
		}

		internal SceneTree Tree => tree;

		public Viewport GetViewport() {
			return viewport;
		}

		internal void EnterTreeAsRoot(SceneTree newTree) {
			SetTree(newTree);
		}

		private void SetTree(SceneTree newTree) {
			if (tree != null) {
				PropagateExitTree();
			}
			if (newTree != null) {
				PropagateEnterTree(newTree);
				PropagateReady();
			}
		}

		private void PropagateEnterTree(SceneTree newTree) {
			tree = newTree;
			viewport = this as Viewport ?? parent?.viewport;
			Notification(NotificationEnterTree);
			SafeCallback("_EnterTree", _EnterTree);
			EmitSignal("tree_entered");
			tree.NodeAdded(this);
			blocked++;
			foreach (var c in children.ToArray()) {
				if (c.parent == this && c.tree == null) {
					c.PropagateEnterTree(newTree);
				}
			}
			blocked--;
		}

		private void PropagateReady() {
			blocked++;
			foreach (var c in children.ToArray()) {
				if (c.parent == this && c.tree != null) {
					c.PropagateReady();
				}
			}
			blocked--;
			// After the children are ready, Godot sends NOTIFICATION_POST_ENTER_TREE on every
			// entry into the tree and then, only the first time, NOTIFICATION_READY. This stub
			// sends only the ready notification and the "ready" signal.
			if (!readyDone && tree != null) {
				readyDone = true;
				Notification(NotificationReady);
				EmitSignal("ready");
			}
		}

		private void PropagateExitTree() {
			blocked++;
			for (int i = children.Count - 1; i >= 0; i--) {
				if (i < children.Count && children[i].tree != null) {
					children[i].PropagateExitTree();
				}
			}
			blocked--;
			SafeCallback("_ExitTree", _ExitTree);
			EmitSignal("tree_exiting");
			Notification(NotificationExitTree, true);
			tree = null;
			viewport = null;
			EmitSignal("tree_exited");
		}

		/// <summary>Sends a notification to this node and every node below it.</summary>
		public void PropagateNotification(int what) {
			blocked++;
			Notification(what);
			foreach (var c in children.ToArray()) {
				if (c.parent == this) {
					c.PropagateNotification(what);
				}
			}
			blocked--;
		}

		/// <summary>Frees the node at the end of the current frame.</summary>
		public void QueueFree() {
			if (IsFreed) {
				return;
			}
			var t = tree ?? SceneTree.Current;
			if (t != null) {
				t.QueueDelete(this);
			} else {
				Free();
			}
		}

		#endregion

		#region Duplicate

		/// <summary>
		/// A copy made as Godot does: a new instance of the same class, its engine properties and exported
		/// members copied, and copies of the children its constructor did not make.
		/// </summary>
		public Node Duplicate(int flags = 15) {
			// The flags argument is ignored in this stub. In Godot, flags choose whether signals,
			// groups and scripts are copied and whether instancing is used; the default of 15 asks
			// for all of them.
			return DuplicateUnder(this, null);
		}

		private Node DuplicateUnder(Node sourceRoot, Node copyRoot) {
			Node copy;
			try {
				copy = (Node)Activator.CreateInstance(GetType(), true);
			} catch (Exception e) {
				GD.ReportException(e, $"{GetType().Name} constructor (duplicate)");
				return null;
			}
			CopyProperties(this, copy);
			copy.name = name;
			int own = copy.children.Count;
			for (int i = own; i < children.Count; i++) {
				var dup = children[i].DuplicateUnder(sourceRoot, copyRoot ?? copy);
				if (dup != null) {
					copy.AddChild(dup);
				}
			}
			if (copyRoot == null) {
				copy.RemapOwners(this, copy, sourceRoot);
			}
			return copy;
		}

		/// <summary>The copies of nodes owned by the original root are owned by the copy's root.</summary>
		private void RemapOwners(Node source, Node copyRoot, Node sourceRoot) {
			int offset = children.Count - source.children.Count;
			for (int i = 0; i < source.children.Count; i++) {
				int j = i + offset;
				if (j < 0 || j >= children.Count) {
					continue;
				}
				if (source.children[i].owner == sourceRoot) {
					children[j].owner = copyRoot;
				}
				children[j].RemapOwners(source.children[i], copyRoot, sourceRoot);
			}
		}

		private static readonly HashSet<string> notCopied = new HashSet<string> { "Name", "Owner", "GlobalPosition", "RectGlobalPosition" };

		private static void CopyProperties(Node from, Node to) {
			for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType) {
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
				bool standIn = !ScriptReflection.IsProjectType(t);
				foreach (var p in t.GetProperties(flags)) {
					if (notCopied.Contains(p.Name) || p.GetIndexParameters().Length > 0 || !p.CanRead || !p.CanWrite) {
						continue;
					}
					if (p.Name == "RectSize" && from is Control c && !c.SizeIsSet) {
						continue;
					}
					bool exported = p.GetCustomAttributes(typeof(ExportAttribute), true).Length > 0;
					if ((standIn && p.GetSetMethod() != null && p.GetGetMethod() != null) || exported) {
						try {
							p.SetValue(to, p.GetValue(from));
						} catch (Exception) {
						}
					}
				}
				if (!standIn) {
					foreach (var f in t.GetFields(flags)) {
						if (f.GetCustomAttributes(typeof(ExportAttribute), true).Length > 0 && !f.IsInitOnly) {
							f.SetValue(to, f.GetValue(from));
						}
					}
				}
			}
		}

		#endregion

		internal void CollectInTreeOrder(List<Node> into) {
			into.Add(this);
			foreach (var c in children) {
				c.CollectInTreeOrder(into);
			}
		}
	}
#pragma warning restore CS8981
}
