/*
 * RecyclerView adapter over a fixed array of connections, one row per connection. Each row shows
 * the route, a pluralised stop count with the headsign, and the from and to stops with their
 * times. Each ViewHolder forwards taps and long presses to the adapter, which raises its public
 * events with the row's current position.
 */
using System;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Schedules.Models;
using Schedules.Models.Responses;

namespace Schedules.Adapters
{
    class ConnectionsAdapter : RecyclerView.Adapter
    {
        readonly Connection[] items;

        public event EventHandler<ClickEventArgs> ItemClick;
        public event EventHandler<ClickEventArgs> ItemLongClick;


        public ConnectionsAdapter(Connection[] data)
        {
            items = data;
        }

        /// <summary>
        /// Lets event handlers turn the Position from ClickEventArgs back into the clicked
        /// connection.
        /// </summary>
        public Connection this[int index] => items[index];


        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) => new ViewHolder(
            LayoutInflater.From(parent.Context).Inflate(Resource.Layout.row_connection, parent, false), OnClick, OnLongClick);


        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            var item = items[position];

            viewHolder.ItemView.FindViewById<TextView>(Resource.Id.route).Text = item.IncompleteTrip.Route.ShortName;
            // The plural form is chosen by StopCount, and StopCount and the headsign are the
            // format arguments; for 3 stops the locale's form for 3 is used.
            viewHolder.ItemView.FindViewById<TextView>(Resource.Id.headsign).Text = viewHolder.ItemView.Resources.GetQuantityString(Resource.Plurals.n_stops, item.StopCount, item.StopCount, item.IncompleteTrip.Headsign);

            viewHolder.ItemView.FindViewById<TextView>(Resource.Id.from_stop).Text = item.From.Stop.AltIdosName;
            viewHolder.ItemView.FindViewById<TextView>(Resource.Id.from_time).Text = item.From.DepartureTime.ToString24();
            viewHolder.ItemView.FindViewById<TextView>(Resource.Id.to_stop).Text = item.To.Stop.AltIdosName;
            viewHolder.ItemView.FindViewById<TextView>(Resource.Id.to_time).Text = item.To.DepartureTime.ToString24();
        }


        public override int ItemCount => items.Length;

        /// <summary>
        /// With no subscriber, the null-conditional call drops the click silently.
        /// </summary>
        void OnClick(ClickEventArgs args) => ItemClick?.Invoke(this, args);
        void OnLongClick(ClickEventArgs args) => ItemLongClick?.Invoke(this, args);


        public class ViewHolder : RecyclerView.ViewHolder
        {
            public ViewHolder(View itemView, Action<ClickEventArgs> clickListener, Action<ClickEventArgs> longClickListener) : base(itemView)
            {
                // AdapterPosition is read when the click happens, not when the holder is created,
                // so a recycled holder reports the row it currently shows.
                itemView.Click += (sender, e) => clickListener(new ClickEventArgs { View = itemView, Position = AdapterPosition });
                itemView.LongClick += (sender, e) => longClickListener(new ClickEventArgs { View = itemView, Position = AdapterPosition });
            }
        }

        /// <summary>
        /// Carries the clicked row view and its adapter position to ItemClick and ItemLongClick
        /// subscribers.
        /// </summary>
        public class ClickEventArgs : EventArgs
        {
            public View View { get; set; }
            public int Position { get; set; }
        }
    }
}
