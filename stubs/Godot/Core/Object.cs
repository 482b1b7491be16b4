// Stand-in for Godot 3's C# API (GodotSharp 3.x): Godot.Object, signals by name, Call/Set/Get.
// A stand-in, not an engine: no rendering, audio or physics. Objects compare by reference, signals
// are found by their [Signal] delegates, and handlers are called by method name (private ones too).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Godot {
	/// <summary>
	/// Connects signals by name, calls methods and reads or writes properties by Godot-style paths
	/// through ScriptReflection, and tracks lifetime with a freed flag. Each signal keeps a list of
	/// connections guarded by lock(this). EmitSignal copies that list, checks again that each entry
	/// is still connected, and removes awaiter entries from ToSignal, Oneshot entries and entries
	/// whose target is freed before calling them. Free sends NotificationPredelete in reversed
	/// order, marks the object freed and drops its connections. After that, EmitSignal and
	/// Notification do nothing and Call reports an error.
	/// </summary>
	public class Object : IDisposable {
		public enum ConnectFlags {
			Deferred = 1,
			Persist = 2,
			Oneshot = 4,
			ReferenceCounted = 8,
		}

		public const int NotificationPredelete = 1;

		private sealed class Connection {
			public Object Target;
			public string Method;
			public object[] Binds;
			public uint Flags;
			public SignalAwaiter Awaiter;
		}

		private static readonly Dictionary<Type, CSharpScript> scripts = new Dictionary<Type, CSharpScript>();
		private static ulong nextInstanceId = 1;

		private Dictionary<string, List<Connection>> connections;
		private Dictionary<string, object> indexedStore;
		private bool freed;
		private readonly ulong instanceId;

		public Object() {
			lock (scripts) {
				instanceId = nextInstanceId++;
			}
		}

		public ulong GetInstanceId() {
			return instanceId;
		}

		internal bool IsFreed => freed;

		public virtual void _Notification(int what) {
		}

		/// <summary>Sends a notification: the engine's own handling first, then the script's _Notification.</summary>
		public void Notification(int what, bool reversed = false) {
			if (freed) {
				return;
			}
			if (reversed) {
				SafeNotify(what);
				EngineNotification(what);
			} else {
				EngineNotification(what);
				SafeNotify(what);
			}
		}

		private void SafeNotify(int what) {
			try {
				_Notification(what);
			} catch (Exception e) {
				GD.ReportException(e, $"{GetType().Name}._Notification({what})");
			}
		}

		/// <summary>The stand-in classes' own reaction to a notification (Godot's native part).</summary>
		internal virtual void EngineNotification(int what) {
		}

		/// <summary>Runs a callback the engine makes; an exception is printed and the engine goes on.</summary>
		internal void SafeCallback(string name, Action action) {
			try {
				action();
			} catch (Exception e) {
				GD.ReportException(e, $"{GetType().Name}.{name}");
			}
		}

		#region Signals

		public bool HasSignal(string signal) {
			return ScriptReflection.HasSignal(GetType(), signal);
		}

		public bool HasMethod(string method) {
			return ScriptReflection.HasMethod(GetType(), method);
		}

		public Error Connect(string signal, Object target, string method, Godot.Collections.Array binds = null, uint flags = 0) {
			if (target == null || !IsInstanceValid(target)) {
				GD.PushError($"Object::connect: Invalid target object for signal '{signal}' of {ScriptReflection.ClassName(this)}.");
				return Error.InvalidParameter;
			}
			if (!HasSignal(signal)) {
				GD.PushError($"In Object of type '{ScriptReflection.ClassName(this)}': Attempt to connect nonexistent signal '{signal}' to method '{ScriptReflection.ClassName(target)}.{method}'.");
				return Error.InvalidParameter;
			}
			// A second connection of the same target and method is refused whatever the flags are,
			// unlike Godot 3, where the ReferenceCounted flag makes a repeat connection raise a
			// count instead.
			if (IsConnected(signal, target, method)) {
				GD.PushError($"Signal '{signal}' is already connected to given method '{method}' in that object.");
				return Error.InvalidParameter;
			}
			AddConnection(signal, new Connection {
				Target = target,
				Method = method,
				Binds = binds == null ? new object[0] : binds.Cast<object>().ToArray(),
				Flags = flags,
			});
			return Error.Ok;
		}

		public void Disconnect(string signal, Object target, string method) {
			if (!HasSignal(signal)) {
				GD.PushError($"Nonexistent signal '{signal}' in {ScriptReflection.ClassName(this)}.");
				return;
			}
			lock (this) {
				if (connections != null && connections.TryGetValue(signal, out var list)) {
					int idx = list.FindIndex(c => c.Awaiter == null && c.Target == target && c.Method == method);
					if (idx >= 0) {
						list.RemoveAt(idx);
						return;
					}
				}
			}
			GD.PushError($"Disconnecting nonexistent signal '{signal}', slot: {target?.GetInstanceId()}:{method}.");
		}

		public bool IsConnected(string signal, Object target, string method) {
			lock (this) {
				return connections != null && connections.TryGetValue(signal, out var list)
					&& list.Any(c => c.Awaiter == null && c.Target == target && c.Method == method);
			}
		}

		private void AddConnection(string signal, Connection c) {
			lock (this) {
				if (connections == null) {
					connections = new Dictionary<string, List<Connection>>();
				}
				if (!connections.TryGetValue(signal, out var list)) {
					list = new List<Connection>();
					connections.Add(signal, list);
				}
				list.Add(c);
			}
		}

		/// <summary>Calls each connected method by name, binds appended; each handler's exception is printed and the next is called.</summary>
		public void EmitSignal(string signal, params object[] args) {
			if (freed) {
				return;
			}
			args = args ?? new object[] { null };
			Connection[] current;
			lock (this) {
				if (connections == null || !connections.TryGetValue(signal, out var list) || list.Count == 0) {
					return;
				}
				current = list.ToArray();
			}
			foreach (var c in current) {
				lock (this) {
					if (connections == null || !connections.TryGetValue(signal, out var list) || !list.Contains(c)) {
						continue;
					}
					if (c.Awaiter != null || (c.Flags & (uint)ConnectFlags.Oneshot) != 0 || (c.Target != null && c.Target.freed)) {
						list.Remove(c);
					}
				}
				if (c.Awaiter != null) {
					c.Awaiter.Complete(args);
					continue;
				}
				if (c.Target.freed) {
					continue;
				}
				var callArgs = c.Binds.Length == 0 ? args : args.Concat(c.Binds).ToArray();
				// A Deferred connection is queued only while a SceneTree is current, and otherwise
				// runs at once inside the emit, unlike Godot, which always defers it to idle time.
				if ((c.Flags & (uint)ConnectFlags.Deferred) != 0 && SceneTree.Current != null) {
					var target = c.Target;
					var method = c.Method;
					SceneTree.Current.QueueDeferred(() => target.CallFromSignal(signal, method, callArgs));
				} else {
					c.Target.CallFromSignal(signal, c.Method, callArgs);
				}
			}
		}

		private void CallFromSignal(string signal, string method, object[] args) {
			if (freed) {
				return;
			}
			try {
				ScriptReflection.Invoke(this, method, args, out var error);
				if (error != null) {
					GD.PushError($"Error calling method from signal '{signal}': {error}.");
				}
			} catch (Exception e) {
				GD.ReportException(e, $"{GetType().Name}.{method} (signal '{signal}')");
			}
		}

		/// <summary>An awaitable that completes, with the signal's arguments, when the source next emits the signal.</summary>
		public SignalAwaiter ToSignal(Object source, string signal) {
			var awaiter = new SignalAwaiter();
			if (source == null || !source.HasSignal(signal)) {
				GD.PushError($"In Object of type '{(source == null ? "null" : ScriptReflection.ClassName(source))}': Attempt to connect nonexistent signal '{signal}' to method 'SignalAwaiter.SignalCallback'.");
				return awaiter;
			}
			source.AddConnection(signal, new Connection { Awaiter = awaiter });
			return awaiter;
		}

		#endregion

		#region Call, Set, Get

		public object Call(string method, params object[] args) {
			if (freed) {
				GD.PushError($"Attempt to call '{method}' on a previously freed instance.");
				return null;
			}
			var result = ScriptReflection.Invoke(this, method, args, out var error);
			if (error != null) {
				GD.PushError($"Invalid call. Nonexistent function '{method}' in base '{ScriptReflection.ClassName(this)}' ({error}).");
			}
			return result;
		}

		/// <summary>Sets a property by its Godot name: "position", "rect_position", "modulate:a", "custom_constants/margin_top".</summary>
		public void Set(string property, object value) {
			SetIndexed(property, value);
		}

		/// <summary>Reads a property by its Godot name; an unset "custom_constants/name" reads 0.</summary>
		public object Get(string property) {
			return GetIndexed(property, out _);
		}

		internal bool SetIndexed(string path, object value) {
			var parts = path.Split(':');
			if (parts[0].Contains('/')) {
				if (parts.Length == 1) {
					lock (this) {
						(indexedStore ?? (indexedStore = new Dictionary<string, object>()))[parts[0]] =
							parts[0].StartsWith("custom_constants/", StringComparison.Ordinal) ? ScriptReflection.Convert(value, typeof(int)) : value;
					}
					OnIndexedStoreChanged(parts[0]);
					return true;
				}
				return false;
			}
			var accessor = ScriptReflection.FindAccessor(GetType(), parts[0]);
			if (accessor == null || accessor.Set == null) {
				return false;
			}
			if (parts.Length == 1) {
				accessor.Set(this, ScriptReflection.Convert(value, accessor.ValueType));
				return true;
			}
			var whole = accessor.Get(this);
			if (whole == null || !SetSub(ref whole, parts, 1, value)) {
				return false;
			}
			accessor.Set(this, whole);
			return true;
		}

		private static bool SetSub(ref object container, string[] parts, int index, object value) {
			var sub = ScriptReflection.FindSubAccessor(container.GetType(), parts[index]);
			if (sub == null || sub.Set == null) {
				return false;
			}
			if (index == parts.Length - 1) {
				sub.Set(container, ScriptReflection.Convert(value, sub.ValueType));
				return true;
			}
			var inner = sub.Get(container);
			if (inner == null || !SetSub(ref inner, parts, index + 1, value)) {
				return false;
			}
			sub.Set(container, inner);
			return true;
		}

		internal object GetIndexed(string path, out bool valid) {
			var parts = path.Split(':');
			valid = true;
			if (parts[0].Contains('/')) {
				lock (this) {
					if (indexedStore != null && indexedStore.TryGetValue(parts[0], out var stored)) {
						return stored;
					}
				}
				return parts[0].StartsWith("custom_constants/", StringComparison.Ordinal) ? (object)0 : null;
			}
			var accessor = ScriptReflection.FindAccessor(GetType(), parts[0]);
			if (accessor == null || accessor.Get == null) {
				valid = false;
				return null;
			}
			var value = accessor.Get(this);
			for (int i = 1; i < parts.Length; i++) {
				if (value == null) {
					valid = false;
					return null;
				}
				var sub = ScriptReflection.FindSubAccessor(value.GetType(), parts[i]);
				if (sub == null || sub.Get == null) {
					valid = false;
					return null;
				}
				value = sub.Get(value);
			}
			return value;
		}

		internal bool TryGetStored(string key, out object value) {
			lock (this) {
				value = null;
				return indexedStore != null && indexedStore.TryGetValue(key, out value);
			}
		}

		/// <summary>A value of the per-object store ("custom_constants/...") changed.</summary>
		internal virtual void OnIndexedStoreChanged(string key) {
		}

		#endregion

		#region Lifetime

		public static bool IsInstanceValid(Object instance) {
			return instance != null && !instance.freed;
		}

		/// <summary>Deletes the object now: IsInstanceValid is false from then on.</summary>
		public void Free() {
			if (freed) {
				GD.PushError("Object was already freed.");
				return;
			}
			Notification(NotificationPredelete, true);
			freed = true;
			lock (this) {
				connections = null;
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
		}

		/// <summary>The script of a project class; null for the stand-in's own classes (they have none).</summary>
		public Reference GetScript() {
			var t = GetType();
			if (!ScriptReflection.IsProjectType(t)) {
				return null;
			}
			lock (scripts) {
				if (!scripts.TryGetValue(t, out var script)) {
					script = new CSharpScript(t);
					scripts.Add(t, script);
				}
				return script;
			}
		}

		internal string GetClass() {
			var t = GetType();
			while (ScriptReflection.IsProjectType(t) && t.BaseType != null) {
				t = t.BaseType;
			}
			return t.Name;
		}

		public override string ToString() {
			return $"[{GetClass()}:{instanceId}]";
		}

		#endregion
	}

	/// <summary>Awaitable returned by ToSignal; the continuation runs when the signal is emitted.</summary>
	public class SignalAwaiter : INotifyCompletion {
		private bool completed;
		private object[] result;
		private Action continuation;

		public SignalAwaiter GetAwaiter() {
			return this;
		}

		public bool IsCompleted => completed;

		public void OnCompleted(Action action) {
			continuation = action;
		}

		public object[] GetResult() {
			return result;
		}

		internal void Complete(object[] args) {
			completed = true;
			result = args;
			var action = continuation;
			continuation = null;
			if (action != null) {
				try {
					action();
				} catch (Exception e) {
					GD.ReportException(e, "SignalAwaiter continuation");
				}
			}
		}
	}

	public class Reference : Object {
	}

	public class Resource : Reference {
		public string ResourcePath { get; set; } = "";
	}

	public class Script : Resource {
	}

	/// <summary>Stands for the C# script of a project class.</summary>
	public class CSharpScript : Script {
		internal Type ScriptType { get; }

		internal CSharpScript(Type type) {
			ScriptType = type;
		}
	}
}
