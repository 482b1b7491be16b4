// Stand-in for Godot 3's C# API (GodotSharp 3.x): ResourceLoader and PackedScene.
// A stand-in, not an engine: there are no scene files. "res://X.tscn" stands for the project class whose
// [PackedScene] attribute (found by reflection: an attribute type named PackedSceneAttribute, its Path)
// names that path. PackedScene.Instance() makes that class and, for each member marked [Node] (an
// attribute named NodeAttribute, its Path; empty = the member's name) on it and its base classes, a child
// of the member's type named by the path's last segment (plain Nodes for the segments before it), owned
// by the scene's root. Nothing else is made up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot {
	public static class ResourceLoader {
		private static readonly Dictionary<string, PackedScene> cache = new Dictionary<string, PackedScene>();
		private static Dictionary<string, Type> scenes;
		private static int scannedAssemblies;

		public static Resource Load(string path, string typeHint = "", bool noCache = false) {
			var type = SceneType(path);
			if (type == null) {
				GD.PushError($"Cannot open file '{path}'.");
				GD.PushError($"Failed loading resource: {path}. Make sure resources have been imported by opening the project in the editor at least once.");
				return null;
			}
			lock (cache) {
				if (!cache.TryGetValue(path, out var scene)) {
					scene = new PackedScene(type) { ResourcePath = path };
					cache[path] = scene;
				}
				return scene;
			}
		}

		public static bool Exists(string path, string typeHint = "") {
			return SceneType(path) != null;
		}

		/// <summary>The project class standing for a scene path, or null.</summary>
		internal static Type SceneType(string path) {
			lock (cache) {
				var assemblies = AppDomain.CurrentDomain.GetAssemblies();
				if (scenes == null || (!scenes.ContainsKey(path) && assemblies.Length != scannedAssemblies)) {
					scannedAssemblies = assemblies.Length;
					scenes = new Dictionary<string, Type>();
					foreach (var type in ProjectTypes(assemblies)) {
						var path2 = ScenePathOf(type);
						if (path2 != null && !scenes.ContainsKey(path2)) {
							scenes.Add(path2, type);
						}
					}
				}
				return scenes.TryGetValue(path, out var t) ? t : null;
			}
		}

		internal static IEnumerable<Type> ProjectTypes(Assembly[] assemblies) {
			foreach (var a in assemblies) {
				if (a == typeof(Object).Assembly || a.IsDynamic) {
					continue;
				}
				var name = a.GetName().Name ?? "";
				if (name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal) || name == "mscorlib" || name == "netstandard") {
					continue;
				}
				Type[] types;
				try {
					types = a.GetTypes();
				} catch (ReflectionTypeLoadException e) {
					types = e.Types.Where(t => t != null).ToArray();
				}
				foreach (var t in types) {
					yield return t;
				}
			}
		}

		/// <summary>The Path of the type's own attribute named PackedSceneAttribute, or null.</summary>
		internal static string ScenePathOf(Type type) {
			foreach (var attr in type.GetCustomAttributes(false)) {
				if (attr.GetType().Name == "PackedSceneAttribute") {
					return attr.GetType().GetProperty("Path")?.GetValue(attr) as string;
				}
			}
			return null;
		}

		/// <summary>A node for an autoload path: "res://.../X.cs" makes the project class X, a scene path instances the scene.</summary>
		internal static Node InstanceForPath(string path) {
			if (path.EndsWith(".cs", StringComparison.Ordinal)) {
				var className = System.IO.Path.GetFileNameWithoutExtension(path);
				var type = ProjectTypes(AppDomain.CurrentDomain.GetAssemblies())
					.FirstOrDefault(t => t.Name == className && typeof(Node).IsAssignableFrom(t) && !t.IsAbstract);
				if (type == null) {
					GD.PushError($"Script '{path}' has no class named '{className}' that inherits Node.");
					return null;
				}
				return (Node)Activator.CreateInstance(type);
			}
			var scene = Load(path) as PackedScene;
			return scene?.Instance();
		}
	}

	public class PackedScene : Resource {
		public enum GenEditState {
			Disabled = 0,
			Instance = 1,
			Main = 2,
		}

		private readonly Type rootType;

		internal PackedScene(Type rootType) {
			this.rootType = rootType;
		}

		public Node Instance(GenEditState editState = GenEditState.Disabled) {
			var root = Build(rootType, ResourcePath);
			root?.Notification(Node.NotificationInstanced);
			return root;
		}

		private static Node Build(Type type, string path) {
			Node root;
			try {
				root = (Node)Activator.CreateInstance(type, true);
			} catch (Exception e) {
				GD.ReportException(e, $"{type.Name} constructor (instancing '{path}')");
				return null;
			}
			root.Name = System.IO.Path.GetFileNameWithoutExtension(path);
			root.Filename = path;
			foreach (var (nodePath, memberType, memberName) in NodeMembers(type)) {
				var segments = nodePath.Split('/').Where(s => s.Length > 0 && s != ".").ToArray();
				if (segments.Length == 0) {
					continue;
				}
				Node parent = root;
				for (int i = 0; i < segments.Length - 1; i++) {
					var existing = parent.ChildList.FirstOrDefault(c => c.Name == segments[i]);
					if (existing == null) {
						existing = new Node { Name = segments[i] };
						parent.AddChild(existing);
						existing.Owner = root;
					}
					parent = existing;
				}
				var last = segments[segments.Length - 1];
				if (parent.ChildList.Any(c => c.Name == last)) {
					continue;
				}
				if (!typeof(Node).IsAssignableFrom(memberType) || memberType.IsAbstract || memberType.IsInterface) {
					GD.PushError($"Can't make the node '{nodePath}' of '{path}' for member '{type.Name}.{memberName}' of type '{memberType.Name}'.");
					continue;
				}
				Node child;
				var subScene = ResourceLoader.ScenePathOf(memberType);
				if (subScene != null) {
					child = Build(memberType, subScene);
				} else {
					try {
						child = (Node)Activator.CreateInstance(memberType, true);
					} catch (Exception e) {
						GD.ReportException(e, $"{memberType.Name} constructor (instancing '{path}')");
						child = null;
					}
				}
				if (child == null) {
					continue;
				}
				child.Name = last;
				parent.AddChild(child);
				child.Owner = root;
			}
			return root;
		}

		/// <summary>The members marked with an attribute named NodeAttribute, base classes first: their node path, type and name.</summary>
		private static IEnumerable<(string, Type, string)> NodeMembers(Type type) {
			var chain = new List<Type>();
			for (var t = type; t != null && t != typeof(Node); t = t.BaseType) {
				chain.Insert(0, t);
			}
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			foreach (var t in chain) {
				var members = t.GetFields(flags).Cast<MemberInfo>().Concat(t.GetProperties(flags));
				foreach (var m in members) {
					var attr = m.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().Name == "NodeAttribute");
					if (attr == null) {
						continue;
					}
					var path = attr.GetType().GetProperty("Path")?.GetValue(attr) as string;
					var memberType = m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
					yield return (string.IsNullOrEmpty(path) ? m.Name : path, memberType, m.Name);
				}
			}
		}
	}
}
