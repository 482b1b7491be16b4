// Stand-in for Godot 3's C# API (GodotSharp 3.x): how the stand-in finds signals, methods and
// properties by their Godot names. A stand-in, not an engine: no rendering, audio or physics.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Godot {
	internal static class ScriptReflection {
		private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		private static readonly Assembly StandIn = typeof(Object).Assembly;
		private static readonly ConcurrentDictionary<Type, HashSet<string>> signals = new ConcurrentDictionary<Type, HashSet<string>>();
		private static readonly ConcurrentDictionary<(Type, string), MethodInfo[]> methods = new ConcurrentDictionary<(Type, string), MethodInfo[]>();
		private static readonly ConcurrentDictionary<(Type, string), Accessor> accessors = new ConcurrentDictionary<(Type, string), Accessor>();
		private static readonly ConcurrentDictionary<(Type, string), bool> overrides = new ConcurrentDictionary<(Type, string), bool>();

		internal sealed class Accessor {
			public Type ValueType;
			public Func<object, object> Get;
			public Action<object, object> Set;
		}

		/// <summary>Types from the project (not from the stand-in): they have a script in Godot.</summary>
		public static bool IsProjectType(Type t) {
			return t.Assembly != StandIn;
		}

		public static bool HasSignal(Type type, string signal) {
			return signals.GetOrAdd(type, t => {
				var names = new HashSet<string>();
				for (var c = t; c != null; c = c.BaseType) {
					foreach (var n in c.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) {
						if (typeof(Delegate).IsAssignableFrom(n) && n.GetCustomAttributes(typeof(SignalAttribute), false).Length > 0) {
							names.Add(n.Name);
						}
					}
				}
				return names;
			}).Contains(signal);
		}

		/// <summary>Whether the type overrides a virtual engine callback (so the engine calls it, as Godot does).</summary>
		public static bool Overrides(Type type, string method) {
			return overrides.GetOrAdd((type, method), k => k.Item1
				.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Any(m => m.Name == k.Item2 && m.DeclaringType != m.GetBaseDefinition().DeclaringType));
		}

		public static string ToPascal(string snake) {
			var sb = new StringBuilder();
			foreach (var part in snake.Split('_')) {
				if (part.Length > 0) {
					sb.Append(char.ToUpperInvariant(part[0])).Append(part.Substring(1));
				}
			}
			return sb.ToString();
		}

		public static MethodInfo[] FindMethods(Type type, string name) {
			return methods.GetOrAdd((type, name), k => {
				var found = new List<MethodInfo>();
				for (var c = k.Item1; c != null; c = c.BaseType) {
					found.AddRange(c.GetMethods(Declared).Where(m => m.Name == k.Item2 && !m.IsGenericMethodDefinition));
				}
				if (found.Count == 0) {
					// Godot's own (snake_case) method names reach the stand-in's methods.
					var pascal = ToPascal(k.Item2);
					for (var c = k.Item1; c != null; c = c.BaseType) {
						if (!IsProjectType(c)) {
							found.AddRange(c.GetMethods(Declared).Where(m => m.Name == pascal && !m.IsGenericMethodDefinition));
						}
					}
				}
				// An override is the same method as the one it overrides: keep the most derived.
				return found.GroupBy(m => m.GetBaseDefinition()).Select(g => g.First()).ToArray();
			});
		}

		public static bool HasMethod(Type type, string name) {
			return FindMethods(type, name).Length > 0;
		}

		/// <summary>
		/// Calls a method by name as Godot does: the error text is set (and the method not called) when there
		/// is no such method or the argument count does not fit. Exceptions from the method propagate.
		/// </summary>
		public static object Invoke(object target, string name, object[] args, out string error) {
			error = null;
			args = args ?? new object[0];
			var candidates = FindMethods(target.GetType(), name);
			if (candidates.Length == 0) {
				error = $"'{ClassName(target)}::{name}': Method not found";
				return null;
			}
			MethodInfo method = null;
			foreach (var m in candidates) {
				var ps = m.GetParameters();
				int required = ps.Count(p => !p.HasDefaultValue && !p.IsOptional);
				if (args.Length >= required && args.Length <= ps.Length) {
					method = m;
					break;
				}
			}
			if (method == null) {
				int expected = candidates[0].GetParameters().Length;
				error = $"'{ClassName(target)}::{name}': Method expected {expected} arguments, but called with {args.Length}";
				return null;
			}
			var parameters = method.GetParameters();
			var callArgs = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++) {
				callArgs[i] = i < args.Length ? Convert(args[i], parameters[i].ParameterType) : parameters[i].DefaultValue;
			}
			try {
				return method.Invoke(target, callArgs);
			} catch (TargetInvocationException e) when (e.InnerException != null) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		public static string ClassName(object o) {
			var t = o.GetType();
			while (IsProjectType(t) && t.BaseType != null) {
				t = t.BaseType;
			}
			return IsProjectType(o.GetType()) ? $"{t.Name}({o.GetType().Name}.cs)" : t.Name;
		}

		/// <summary>Converts a value for a parameter or property of the given type, leniently like Godot's marshalling.</summary>
		public static object Convert(object value, Type type) {
			if (type == typeof(object)) {
				return value;
			}
			var underlying = Nullable.GetUnderlyingType(type);
			if (value == null) {
				return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
			}
			if (type.IsInstanceOfType(value)) {
				return value;
			}
			var target = underlying ?? type;
			if (target.IsInstanceOfType(value)) {
				return value;
			}
			try {
				if (target.IsEnum && value is IConvertible) {
					return Enum.ToObject(target, System.Convert.ToInt64(value));
				}
				if (target == typeof(string)) {
					return value.ToString();
				}
				if (target.IsPrimitive && value is IConvertible) {
					return System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
				}
				if (target == typeof(NodePath) && value is string s) {
					return new NodePath(s);
				}
			} catch (Exception) {
			}
			return type.IsValueType && underlying == null ? Activator.CreateInstance(type) : null;
		}

		/// <summary>
		/// The member a Godot property name stands for: a C# member of that exact name, else the stand-in's
		/// property for the snake_case name (rect_position -> RectPosition), as Godot reaches the native property.
		/// </summary>
		public static Accessor FindAccessor(Type type, string name) {
			return accessors.GetOrAdd((type, name), k => {
				var found = FindMember(k.Item1, k.Item2, c => true);
				if (found == null) {
					found = FindMember(k.Item1, ToPascal(k.Item2), c => !IsProjectType(c));
				}
				return found;
			});
		}

		/// <summary>A field or property of a value (sub-property such as the "a" of modulate:a).</summary>
		public static Accessor FindSubAccessor(Type type, string name) {
			return accessors.GetOrAdd((type, ":" + name), k => FindMember(k.Item1, name, c => true)
				?? FindMember(k.Item1, ToPascal(name), c => true));
		}

		private static Accessor FindMember(Type type, string name, Func<Type, bool> which) {
			for (var c = type; c != null; c = c.BaseType) {
				if (!which(c)) {
					continue;
				}
				var p = c.GetProperty(name, Declared);
				if (p != null && p.GetIndexParameters().Length == 0) {
					var getter = p.GetGetMethod(true);
					var setter = p.GetSetMethod(true);
					return new Accessor {
						ValueType = p.PropertyType,
						Get = getter == null ? null : (Func<object, object>)(o => Unwrap(() => getter.Invoke(o, null))),
						Set = setter == null ? null : (Action<object, object>)((o, v) => Unwrap(() => setter.Invoke(o, new[] { v }))),
					};
				}
				var f = c.GetField(name, Declared);
				if (f != null) {
					return new Accessor {
						ValueType = f.FieldType,
						Get = o => f.GetValue(o),
						Set = f.IsInitOnly ? null : (Action<object, object>)((o, v) => f.SetValue(o, v)),
					};
				}
			}
			return null;
		}

		private static object Unwrap(Func<object> call) {
			try {
				return call();
			} catch (TargetInvocationException e) when (e.InnerException != null) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}
	}
}
