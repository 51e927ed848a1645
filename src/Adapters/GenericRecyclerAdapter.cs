namespace Schedules.Adapters
{
    using Android.Support.V7.Widget;
    using Android.Views;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Adapter over a list of T whose rows come either from an inflated layout resource or from a
    /// View subclass built by reflection, with binding delegated to a caller-supplied action.
    /// </summary>
    internal class GenericRecyclerAdapter<T> : RecyclerView.Adapter, IEnumerable<T>
    {
        private List<T> _items;

        private readonly int _itemViewId;

        private readonly Type _itemViewType;

        private readonly Action<RecyclerView.ViewHolder, T> _onBindViewHolder;

        public event EventHandler<ClickEventArgs> ItemClick;

        public event EventHandler<ClickEventArgs> ItemLongClick;

        public List<T> Items
        {
            set
            {
                // Replacing the list resets every row, so existing view holders are rebound
                // against the new contents.
                _items = value;
                NotifyDataSetChanged();
            }

            private get { return _items; }
        }

        /// <summary>
        /// Konstruktor adapteru pro generickou položku projektu využívající pro zobrazení prvků layout.
        /// </summary>
        /// <param name="itemViewId">Layout, kterým každá položka adapteru využívá.</param>
        /// <param name="onBindViewHolder">Akce při vytvoření nové položky.</param>
        public GenericRecyclerAdapter(IEnumerable<T> data, int itemViewId,
            Action<RecyclerView.ViewHolder, T> onBindViewHolder = null)
        {
            // The input sequence is copied, so later changes to the caller's collection do not
            // reach the adapter without a notification.
            _items = data.ToList();
            _itemViewId = itemViewId;
            // A no-op binder keeps OnBindViewHolder from needing a null check when no action is
            // given.
            _onBindViewHolder = onBindViewHolder ?? ((h, i) => { });
        }

        /// <summary>
        /// Konstruktor adapteru pro generickou položku projektu využívající pro zobrazení prvků layout s prázdným výchozím
        /// obsahem.
        /// </summary>
        /// <param name="itemViewId">Layout, kterým každá položka adapteru využívá.</param>
        /// <param name="onBindViewHolder">Akce při vytvoření nové položky.</param>
        public GenericRecyclerAdapter(int itemViewId, Action<RecyclerView.ViewHolder, T> onBindViewHolder)
        {
            _items = new List<T>();
            _itemViewId = itemViewId;
            // Unlike the other constructor, a null binder is stored as is and binding any row will
            // then throw.
            _onBindViewHolder = onBindViewHolder;
        }

        /// <summary>
        /// Konstruktor adapteru pro generickou položku projektu využívající pro zobrazení View objekty.
        /// </summary>
        /// <param name="itemViewType">Třída, která drží jednotlivé prvky adapteru.</param>
        /// <param name="onBindViewHolder">Akce při vytvoření nové položky.</param>
        public GenericRecyclerAdapter(IEnumerable<T> data, Type itemViewType,
            Action<RecyclerView.ViewHolder, T> onBindViewHolder = null)
        {
            _items = data.ToList();

            // Only View subclasses are accepted, because OnCreateViewHolder casts the created
            // instance to View.
            if (itemViewType.IsSubclassOf(typeof(View)))
                _itemViewType = itemViewType;
            else
                throw new ArgumentException("ItemView type must derive from type View.");

            _onBindViewHolder = onBindViewHolder ?? ((h, i) => { });
        }

        /// <summary>
        /// Konstruktor adapteru pro generickou položku projektu využívající pro zobrazení View objekty s prázdným výchozím
        /// obsahem.
        /// </summary>
        /// <param name="itemViewType">Třída, která drží jednotlivé prvky adapteru.</param>
        /// <param name="onBindViewHolder">Akce při vytvoření nové položky.</param>
        public GenericRecyclerAdapter(Type itemViewType, Action<RecyclerView.ViewHolder, T> onBindViewHolder)
        {
            _items = new List<T>();

            if (itemViewType.IsSubclassOf(typeof(View)))
                _itemViewType = itemViewType;
            else
                throw new ArgumentException("ItemView type must derive from type View.");

            // A null binder is stored as is here too, so binding will throw if none was passed.
            _onBindViewHolder = onBindViewHolder;
        }

        public T this[int index] => Items[index];

        public void AddItem(T item, bool allowDuplicates = true)
        {
            // Equality is List.Contains, so duplicates are judged by T's Equals; a rejected item
            // sends no notification.
            if (!allowDuplicates && Items.Contains(item)) return;
            Items.Add(item);
            NotifyItemInserted(Items.Count - 1);
        }

        public void InsertItem(T item, int position, bool allowDuplicates = true)
        {
            if (!allowDuplicates && Items.Contains(item)) return;
            Items.Insert(position, item);
            NotifyItemInserted(position);
        }

        /// <summary>
        /// An item not in the list gives index -1, and RemoveAt then throws.
        /// </summary>
        public void RemoveItem(T item) => RemoveItemAt(Items.IndexOf(item));

        public void RemoveItemAt(int index)
        {
            Items.RemoveAt(index);
            NotifyItemRemoved(index);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // The View type takes precedence; it needs a public constructor taking a Context,
            // otherwise creation fails at run time.
            if (_itemViewType != null)
                return new ViewHolder(Activator.CreateInstance(_itemViewType, parent.Context) as View, OnClick,
                    OnLongClick);

            return new ViewHolder(LayoutInflater.From(parent.Context).Inflate(_itemViewId, parent, false), OnClick,
                OnLongClick);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position) =>
            _onBindViewHolder(viewHolder, this[position]);

        public override int ItemCount => Items.Count;

        private void OnClick(ClickEventArgs args) => ItemClick?.Invoke(this, args);

        private void OnLongClick(ClickEventArgs args) => ItemLongClick?.Invoke(this, args);

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public class ViewHolder : RecyclerView.ViewHolder
        {
            public ViewHolder(View itemView, Action<ClickEventArgs> clickListener, Action<ClickEventArgs> longClickListener)
                : base(itemView)
            {
                // AdapterPosition is read at click time, so the position stays correct after
                // inserts or removals above the row.
                itemView.Click += (sender, e) => clickListener(new ClickEventArgs
                    { View = itemView, Position = AdapterPosition });
                itemView.LongClick += (sender, e) => longClickListener(new ClickEventArgs
                    { View = itemView, Position = AdapterPosition });
            }
        }

        public class ClickEventArgs : EventArgs
        {
            public View View { get; set; }

            public int Position { get; set; }
        }
    }
}
