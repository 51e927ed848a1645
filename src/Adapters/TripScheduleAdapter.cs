/*
 * Shows a trip's stops as RecyclerView rows with stop name, departure time and, where known, a
 * delayed time, plus one extra row for the vehicle's reported location. The constructors use the
 * delay data to set either a current stop, which marks an existing row, or a position for the
 * location row, which shifts later rows down by one. The indexer and OnBindViewHolder map
 * positions to stops through GetIndexForAdapterPosition. View holders report taps through OnClick,
 * which raises ItemClick.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Schedules.Helpers;
using Schedules.Models;
using Schedules.Models.Responses;

namespace Schedules.Adapters
{
    class TripScheduleAdapter : RecyclerView.Adapter
    {
        // Event handler for item clicks:
        public event EventHandler<ClickEventArgs> ItemClick;
        private readonly DateTrip trip;
        private readonly StopDateTime[] items;
        private readonly bool isCityTransport;
        private readonly DelayInfo delay;
        /// <summary>
        /// Adapter position of the extra location row, or -1 when there is none; it is only set
        /// when the delay gives no current stop.
        /// </summary>
        private readonly int delayInfoPosition = -1;
        /// <summary>
        /// Stop sequence of the stop shown in bold as the exit.
        /// </summary>
        private readonly int? exit;
        private readonly int? currentStopSequence;

        public TripScheduleAdapter(DateTrip trip)
        {
            this.trip = trip;
            this.items = trip.StopTimes.ToArray();
            this.isCityTransport = trip.IsCityTransport;
        }

        public TripScheduleAdapter(DateTrip trip, int? exit, DelayInfo delay = null)
        {
            this.trip = trip;
            if (trip == null)
            {
                this.items = new StopDateTime[0];
            }
            else
            {
                this.items = trip.StopTimes.ToArray();
            }
            this.isCityTransport = trip?.IsCityTransport ?? false;
            this.delay = delay;
            this.exit = exit;
            this.currentStopSequence = delay?.CurrentStop;
            // A known current stop marks its own row, so no location row is added; otherwise the
            // row goes at LastStop, e.g. LastStop 3 puts it at position 3, between the stops at
            // indexes 2 and 3.
            this.delayInfoPosition = currentStopSequence != null ? -1 : (delay?.LastStop ?? -1);
        }

        public StopTime this[int index]
        {
            get { return items[GetIndexForAdapterPosition(index)]; }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).
                        Inflate(Resource.Layout.row_trip_schedule, parent, false);

            return new ViewHolder(itemView, OnClick);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            var delayInfo = (delay != null) && (position == delayInfoPosition);
            // Stop sequences count from 1 and positions from 0, so CurrentStop 4 marks position 3;
            // no location row exists in this case, so positions equal indexes.
            var current = currentStopSequence == position + 1;
            // The location row has no stop behind it, so item stays null there.
            StopDateTime item = delayInfo ? null : items[GetIndexForAdapterPosition(position)];

            var vh = viewHolder as ViewHolder;
            // Rows are recycled, so the bold type and the padding of an earlier row are reset first.
            vh.stop.Typeface = vh.time.Typeface = vh.timeR.Typeface = Typeface.Default;
            vh.ItemView.SetPadding(0, 0, 0, 0);
            if (delayInfo)
            {
                vh.stop.Text = !string.IsNullOrWhiteSpace(delay.CurrentLocation) ? delay.CurrentLocation : vh.ItemView.Context.GetString(Resource.String.CurrentLocation);
                vh.time.Text = "~" + delay.CurrentExpectedTransit.ToString24();
                // The right column adds the current delay to the expected transit, e.g. a 3-minute
                // delay shows a time three minutes later.
                vh.timeR.Text = delay.CurrentExpectedTransit.Add(delay.CurrentDelay).ToString24();
            } else
            {
                vh.pushpin.Visibility = ViewStates.Gone;
                vh.stop.Text = isCityTransport ? item.Stop.InnerCityAltIdosName : item.Stop.HeadsignAltIdosName;
                vh.time.Text = item.DepartureTime.ToString24();
                // StopDelays is keyed by stop sequence; stops without an entry get an empty right
                // column.
                if (delay != null && delay.StopDelays.TryGetValue(item.StopSequence, out TimeSpan additionalDelay))
                {
                    vh.timeR.Text = item.DepartureTime.Add(additionalDelay).ToString24();
                }
                else
                {
                    vh.timeR.Text = "";
                }
            }
            if (delayInfo || current || item.StopSequence == exit)
            {
                vh.stop.Typeface = vh.time.Typeface = vh.timeR.Typeface = Typeface.DefaultBold;
            }

            // For the location row item is null, so this is false for it and that row gets padded.
            bool isFirstOrLast = item == items[0] || item == items[items.Length - 1];
            if (delayInfo || current)
            {
                if (!isFirstOrLast)
                {
                    // Marked rows other than the first and last stop get 15 dp of right padding.
                    vh.ItemView.SetPadding(0, 0, AndroidExtensions.DpToPx(15), 0);
                }
                vh.pushpin.Visibility = ViewStates.Visible;
            }
        }

        private int GetIndexForAdapterPosition(int position)
        {
            // Positions at or after the location row move back by one: with the row at 3, position
            // 5 reads index 4 and position 3 reads index 2; earlier positions map directly.
            if (position >= delayInfoPosition && delayInfoPosition != -1)
            {
                return position - 1;
            }
            return position;
        }

        /// <summary>
        /// Gets amount of items.
        /// Defaults to length of items, but adds 1 if delay is not null and current stop is not available.
        /// </summary>
        public override int ItemCount
        {
            get
            {
                if (delay != null)
                {
                    if (delay.CurrentStop == null && items.Length > 0)
                    {
                        // One more row than items, matching the delay row inserted in
                        // OnBindViewHolder; with no stops there is nothing to place it between.
                        return items.Length + 1;
                    }
                }
                return items.Length;
            }
        }

        /// <summary>
        /// Passed to each ViewHolder as its click listener, raising ItemClick with this adapter as
        /// sender.
        /// </summary>
        void OnClick(ClickEventArgs args) => ItemClick?.Invoke(this, args);

        public class ViewHolder : RecyclerView.ViewHolder
        {
            internal TextView stop;
            internal TextView time;
            internal TextView timeR;
            internal ImageView pushpin;

            public ViewHolder(View itemView, Action<ClickEventArgs> clickListener)
                : base(itemView)
            {
                pushpin = itemView.FindViewById<ImageView>(Resource.Id.imagePushpin);
                stop = itemView.FindViewById<TextView>(Resource.Id.textStop);
                time = itemView.FindViewById<TextView>(Resource.Id.textTime);
                timeR = itemView.FindViewById<TextView>(Resource.Id.textTimeRight);
                // AdapterPosition is read at click time, so it counts the delay row; the indexer
                // maps it back to the item (the delay row gives the stop before it).
                itemView.Click += (sender, e) => clickListener(new ClickEventArgs { View = itemView, Position = AdapterPosition });

            }
        }

        public class ClickEventArgs : EventArgs
        {
            public View View { get; set; }
            public int Position { get; set; }
        }
    }

}
