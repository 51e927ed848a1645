/*
 * Generic RecyclerView adapter with no click events. Rows are inflated from a layout resource, or
 * built by instantiating a given View subtype with a Context. All per-row filling is delegated to
 * the bind callback. The list can be replaced as a whole, which refreshes every row, or changed
 * one item at a time with matching insert and remove notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Support.V7.Widget;
using Android.Views;

namespace Schedules.Adapters
{
    class NoClickRecyclerAdapter<T> : RecyclerView.Adapter
    {
        /// <summary>
        /// Backing list; replacing it through Items redraws all rows, while AddItem and
        /// RemoveItemAt change it in place with per-item notifications.
        /// </summary>
        private List<T> _items;
        private readonly int _itemViewId;
        private readonly Type _itemViewType;
        private readonly Action<RecyclerView.ViewHolder, T> _onBindViewHolder;

        public List<T> Items
        {
            // The getter is private, so outside code can replace the list but not read it; reads
            // go through the indexer.
            private get => _items;
            set
            {
                _items = value;
                NotifyDataSetChanged();
            }
        }


        public NoClickRecyclerAdapter(IEnumerable<T> data, int itemViewId, Action<RecyclerView.ViewHolder, T> onBindViewHolder = null)
        {
            _items = data.ToList();
            _itemViewId = itemViewId;

            // A null callback becomes a no-op here; the two constructors without initial data
            // store the callback as given.
            _onBindViewHolder = onBindViewHolder ?? ((h, i) => { });
        }

        public NoClickRecyclerAdapter(int itemViewId, Action<RecyclerView.ViewHolder, T> onBindViewHolder)
        {
            _items = new List<T>();
            _itemViewId = itemViewId;

            _onBindViewHolder = onBindViewHolder;
        }

        public NoClickRecyclerAdapter(IEnumerable<T> data, Type itemViewType, Action<RecyclerView.ViewHolder, T> onBindViewHolder = null)
        {
            _items = data.ToList();

            // IsSubclassOf is false for View itself, so the type must be a strict subclass of
            // View.
            if (itemViewType.IsSubclassOf(typeof(View)))
                _itemViewType = itemViewType;
            else
                throw new ArgumentException("ItemView type must derive from type View.");

            _onBindViewHolder = onBindViewHolder ?? ((h, i) => { });
        }

        public NoClickRecyclerAdapter(Type itemViewType, Action<RecyclerView.ViewHolder, T> onBindViewHolder)
        {
            _items = new List<T>();

            if (itemViewType.IsSubclassOf(typeof(View)))
                _itemViewType = itemViewType;
            else
                throw new ArgumentException("ItemView type must derive from type View.");

            _onBindViewHolder = onBindViewHolder;
        }

        public T this[int index] => Items[index];

        #region Manipulation

        /// <summary>
        /// With allowDuplicates false, Contains compares with Equals and a match skips the insert.
        /// </summary>
        public void AddItem(T item, bool allowDuplicates = true)
        {
            if (!allowDuplicates && Items.Contains(item))
                return;

            Items.Add(item);
            NotifyItemInserted(Items.Count - 1);
        }

        /// <summary>
        /// An item not in the list gives index -1, which RemoveAt rejects with
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void RemoveItem(T item) => RemoveItemAt(Items.IndexOf(item));

        public void RemoveItemAt(int index)
        {
            Items.RemoveAt(index);
            NotifyItemRemoved(index);
        }
        #endregion


        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // A view type, when given, takes precedence over the layout ID; Activator needs it to
            // have a constructor taking a Context.
            if (_itemViewType != null)
                return new ViewHolder((View)Activator.CreateInstance(_itemViewType, parent.Context));

            // attachToRoot is false because RecyclerView attaches the row itself; the parent still
            // supplies the layout parameters.
            return new ViewHolder(LayoutInflater.From(parent.Context).Inflate(_itemViewId, parent, false));
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
            => _onBindViewHolder(viewHolder, this[position]);

        public override int ItemCount => Items.Count;



        public class ViewHolder : RecyclerView.ViewHolder
        {
            public ViewHolder(View itemView) : base(itemView)
            {
            }
        }
    }
}
