// Stand-in for Godot 3's C# API (GodotSharp 3.x): OptionButton and the PopupMenu that holds its items.
// A stand-in, not an engine: nothing is drawn. As in Godot 3, the first item added is selected,
// Select() and Selected from code do not emit "item_selected"; a choice made by the user (the popup
// menu's "id_pressed", as Godot's menu emits it) selects the item and emits "item_selected".
using System.Collections.Generic;

namespace Godot {
	public class OptionButton : Button {
		[Signal] public delegate void item_selected(int index);

		private readonly PopupMenu popup;
		private int current = -1;

		public OptionButton() {
			popup = new PopupMenu();
			popup.Connect("id_pressed", this, nameof(OnMenuIdPressed));
		}

		public PopupMenu GetPopup() {
			return popup;
		}

		public void AddItem(string label, int id = -1) {
			popup.AddItem(label, id);
			if (popup.GetItemCount() == 1) {
				Select(0);
			}
		}

		public void Clear() {
			popup.Clear();
			Text = string.Empty;
			current = -1;
		}

		public int GetItemCount() {
			return popup.GetItemCount();
		}

		public string GetItemText(int idx) {
			return popup.GetItemText(idx);
		}

		public void SetItemText(int idx, string text) {
			popup.SetItemText(idx, text);
			if (current == idx) {
				Text = text;
			}
		}

		public int GetItemId(int idx) {
			return popup.GetItemId(idx);
		}

		public int GetItemIndex(int id) {
			return popup.GetItemIndex(id);
		}

		public void SetItemMetadata(int idx, object metadata) {
			popup.SetItemMetadata(idx, metadata);
		}

		public object GetItemMetadata(int idx) {
			return popup.GetItemMetadata(idx);
		}

		public void RemoveItem(int idx) {
			popup.RemoveItem(idx);
		}

		public int Selected {
			get { return current; }
			set { SelectItem(value, false); }
		}

		public int GetSelectedId() {
			if (current < 0) {
				return 0;
			}
			return popup.GetItemId(current);
		}

		public void Select(int idx) {
			SelectItem(idx, false);
		}

		private void SelectItem(int idx, bool emit) {
			if (idx < 0) {
				return;
			}
			if (idx == current) {
				return;
			}
			if (idx >= popup.GetItemCount()) {
				GD.PushError($"Index p_which = {idx} is out of bounds (popup->get_item_count() = {popup.GetItemCount()}).");
				return;
			}
			current = idx;
			Text = popup.GetItemText(current);
			if (IsInsideTree() && emit) {
				EmitSignal("item_selected", current);
			}
		}

		/// <summary>Pressing the button opens its menu, as in Godot.</summary>
		internal override void OnEnginePressed() {
			popup.Popup_();
		}

		private void OnMenuIdPressed(int id) {
			popup.Visible = false;
			SelectItem(popup.GetItemIndex(id), true);
		}
	}

	public class PopupMenu : Popup {
		[Signal] public delegate void id_pressed(int id);

		private class Item {
			public string Text;
			public int Id;
			public object Metadata;
			public bool Checked;
			public bool Disabled;
		}

		private readonly List<Item> items = new List<Item>();

		public void AddItem(string label, int id = -1) {
			items.Add(new Item { Text = label ?? string.Empty, Id = id == -1 ? items.Count : id });
		}

		public void Clear() {
			items.Clear();
		}

		public int GetItemCount() {
			return items.Count;
		}

		public string GetItemText(int idx) {
			return InRange(idx) ? items[idx].Text : string.Empty;
		}

		public void SetItemText(int idx, string text) {
			if (InRange(idx)) {
				items[idx].Text = text ?? string.Empty;
			}
		}

		public int GetItemId(int idx) {
			return InRange(idx) ? items[idx].Id : 0;
		}

		public int GetItemIndex(int id) {
			return items.FindIndex(i => i.Id == id);
		}

		public void SetItemMetadata(int idx, object metadata) {
			if (InRange(idx)) {
				items[idx].Metadata = metadata;
			}
		}

		public object GetItemMetadata(int idx) {
			return InRange(idx) ? items[idx].Metadata : null;
		}

		public void RemoveItem(int idx) {
			if (InRange(idx)) {
				items.RemoveAt(idx);
			}
		}

		private bool InRange(int idx) {
			if (idx < 0 || idx >= items.Count) {
				GD.PushError($"Index p_idx = {idx} is out of bounds (items.size() = {items.Count}).");
				return false;
			}
			return true;
		}
	}
}
