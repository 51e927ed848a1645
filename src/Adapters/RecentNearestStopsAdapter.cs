/*
 * Shows stop groups as cards with name, directions and distance from the last known location. The
 * adapter is itself an ILocationListener: each location update is stored and every row is rebound,
 * so its distance text is recomputed. Until the first update arrives, distances stay blank.
 */
namespace Schedules.Adapters
{
    using Android.OS;
    using Schedules.Models;
    using Android.Locations;
    using Android.Support.V7.Widget;
    using Android.Views;
    using Android.Widget;
    using System;
    using Android.Runtime;

    internal class RecentNearestStopsAdapter : RecyclerView.Adapter, ILocationListener
    {
        private StopGroup[] _items;

        public event EventHandler<ClickEventArgs> ItemClick;

        public event EventHandler<ClickEventArgs> ItemLongClick;

        public StopGroup[] Items
        {
            get => _items;

            set
            {
                _items = value;
                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Null until OnLocationChanged runs; binding then leaves the distance empty.
        /// </summary>
        public Location Location { get; private set; }

        public RecentNearestStopsAdapter(StopGroup[] data = null)
        {
            // A null array becomes an empty one so ItemCount starts at zero.
            _items = data ?? new StopGroup[0];
        }

        public StopGroup this[int index] => Items[index];

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new ViewHolder(LayoutInflater.From(parent.Context)
                .Inflate(Resource.Layout.bus_stop_card, parent, false), OnClick, OnLongClick);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            var item = this[position];
            var h = viewHolder as ViewHolder;

            h.ItemView.FindViewById<TextView>(Resource.Id.text1).Text = item.FullName;
            // Blank directions give an empty second line instead of a bare prefix.
            h.ItemView.FindViewById<TextView>(Resource.Id.text2).Text = string.IsNullOrWhiteSpace(item.Directions)
                ? "" : h.ItemView.Context.GetString(Resource.String.direction) + " " + item.Directions;
            h.DistanceView.Text = Location != null ? FormatDistance(item.Distance(Location.Latitude, Location.Longitude)) : "";
        }

        /// <summary>
        /// Treats the value as metres: below 1000 it is rounded to whole metres, e.g. 845.6 gives
        /// "846 m"; otherwise it is shown in kilometres to two decimals, e.g. 1567 gives "1.57 km",
        /// with the decimal separator of the current culture.
        /// </summary>
        private string FormatDistance(double distance)
        {
            if (distance < 1000)
                return Math.Round(distance) + " m";
            else
                return Math.Round(distance / 1000, 2) + " km";
        }

        public override int ItemCount => Items.Length;

        private void OnClick(ClickEventArgs args) => ItemClick?.Invoke(this, args);

        private void OnLongClick(ClickEventArgs args) => ItemLongClick?.Invoke(this, args);

        /// <summary>
        /// Location is stored before rows are notified so the rebinding reads the new position. The
        /// computed distance is passed as a change payload, but the two-argument OnBindViewHolder
        /// here recomputes it from Location.
        /// </summary>
        public void OnLocationChanged(Location location)
        {
            Location = location;

            if (ItemCount == 0) return;
            for (int i = 0; i < ItemCount; i++)
                NotifyItemChanged(i, Items[i].Distance(location.Latitude, location.Longitude));
        }

        /// <summary>Metoda nevyužita.</summary>
        void ILocationListener.OnProviderDisabled(string provider) { }

        /// <summary>Metoda nevyužita.</summary>
        void ILocationListener.OnProviderEnabled(string provider) { }

        /// <summary>Metoda nevyužita.</summary>
        void ILocationListener.OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras) { }

        public class ViewHolder : RecyclerView.ViewHolder
        {
            /// <summary>
            /// Looked up once per holder so binding doesn't search the view tree for it each time.
            /// </summary>
            public TextView DistanceView { get; }

            public ViewHolder(View itemView, Action<ClickEventArgs> clickListener, Action<ClickEventArgs> longClickListener)
                : base(itemView)
            {
                DistanceView = itemView.FindViewById<TextView>(Resource.Id.distance);

                // AdapterPosition is read at tap time, so recycled holders report the row they
                // currently show.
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
