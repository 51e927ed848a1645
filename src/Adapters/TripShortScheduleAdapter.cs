/*
 * Builds a short timetable of one trip: the first stop, the last stop passed, the stop the vehicle
 * is at or a row with its reported location, the next stop and the terminus, with divider rows
 * where stops are skipped. Initialization works out the row position of each, from a supplied
 * DelayInfo or, without one, from the clock; GetItem maps a row position back to its stop time.
 * Binding reads those positions to pick the layout, bold rows and pin the vehicle's row.
 */
namespace Schedules.Adapters
{
    using Schedules.Helpers;
    using Schedules.Models;
    using Schedules.Models.Responses;
    using global::Android.Graphics;
    using global::Android.Support.V7.Widget;
    using global::Android.Views;
    using global::Android.Widget;
    using System;
    using System.Linq;

    internal class TripShortScheduleAdapter : RecyclerView.Adapter
    {
        private readonly DateTrip trip;
        private readonly StopDateTime[] items;

        private readonly bool isCityTransport;

        private bool hasDelayInfo = false;

        private DelayInfo delay;

        private readonly int? exit;

        /// <summary>
        /// Row positions; null means the row is absent. Initialization sets them and then shifts
        /// each one that sits at or after a divider.
        /// </summary>
        private int? delayInfoPosition;

        private int? currentStopPosition;

        private int? nextStopPosition;

        private int? previousStopPosition;

        private int? divider1Position;

        private int? divider2Position;

        private int terminusPosition;

        public TripShortScheduleAdapter(DateTrip trip)
        {
            this.trip = trip;
            items = trip.StopTimes.ToArray();
            isCityTransport = trip.IsCityTransport;

            Initialization();
        }

        /// <summary>Konstruktor tabulky zpoždění spoje.</summary>
        /// <param name="trip">Spoj v aktuální trase.</param>
        /// <param name="exit">Cílové nástupiště uživatele.</param>
        /// <param name="delay">Data o zpoždění spoje.</param>
        public TripShortScheduleAdapter(DateTrip trip, int? exit, DelayInfo delay = null)
        {
            this.trip = trip;
            // A null trip gives an empty schedule.
            items = trip?.StopTimes.ToArray() ?? new StopDateTime[0];
            isCityTransport = trip?.IsCityTransport ?? false;

            this.delay = delay;
            this.exit = exit;

            Initialization();
        }

        /// <summary>Metoda připravuje pozice položek na základě dostupných dat.</summary>
        private void Initialization()
        {
            // Without a trip there are no rows.
            if (trip == null) { terminusPosition = -1; return; }

            // Pokud není uvedena informace o zpoždění, spočítat aktuální předpokládaný stav
            if (delay == null)
            {
                hasDelayInfo = false;

                var time = DateTime.Now;
                // Takes the sequence of the last stop time, in list order, departing at or before
                // now, or 0 before the first departure.
                var lastStop = trip.StopTimes.LastOrDefault(sdt => sdt.DepartureTime <= time)?.StopSequence ?? 0;
                // Now truncated to the whole minute; seconds and smaller parts are dropped.
                var lastTime = time.Date.AddHours(time.Hour).AddMinutes(time.Minute);
                int? currentStop = null;

                // The last stop passed counts as current if it departs within the present minute,
                // e.g. at 10:15:00 when now is 10:15:30.
                if (lastStop > 0 && trip.GetStopTimeBySequence(lastStop).DepartureTime >= lastTime
                    && trip.GetStopTimeBySequence(lastStop).DepartureTime < lastTime.AddMinutes(1))
                    currentStop = lastStop;

                // The following stop counts as current instead if it too departs within this
                // minute; the terminus check keeps lastStop + 1 within the trip.
                if (trip.Terminus.StopSequence > lastStop
                    && trip.GetStopTimeBySequence(lastStop + 1).DepartureTime >= lastTime
                    && trip.GetStopTimeBySequence(lastStop + 1).DepartureTime < lastTime.AddMinutes(1))
                    currentStop = lastStop + 1;

                // A DelayInfo built from the clock while hasDelayInfo stays false, so no
                // delay-info row, pushpin or per-stop delays are shown.
                delay = new DelayInfo
                {
                    LastStop = lastStop,
                    CurrentStop = currentStop
                };
            }
            else
            {
                hasDelayInfo = true;
            }

            // When the vehicle stands at the last stop passed, the previous row moves one stop
            // back so the same stop isn't shown twice.
            if (delay.LastStop == delay.CurrentStop && delay.LastStop > 1)
                delay.LastStop--;

            // Stop 1 is already row 0, so a previous-stop row exists only beyond it.
            if (delay.LastStop > 1)
                previousStopPosition = 1;

            // Equal values remain only at stop 1 or below, so that current row is row 0; otherwise
            // the current row follows the previous one, or, with reported data and no current stop
            // past LastStop, the delay-info row takes that place.
            if (delay.CurrentStop == delay.LastStop)
                currentStopPosition = previousStopPosition ?? 0;
            else if (delay.CurrentStop > delay.LastStop)
                currentStopPosition = (previousStopPosition ?? 0) + 1;
            else if (hasDelayInfo)
                delayInfoPosition = (previousStopPosition ?? 0) + 1;

            var maxPosition = Math.Max(currentStopPosition ?? 0,
                Math.Max(delayInfoPosition ?? 0, previousStopPosition ?? 0));

            // Before departure or after arrival only the first and terminus rows remain; a vehicle
            // at the terminus makes the current row the terminus; a next-stop row appears only
            // when a stop lies between it and the terminus.
            if (delay.LastStop == trip.Terminus.StopSequence || delay.LastStop == 0)
                terminusPosition = 1;
            else if (delay.CurrentStop == trip.Terminus.StopSequence)
                terminusPosition = currentStopPosition.Value;
            else if (Math.Max(delay.CurrentStop ?? -1, delay.LastStop) + 1 < trip.Terminus.StopSequence)
            {
                // Example: 10 stops, LastStop 4 and CurrentStop 5 give previous 1, current 2, next
                // 3 showing sequence 6, and terminus 4.
                nextStopPosition = maxPosition + 1;
                terminusPosition = maxPosition + 2;
            }
            else terminusPosition = maxPosition + 1;

            // Five stop rows and two dividers give at most seven positions, so pairs (0,1) to
            // (6,7) cover them. In the example, the gap from 1 to 4 puts a divider at 1 and shifts
            // the later rows by one; the gap from 6 to 10 puts one at 5 and moves the terminus to
            // 6. A divider's own position reads null and is skipped.
            for (int i = 0; i < 7; i++)
            {
                StopTime current = GetItem(i), next = GetItem(i + 1);

                if (current != null && next != null && next.StopSequence > current.StopSequence + 1)
                {
                    if (!divider1Position.HasValue) divider1Position = i + 1;
                    else divider2Position = i + 1;

                    if (previousStopPosition >= i + 1) previousStopPosition++;
                    if (currentStopPosition >= i + 1) currentStopPosition++;
                    if (delayInfoPosition >= i + 1) delayInfoPosition++;
                    if (nextStopPosition >= i + 1) nextStopPosition++;

                    terminusPosition++;
                }
            }
        }

        /// <summary>
        /// Indexes the raw stop times by array position, unlike GetItem, which maps row positions.
        /// </summary>
        public StopTime this[int index] => items[index];

        public override int GetItemViewType(int position)
        {
            if (position == divider1Position || position == divider2Position) return 1;
            return 0;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new ViewHolder(LayoutInflater.From(parent.Context)
                .Inflate(viewType == 1 ? Resource.Layout.ride_delay_stop_divider : Resource.Layout.ride_delay_stop,
                parent, false));
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            if (GetItemViewType(position) == 1) return;

            // The delay-info row has no stop time, so item is null there.
            var isDelayInfo = hasDelayInfo && position == delayInfoPosition;
            var isCurrent = position == currentStopPosition;
            var item = GetItem(position);

            var h = viewHolder as ViewHolder;
            // Colour, gravity, width, background, typeface and padding are reset because recycled
            // holders may carry styling from an earlier row.
            h.time.SetTextColor(Color.Black);
            h.stop.Typeface = h.time.Typeface = h.timeR.Typeface = Typeface.Default;
            h.ItemView.SetPadding(0, 0, 0, 0);
            h.timeR.Gravity = GravityFlags.Start;
            h.timeR.SetWidth(25f.DpToPx());
            h.ItemView.Background = null;
            if (isDelayInfo)
            {
                h.stop.Text = !string.IsNullOrWhiteSpace(delay.CurrentLocation) ? delay.CurrentLocation
                    : h.ItemView.Context.GetString(Resource.String.unknown);
                h.time.Text = "~" + delay.CurrentExpectedTransit.ToString24();
                h.timeR.Text = delay.CurrentDelay.ToDelayString();
            }
            else
            {
                // Stop rows start with the pushpin hidden; the check below shows it on the
                // vehicle's row.
                h.pushpin.Visibility = ViewStates.Gone;
                h.stop.Text = isCityTransport ? item.Stop.InnerCityAltIdosName : item.Stop.HeadsignAltIdosName;
                h.time.Text = item.DepartureTime.ToString24();
                // Per-stop delays are keyed by stop sequence; a stop without an entry gets a blank
                // delay.
                if (hasDelayInfo && delay.StopDelays.TryGetValue(item.StopSequence, out var d))
                    h.timeR.Text = d.ToDelayString();
                else
                    h.timeR.Text = "";
            }

            // Důraz na aktuální nebo cílovou zastávku
            if (isDelayInfo || isCurrent || item.StopSequence == exit)
                h.stop.Typeface = h.time.Typeface = h.timeR.Typeface = Typeface.DefaultBold;

            // Položky na konci se nepaddingují
            var isTop = position == 0 || position == terminusPosition;

            // With reported data the vehicle's row, either delay-info or current stop, gets the
            // pushpin and, unless it is the first or terminus row, a 15 dp right inset.
            if (isDelayInfo || (isCurrent && hasDelayInfo))
            {
                if (!isTop) h.ItemView.SetPadding(0, 0, 15f.DpToPx(), 0);
                h.pushpin.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>Metoda určující hodnotu konkrétní položky v závislosti na pozici.</summary>
        /// <param name="position">Pozice položky.</param>
        private StopDateTime GetItem(int position)
        {
            // Začátek
            if (position == 0) return items[0];
            // Konec
            if (position == terminusPosition) return items[items.Length - 1];
            // Poslední poloha spoje
            if (position == previousStopPosition) return items[delay.LastStop - 1];
            // Aktuální poloha spoje
            if (position == currentStopPosition) return items[delay.CurrentStop.Value - 1];
            // Následující poloha spoje
            if (position == nextStopPosition) return items[Math.Max(delay.CurrentStop ?? -1, delay.LastStop)];

            // Divider and delay-info positions have no stop time; the lookups above read sequence
            // n from items[n - 1].
            return null;
        }

        /// <summary>
        /// The terminus is the last row; with no trip terminusPosition is -1, giving zero rows.
        /// </summary>
        public override int ItemCount => terminusPosition + 1;

        public class ViewHolder : RecyclerView.ViewHolder
        {
            internal TextView stop, time, timeR;

            internal ImageView pushpin;

            public ViewHolder(View itemView) : base(itemView)
            {
                pushpin = itemView.FindViewById<ImageView>(Resource.Id.pushpin);
                stop = itemView.FindViewById<TextView>(Resource.Id.stop);
                time = itemView.FindViewById<TextView>(Resource.Id.time);
                timeR = itemView.FindViewById<TextView>(Resource.Id.timeR);
            }
        }
    }
}
