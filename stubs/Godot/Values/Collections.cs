// Stand-in for Godot 3's C# API (GodotSharp 3.x): Godot.Collections.Array, Array<T>, Dictionary, Dictionary<K,V>.
// This is a plain stand-in, not an engine: managed lists and dictionaries with the Godot 3 surface.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections {
	/// <summary>
	/// Wraps a managed List and Dictionary in the Godot 3 collection surface, with the generic
	/// types forwarding to the untyped ones and casting on the way out; nothing is held in the
	/// engine.
	/// </summary>
	public class Array : IList, IEnumerable<object>, IDisposable {
		internal readonly List<object> items;

		public Array() {
			items = new List<object>();
		}

		public Array(IEnumerable collection) : this() {
			if (collection == null) {
				throw new NullReferenceException("Parameter 'collection' cannot be null.");
			}
			foreach (object element in collection) {
				items.Add(element);
			}
		}

		public Array(params object[] array) : this() {
			if (array == null) {
				throw new NullReferenceException("Parameter 'array' cannot be null.");
			}
			items.AddRange(array);
		}

		public object this[int index] {
			get { return items[index]; }
			set { items[index] = value; }
		}

		public int Count {
			get { return items.Count; }
		}

		public bool IsFixedSize { get { return false; } }
		public bool IsReadOnly { get { return false; } }
		public bool IsSynchronized { get { return false; } }
		public object SyncRoot { get { return this; } }

		public int Add(object value) {
			items.Add(value);
			return items.Count - 1;
		}

		public void Clear() {
			items.Clear();
		}

		public bool Contains(object value) {
			return items.Contains(value);
		}

		public int IndexOf(object value) {
			return items.IndexOf(value);
		}

		public void Insert(int index, object value) {
			items.Insert(index, value);
		}

		public void Remove(object value) {
			items.Remove(value);
		}

		public void RemoveAt(int index) {
			items.RemoveAt(index);
		}

		/// <summary>
		/// The deep flag is ignored and the copy is always shallow, whereas Godot's deep duplicate
		/// also copies nested arrays and dictionaries.
		/// </summary>
		public Array Duplicate(bool deep = false) {
			return new Array((IEnumerable)items);
		}

		/// <summary>
		/// Uses its own unseeded System.Random, so GD.Seed and GD.Randomize do not make the order
		/// repeatable, unlike Godot 3, whose shuffle draws from the engine's global generator.
		/// </summary>
		public void Shuffle() {
			var random = new Random();
			for (int i = items.Count - 1; i > 0; i--) {
				int j = random.Next(i + 1);
				(items[i], items[j]) = (items[j], items[i]);
			}
		}

		public void CopyTo(System.Array array, int index) {
			((ICollection)items).CopyTo(array, index);
		}

		public IEnumerator<object> GetEnumerator() {
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		/// <summary>
		/// Empty here; in GodotSharp disposing releases the native array.
		/// </summary>
		public void Dispose() {
		}

		public override string ToString() {
			return "[" + string.Join(", ", items.Select(i => i?.ToString() ?? "Null")) + "]";
		}
	}

	public class Array<T> : IList<T>, ICollection<T>, IEnumerable<T> {
		private readonly Array objectArray;

		public Array() {
			objectArray = new Array();
		}

		public Array(IEnumerable<T> collection) : this() {
			if (collection == null) {
				throw new NullReferenceException("Parameter 'collection' cannot be null.");
			}
			foreach (T element in collection) {
				objectArray.Add(element);
			}
		}

		public Array(params T[] array) : this((IEnumerable<T>)array) {
		}

		public Array(Array array) {
			objectArray = array;
		}

		public static explicit operator Array(Array<T> from) {
			return from.objectArray;
		}

		public T this[int index] {
			get { return (T)objectArray[index]; }
			set { objectArray[index] = value; }
		}

		public int Count {
			get { return objectArray.Count; }
		}

		public bool IsReadOnly { get { return false; } }

		public void Add(T item) {
			objectArray.Add(item);
		}

		public void Clear() {
			objectArray.Clear();
		}

		public bool Contains(T item) {
			return objectArray.Contains(item);
		}

		public int IndexOf(T item) {
			return objectArray.IndexOf(item);
		}

		public void Insert(int index, T item) {
			objectArray.Insert(index, item);
		}

		public bool Remove(T item) {
			int index = IndexOf(item);
			if (index >= 0) {
				RemoveAt(index);
				return true;
			}
			return false;
		}

		public void RemoveAt(int index) {
			objectArray.RemoveAt(index);
		}

		public Array<T> Duplicate(bool deep = false) {
			return new Array<T>(objectArray.Duplicate(deep));
		}

		public void Shuffle() {
			objectArray.Shuffle();
		}

		public void CopyTo(T[] array, int arrayIndex) {
			for (int i = 0; i < Count; i++) {
				array[arrayIndex + i] = this[i];
			}
		}

		public IEnumerator<T> GetEnumerator() {
			for (int i = 0; i < Count; i++) {
				yield return this[i];
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public override string ToString() {
			return objectArray.ToString();
		}
	}

	public class Dictionary : IDictionary, IEnumerable<KeyValuePair<object, object>>, IDisposable {
		internal readonly System.Collections.Generic.Dictionary<object, object> items;

		public Dictionary() {
			items = new System.Collections.Generic.Dictionary<object, object>();
		}

		public Dictionary(IDictionary dictionary) : this() {
			if (dictionary == null) {
				throw new NullReferenceException("Parameter 'dictionary' cannot be null.");
			}
			foreach (DictionaryEntry entry in dictionary) {
				items[entry.Key] = entry.Value;
			}
		}

		/// <summary>As in Godot, reading a missing key returns null.</summary>
		public object this[object key] {
			get { return items.TryGetValue(key, out var value) ? value : null; }
			set { items[key] = value; }
		}

		public ICollection Keys {
			get { return items.Keys; }
		}

		public ICollection Values {
			get { return items.Values; }
		}

		public int Count {
			get { return items.Count; }
		}

		public bool IsFixedSize { get { return false; } }
		public bool IsReadOnly { get { return false; } }
		public bool IsSynchronized { get { return false; } }
		public object SyncRoot { get { return this; } }

		public void Add(object key, object value) {
			items.Add(key, value);
		}

		public void Clear() {
			items.Clear();
		}

		public bool Contains(object key) {
			return items.ContainsKey(key);
		}

		public bool ContainsKey(object key) {
			return items.ContainsKey(key);
		}

		public void Remove(object key) {
			items.Remove(key);
		}

		/// <summary>
		/// As with Array.Duplicate, deep is ignored and the copy is shallow.
		/// </summary>
		public Dictionary Duplicate(bool deep = false) {
			return new Dictionary(items);
		}

		public void CopyTo(System.Array array, int index) {
			foreach (var kv in items) {
				array.SetValue(new DictionaryEntry(kv.Key, kv.Value), index++);
			}
		}

		public IDictionaryEnumerator GetEnumerator() {
			return ((IDictionary)items).GetEnumerator();
		}

		IEnumerator<KeyValuePair<object, object>> IEnumerable<KeyValuePair<object, object>>.GetEnumerator() {
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public void Dispose() {
		}

		public override string ToString() {
			return "{" + string.Join(", ", items.Select(kv => kv.Key + ":" + (kv.Value?.ToString() ?? "Null"))) + "}";
		}
	}

	public class Dictionary<TKey, TValue> : IDictionary<TKey, TValue> {
		private readonly Dictionary objectDict;

		public Dictionary() {
			objectDict = new Dictionary();
		}

		public Dictionary(IDictionary<TKey, TValue> dictionary) : this() {
			if (dictionary == null) {
				throw new NullReferenceException("Parameter 'dictionary' cannot be null.");
			}
			foreach (var kv in dictionary) {
				objectDict[kv.Key] = kv.Value;
			}
		}

		public Dictionary(Dictionary dictionary) {
			objectDict = dictionary;
		}

		public static explicit operator Dictionary(Dictionary<TKey, TValue> from) {
			return from.objectDict;
		}

		public TValue this[TKey key] {
			get {
				if (!objectDict.items.TryGetValue(key, out var value)) {
					throw new KeyNotFoundException();
				}
				return (TValue)value;
			}
			set { objectDict[key] = value; }
		}

		public ICollection<TKey> Keys {
			get { return objectDict.items.Keys.Cast<TKey>().ToList(); }
		}

		public ICollection<TValue> Values {
			get { return objectDict.items.Values.Cast<TValue>().ToList(); }
		}

		public int Count {
			get { return objectDict.Count; }
		}

		public bool IsReadOnly { get { return false; } }

		public void Add(TKey key, TValue value) {
			objectDict.Add(key, value);
		}

		public void Add(KeyValuePair<TKey, TValue> item) {
			objectDict.Add(item.Key, item.Value);
		}

		public void Clear() {
			objectDict.Clear();
		}

		public bool Contains(KeyValuePair<TKey, TValue> item) {
			return objectDict.items.TryGetValue(item.Key, out var value) && Equals(value, item.Value);
		}

		public bool ContainsKey(TKey key) {
			return objectDict.ContainsKey(key);
		}

		public bool Remove(TKey key) {
			return objectDict.items.Remove(key);
		}

		public bool Remove(KeyValuePair<TKey, TValue> item) {
			return Contains(item) && Remove(item.Key);
		}

		public bool TryGetValue(TKey key, out TValue value) {
			if (objectDict.items.TryGetValue(key, out var v)) {
				value = (TValue)v;
				return true;
			}
			value = default(TValue);
			return false;
		}

		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
			foreach (var kv in this) {
				array[arrayIndex++] = kv;
			}
		}

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() {
			foreach (var kv in objectDict.items.ToList()) {
				yield return new KeyValuePair<TKey, TValue>((TKey)kv.Key, (TValue)kv.Value);
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}

		public override string ToString() {
			return objectDict.ToString();
		}
	}
}
