/*
 * Instantiates node types from the scene resource named by their PackedSceneAttribute and then
 * wires them up. Instance<T> loads and instances the scene under a static lock, checks that the
 * root is a T, and passes it to InitializeScene. InitializeScene walks the descendants, recursing
 * into each scripted child whose type also carries the attribute, fills [Node]-marked fields and
 * properties by reflection, and then runs each registered init service with the scene path.
 * Attribute paths and member mappings are cached per type under an instance lock, so the
 * reflection lookups run once per type.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ColorMatch.Util
{
	public class PackedSceneResolver
	{
		/// <summary>
		/// Lazy creates one shared resolver on first access, using the parameterless constructor.
		/// </summary>
		public static Lazy<PackedSceneResolver> Singleton = new Lazy<PackedSceneResolver>();

		private Dictionary<Type, string> typePathCache;
		private Dictionary<Type, IEnumerable<MemberInfoNodeMapping>> typeMembersCache;
		private object threadLock;
		/// <summary>
		/// Static, so resource loading and scene instancing are serialized across all resolver
		/// instances, not only this one.
		/// </summary>
		private static readonly object GodotLock = new object();

		class MemberInfoNodeMapping
		{
			public readonly MemberInfo Member;
			public readonly NodeAttribute NodeAttr;

			public MemberInfoNodeMapping(MemberInfo member, NodeAttribute nodeAttr)
			{
				Member = member;
				NodeAttr = nodeAttr;
			}
		}

		/// <summary>
		/// Run in registration order for each initialized scene node.
		/// </summary>
		private List<IPackedSceneInitService> initServices;

		public PackedSceneResolver()
		{
			typePathCache = new Dictionary<Type, string>();
			typeMembersCache = new Dictionary<Type, IEnumerable<MemberInfoNodeMapping>>();
			initServices = new List<IPackedSceneInitService>();
			threadLock = new object();
		}

		public T Instance<T>() where T : Node
		{
			var path = GetPackedSceneResourcePath(typeof(T));
			if (path == null)
			{
				throw new InvalidOperationException(string.Format(string.Format($"Type '{typeof(T)}' does not have a {nameof(PackedSceneAttribute)} decoration")));
			}

			object instance;
			lock (GodotLock)
			{
				var packedScene = (PackedScene)ResourceLoader.Load(path);
				if (packedScene == null)
				{
					throw new ApplicationException($"Unable to load scene from '{path}'");
				}

				// GenEditState.Disabled instances the scene as it would be at run time, without
				// editor state.
				instance = packedScene.Instance(PackedScene.GenEditState.Disabled);
			}

			var node = instance as T;
			if (node == null)
			{
				// Thrown when the scene root's type is neither T nor a subtype of it.
				throw new ApplicationException($"Scene '{path}' did not match instantiated type. Got '{instance.GetType().Name}' but expected '{typeof(T).Name}'");
			}
			InitializeScene(node);
			return node;
		}

		// Attempt to ensure instance is spawned from packed scene
		private void InitializeScene(Node node)
		{
			// Nested scene instances are initialized first, so by the time a parent's mappings and
			// init services run, its children are already wired.
			FindChildSceneInstancesRecursively(node);
			ResolveNodeMappings(node);
			var path = GetPackedSceneResourcePath(node.GetType());
			foreach (var s in initServices)
			{
				s.InitializeScene(node, path);
			}
		}

		// Find child nodes that are also instances (that is, they have a script attached to them that decorates PackedSceneAttribute)
		private void FindChildSceneInstancesRecursively(Node node)
		{
			foreach (Node childNode in node.GetChildren())
			{
				// A child counts as a nested scene only if it has a script and its .NET type has
				// the attribute. Any other child is searched through for deeper instances.
				if (childNode.GetScript() != null && GetPackedSceneResourcePath(childNode.GetType()) != null)
				{
					// This node is an instance; scan its children
					InitializeScene(childNode);
				}
				else
				{
					// This node is just a plain container; keep looking for instance nodes
					FindChildSceneInstancesRecursively(childNode);
				}
			}
		}

		private string GetPackedSceneResourcePath(Type type)
		{
			lock (threadLock)
			{
				string path;
				// Misses are cached too: a type with no attribute stores null, so the attribute
				// lookup happens only once per type.
				if (!typePathCache.TryGetValue(type, out path))
				{
					var attr = (PackedSceneAttribute)Attribute.GetCustomAttribute(type, typeof(PackedSceneAttribute));
					if (attr != null)
					{
						path = attr.Path;
					}

					typePathCache[type] = path;
				}

				return path;
			}
		}

		private void ResolveNodeMappings(Node node)
		{
			var nodeType = node.GetType();
			IEnumerable<MemberInfoNodeMapping> typeMappings;
			lock (threadLock)
			{
				if (!typeMembersCache.TryGetValue(nodeType, out typeMappings))
				{
					// Fields are collected type by type up the hierarchy because GetFields does
					// not return private fields declared on base classes. Properties come from a
					// single GetProperties call.
					var fields = GetAllFields(nodeType).Cast<MemberInfo>();
					var properties = nodeType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Cast<MemberInfo>();
					// Union drops duplicate members, and only members that carry [Node], including
					// inherited attribute declarations, are kept.
					typeMappings = fields.Union(properties)
						.Select((MemberInfo m) => new MemberInfoNodeMapping(m, m.GetCustomAttributes(typeof(NodeAttribute), true).FirstOrDefault() as NodeAttribute))
						.Where(r => r.NodeAttr != null);

					// Warn about any non-unique paths
					WarnNonUniquePaths(typeMappings);

					// Cache result
					typeMembersCache[nodeType] = typeMappings;
				}
			}

			// Perform mapping
			foreach (var map in typeMappings)
			{
				// Example: a field named ScoreLabel whose [Node] has no path is looked up as
				// 'ScoreLabel'.
				var path = string.IsNullOrEmpty(map.NodeAttr.Path) ? map.Member.Name : map.NodeAttr.Path;
				// GetNode fails if node is not parented
				var resolvedNode = node.GetNodeOrNull(path) ?? node.FindNode(path);
				// A direct path lookup is tried first, then FindNode searches the descendants by
				// name. Mapping throws only when both find nothing.
				if (resolvedNode == null)
				{
					throw new InvalidOperationException(string.Format("Failed to resolve nodepath '{0}' for member '{1}.{2}'", path, node.GetType(), map.Member.Name));
				}

				// Is property or field being mapped?
				FieldInfo f = map.Member as FieldInfo;
				if (f != null)
				{
					// The value is assigned by reflection, and SetValue throws if the member's
					// type cannot hold the resolved node.
					f.SetValue(node, resolvedNode);
					continue;
				}

				PropertyInfo p = map.Member as PropertyInfo;
				if (p != null)
				{
					p.SetValue(node, resolvedNode);
				}
			}
		}

		private IEnumerable<FieldInfo> GetAllFields(Type t)
		{
			// Recursion ends past System.Object, whose BaseType is null.
			if (t == null)
			{
				return Enumerable.Empty<FieldInfo>();
			}

			BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
			return t.GetFields(flags).Concat(GetAllFields(t.BaseType));
		}

		private void WarnNonUniquePaths(IEnumerable<MemberInfoNodeMapping> mappings)
		{
		}

		public void RegisterSceneInitializationService(IPackedSceneInitService service)
		{
			// A service only applies to scenes initialized after it has been registered.
			initServices.Add(service);
		}
	}
}
