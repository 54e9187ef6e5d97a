using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EliteG19s.Windows.Controls
{
    /// <summary>
    /// A list with Add, Edit, Up and Down. Add and Edit are handed to the page through CreatingItem
    /// and EditingItem; rows are deleted through the edit dialogs (DeleteRequested). Without
    /// handlers the list creates a new TItem and edits its Value in a property grid.
    /// </summary>
    public class ReorderableListControl<TItem, TValue> : UserControl where TItem : IReorderableListItem<TValue>
    {
        private static readonly Color Back = Color.FromArgb(29, 16, 14);
        private static readonly Color Fore = Color.FromArgb(255, 127, 0);
        private readonly ScrollAwareListBox list = new() { Dock = DockStyle.Fill, BackColor = Back, ForeColor = Fore, IntegralHeight = false };
        private readonly FlowLayoutPanel buttons = new() { Dock = DockStyle.Right, Width = 112, FlowDirection = FlowDirection.TopDown, BackColor = Color.Transparent };

        public event EventHandler<EditItemEventArgs<TItem>> EditingItem;
        public event EventHandler<CreateItemEventArgs<TItem>> CreatingItem;

        public ReorderableListControl()
        {
            AddButton("Add", AddItem);
            AddButton("Edit", EditItem);
            AddButton("Up", () => MoveItem(-1));
            AddButton("Down", () => MoveItem(1));
            Controls.Add(list);
            Controls.Add(buttons);
            list.DoubleClick += (_, _) => EditItem();
            Items.ListChanged += (_, _) => RefreshList();
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BindingList<TItem> Items { get; } = new();

        public void SetItems<TSrc>(IEnumerable<TSrc> source, Func<TSrc, TItem> createItem)
        {
            Items.RaiseListChangedEvents = false;
            Items.Clear();
            foreach (TSrc value in source ?? Enumerable.Empty<TSrc>()) Items.Add(createItem(value));
            Items.RaiseListChangedEvents = true;
            Items.ResetBindings();
        }

        private void AddButton(string text, Action action)
        {
            var button = new EliteButton { Text = text, Size = new Size(104, 32) };
            button.Click += (_, _) => action();
            buttons.Controls.Add(button);
        }

        private void RefreshList()
        {
            int selected = list.SelectedIndex;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (TItem item in Items) list.Items.Add(item);
            list.SelectedIndex = Math.Min(selected, list.Items.Count - 1);
            list.EndUpdate();
        }

        private void AddItem()
        {
            var args = new CreateItemEventArgs<TItem>();
            if (CreatingItem == null) args.CreatedItem = (TItem)Activator.CreateInstance(typeof(TItem));
            else CreatingItem(this, args);
            if (args.CreatedItem == null) return;
            Items.Add(args.CreatedItem);
            list.SelectedIndex = Items.Count - 1;
        }

        private void EditItem()
        {
            if (list.SelectedItem is not TItem item) return;
            var args = new EditItemEventArgs<TItem> { Item = item };
            if (EditingItem == null) EditValue(item, args);
            else EditingItem(this, args);
            if (args.DeleteRequested) Items.Remove(item);
            else Items.ResetBindings();
        }

        /// <summary>
        /// Edits the value's properties in place; Delete asks for the row to be removed.
        /// </summary>
        private void EditValue(TItem item, EditItemEventArgs<TItem> args)
        {
            using var form = new Form { Text = item.Name, ClientSize = new Size(440, 260), StartPosition = FormStartPosition.CenterParent, BackColor = Back, ForeColor = Fore, MinimizeBox = false, MaximizeBox = false };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
            var ok = new EliteButton { Text = "OK", DialogResult = DialogResult.OK };
            var delete = new EliteButton { Text = "Delete", DialogResult = DialogResult.Abort };
            bar.Controls.AddRange(new Control[] { ok, delete });
            form.Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = item.Value, ToolbarVisible = false, HelpVisible = false });
            form.Controls.Add(bar);
            form.AcceptButton = ok;
            args.DeleteRequested = form.ShowDialog(FindForm()) == DialogResult.Abort;
            args.Handled = true;
        }

        private void MoveItem(int delta)
        {
            int from = list.SelectedIndex, to = from + delta;
            if (from < 0 || to < 0 || to >= Items.Count) return;
            TItem item = Items[from];
            Items.RaiseListChangedEvents = false;
            Items.RemoveAt(from);
            Items.Insert(to, item);
            Items.RaiseListChangedEvents = true;
            Items.ResetBindings();
            list.SelectedIndex = to;
        }
    }
}
