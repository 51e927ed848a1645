/*
 * Lists bus trips as cards, either as plain trips or, in the nearest mode, as trips paired with a
 * stop and its departure. Reading Items falls back to the trips projected out of ItemsWithStop, so
 * binding by position reads both arrays at the same index. IsNearest picks the card layout and
 * whether a card shows start and end times or the stop and its departure. Taps and long presses
 * are forwarded as ItemClick and ItemLongClick with the holder's current adapter position.
 */
namespace Schedules.Adapters
{
    using Schedules.Helpers;
    using Schedules.Models;
    using Schedules.Models.Responses;
    using Android.Support.V7.Widget;
    using Android.Views;
    using Android.Widget;
    using System;
    using System.Linq;


    internal class RecentNearestBusesAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Both arrays start empty so ItemCount and Items work before any data is set.
        /// </summary>
        private DateTrip[] _items = new DateTrip[0];

        private Schedules.Models.Responses.IncompleteTripWithStop[] _itemsWithStop = new IncompleteTripWithStop[0];

        public event EventHandler<ClickEventArgs> ItemClick;

        public event EventHandler<ClickEventArgs> ItemLongClick;

        public DateTrip[] Items
        {
            // When the plain trip array is empty, it is filled from the stop-paired array and kept
            // until ItemsWithStop is set again, which empties it.
            get => _items.Length > 0 ? _items : _items = _itemsWithStop?.Select(t => t.IncompleteTrip)?.ToArray();
                
            set
            {
                // Only the plain array is replaced; ItemsWithStop keeps its value.
                _items = value;
                NotifyDataSetChanged();
            }
        }

        public IncompleteTripWithStop[] ItemsWithStop
        {
            get => _itemsWithStop;

            set
            {
                _itemsWithStop = value;
                // Emptying the plain array makes the Items getter rebuild it from the new
                // stop-paired array on its next read; otherwise the trips of the previous array
                // would still be shown.
                _items = new DateTrip[0];
                NotifyDataSetChanged();
            }
        }

        public bool IsNearest { get; set; } = false;

        public RecentNearestBusesAdapter(DateTrip[] data = null)
        {
            if (data != null) _items = data;
        }

        /// <summary>
        /// Trips paired with stops always use the nearest layout and binding.
        /// </summary>
        public RecentNearestBusesAdapter(IncompleteTripWithStop[] data)
        {
            if (data != null) _itemsWithStop = data;
            IsNearest = true;
        }

        public DateTrip this[int index] => Items[index];

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new ViewHolder(LayoutInflater.From(parent.Context)
                .Inflate(IsNearest ? Resource.Layout.bus_locator_card_nearest : Resource.Layout.bus_locator_card,
                parent, false), OnClick, OnLongClick);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            var item = this[position];
            var h = viewHolder as ViewHolder;

            h.ItemView.FindViewById<TextView>(Resource.Id.number).Text = item.Route.ShortName;
            h.ItemView.FindViewById<TextView>(Resource.Id.terminus).Text = item.Caption;

            if (!IsNearest)
            {
                h.ItemView.FindViewById<TextView>(Resource.Id.time1).Text = item.Start.DepartureTime.ToString24();
                h.ItemView.FindViewById<TextView>(Resource.Id.time2).Text = item.Terminus.ArrivalTime.ToString24();
            }
            else
            {
                // In nearest mode the card shows the stop's name followed by its departure time in
                // parentheses, read from ItemsWithStop at the same position as the trip.
                h.ItemView.FindViewById<TextView>(Resource.Id.direction).Text = 
                    ItemsWithStop[position].StopTime.Stop.AltIdosName + " (" + 
                    ItemsWithStop[position].StopTime.DepartureTime.ToString24() + ")";
            }

            h.ItemView.FindViewById<TextView>(Resource.Id.delay).Text = string.Empty;
        }

        /// <summary>
        /// The larger length counts, so the list covers whichever array holds the data.
        /// </summary>
        public override int ItemCount => Math.Max(Items.Length, ItemsWithStop.Length);

        private void OnClick(ClickEventArgs args) => ItemClick?.Invoke(this, args);

        private void OnLongClick(ClickEventArgs args) => ItemLongClick?.Invoke(this, args);

        public class ViewHolder : RecyclerView.ViewHolder
        {
            public ViewHolder(View itemView, Action<ClickEventArgs> clickListener, Action<ClickEventArgs> longClickListener)
                : base(itemView)
            {
                // AdapterPosition is read when the tap happens, so a recycled holder reports the
                // row it is bound to now.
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
