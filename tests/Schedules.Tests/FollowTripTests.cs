/*
 * UI tests that drive an AppSession on a simulated phone through following a bus trip. Each test
 * opens a trip from the departures of Smíchovské nádraží, picks an exit in the dialog and checks
 * what the tracking screen, the notifications and the map show. The expected values come from the
 * same OnlineDataService static calls the app uses: DownloadTripAsync, DownloadDelayForTrip and
 * DownloadDisruptionsForTripAsync. The helpers Departures, OpenTripGoingNow and ChooseExit are
 * called in that order to reach a tracked trip. Bound renders the two schedule adapters directly
 * on the phone's UI thread, so their rows can be compared with the strings Row builds.
 */
using Android.Content;
using Android.Graphics;
using Android.Support.V7.Widget;
using Schedules.Activities;
using Schedules.Adapters;
using Schedules.Helpers;
using Schedules.Models;
using Schedules.Models.Responses;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static Schedules.DataServices.OnlineDataService;

namespace Schedules.Tests
{
    /// <summary>
    /// Following a trip on the stand-in phone: the departures tab, the delay
    /// service with its notifications and GPS fixes, the trip's map; and the schedule rows they show.
    /// Line 317 leaves Smíchovské nádraží at h:10 (6 stops), 321 at h:25 (5 stops); connection 2h+1.
    /// Only 317 gets GPS reports here, so 321 keeps the simulated delay.
    /// </summary>
    [Collection("server")]
    public class FollowTripTests
    {
        /// <summary>
        /// xUnit supplies the ServerFixture of the "server" collection here; the tests reach the
        /// server through the static OnlineDataService calls, not through this parameter.
        /// </summary>
        public FollowTripTests(ServerFixture server) { }

        /// <summary>The rows' texts of a list on the screen.</summary>
        static string[] Rows(string screen, string list) => AppSession.Lines(screen, $"list {list}:").Select(l => l.Substring(l.IndexOf(". ") + 2)).ToArray();

        /// <summary>
        /// Returns the 1-based position of the first line that contains text, or 0 when there is
        /// none, because FindIndex gives -1; for a dialog whose third line matches, it returns 3,
        /// which is the number the "item" command expects.
        /// </summary>
        static int Number(string[] lines, string text) => Array.FindIndex(lines, l => l.Contains(text)) + 1;

        /// <summary>
        /// Splitting "notification 2: Line …" on spaces and colons gives "notification", "2", "",
        /// …, so element 1 is the notification's number; First throws if no such notification is on
        /// the screen.
        /// </summary>
        static int Notification(string screen, string text)
            => int.Parse(screen.Split('\n').First(l => l.StartsWith("notification ") && l.Contains(text)).Split(' ', ':')[1]);

        /// <summary>The delay as the notifications round it, for a moment between two readings of the clock.</summary>
        static string[] DelayNow(DateTime scheduled, DateTime before)
            => new[] { before, DateTime.Now }.Select(t => (t - scheduled).TotalMinutes.ToString("+0;-0")).ToArray();

        /// <summary>The departures of Smíchovské nádraží from that moment, on the stop's screen.</summary>
        static string Departures(AppSession app, DateTime time, string firstRow)
        {
            // Sets the search's origin by typing "smich" and choosing the full stop name, then
            // sets the time before opening the stop's timetable.
            app.Run("nav it_search");
            StartAndSearchTests.Choose(app, "from", "smich", "Smíchovské nádraží");
            StartAndSearchTests.SetTime(app, time);
            app.Run("tap timetable");
            // The wait succeeds only once the StopActivity lists firstRow as row 1, which proves
            // the timetable starts at the expected departure; the whole screen is returned.
            return app.Phone.WaitFor(s => s.Contains("activity: StopActivity") && s.Contains("  1. " + firstRow), 30000);
        }

        /// <summary>Opens the trip of the line that left Smíchov last (within the hour), so it is going now.</summary>
        static async Task<DateTrip> OpenTripGoingNow(AppSession app, string line, int minute)
        {
            var now = DateTime.Now;
            // The departure is taken at the given minute of the current hour, one hour earlier if
            // that is still ahead; at 14:07 with minute 25 it is 14:25, which is later than now,
            // so 13:25.
            var start = now.Date.AddHours(now.Hour).AddMinutes(minute);
            if (start > now)
                start = start.AddHours(-1);
            // Searching from one minute before makes that departure the first row, e.g. "13:25 |
            // 321 |".
            Departures(app, start.AddMinutes(-1), $"{start:H:mm} | {line} |");
            app.Run("row recycler 1");
            app.WaitFor("dialog: Where do you get off?");
            return (await DownloadTripAsync($"L{line}_{2 * start.Hour + 1}_0")).ToDateTrip(start.Date);
        }

        /// <summary>Chooses the exit in the dialog, from all stops if the stops ahead lack it.</summary>
        static string ChooseExit(AppSession app, StopDateTime exit)
        {
            // The dialog item reads as the stop's headsign name followed by its arrival time in
            // brackets.
            var item = exit.Stop.HeadsignAltIdosName + " (" + exit.ArrivalTime.ToString24() + ")";
            var screen = app.WaitFor("dialog: Where do you get off?");
            // A position of 0 means the stops ahead do not list the exit, so the neutral button is
            // pressed to list all the stops.
            if (Number(AppSession.Lines(screen, "dialog:"), item) == 0)
                screen = app.Run("button neutral");
            // The "item" command takes the 1-based position found in the current dialog.
            return app.Run("item " + Number(AppSession.Lines(screen, "dialog:"), item));
        }

        /// <summary>
        /// Builds a schedule row as "time | stop", with " | right" added only when right is not
        /// empty, e.g. "21:10 | Zbraslavské náměstí | +3".
        /// </summary>
        static string Row(StopDateTime st, string right = "") => $"{st.DepartureTime.ToString24()} | {st.Stop.HeadsignAltIdosName}" + (right == "" ? "" : " | " + right);

        [Fact]
        public async Task FollowingATripShowsItsScheduleDelayAndDisruptions()
        {
            // Disposing the session at the end of the test ends the app run.
            using var app = new AppSession();
            // A fresh start tracks nothing, so no line header is shown.
            Assert.DoesNotContain("line:", app.WaitFor("refresh_layout"));
            // A long tap on the refresh layout turns simulation mode on, so that the delay and the
            // accident below are simulated.
            Assert.Contains("toast: Simulation mode is on", app.Run("longtap refresh_layout"));

            // A trip not going now, handed on with a change of exit or with an exit: refused, no crash.
            var yesterday = (await DownloadTripAsync("L317_21_0")).ToDateTrip(DateTime.Today.AddDays(-1));
            // Each pass hands MainActivity yesterday's trip, once with a request to change the
            // exit and once with an exit number; both must end in the toast and not in a crash.
            foreach (var extra in new Func<Intent, Intent>[] { i => i.PutExtra("changeexit", true), i => i.PutExtra("exit", 3) })
            {
                app.Run("nav it_departures");
                // The activity is started inside Phone.Invoke, so the intent is built and sent on
                // the phone's side.
                app.Phone.Invoke(() => app.Phone.TopActivity.StartActivity(extra(new Intent(app.Phone.TopActivity, typeof(MainActivity))
                    .PutExtra("fragment", Resource.Id.it_departures).PutExtra("trip", yesterday))));
                Assert.DoesNotContain("crash:", app.WaitFor("toast: No trip going now was found."));
            }

            // A trip that leaves in three hours is not going now.
            var later = DateTime.Today.AddHours(DateTime.Now.Hour + 3);
            Departures(app, later, $"{later:H:mm} | 129 |");
            app.Run("row recycler 1");
            // Tapping that departure only shows the toast, and the departures list stays on
            // screen.
            Assert.Contains("refresh_layout", app.WaitFor("toast: No trip going now was found."));

            var trip = await OpenTripGoingNow(app, "321", 25);
            var screen = app.Run("show");
            Assert.Contains("line: 321", screen);
            Assert.Contains("connection: Connection " + trip.ConnectionId, screen);
            Assert.Contains("destination: → Jíloviště", screen);
            Assert.Contains("menu: action_refresh (Refresh), action_open_map (Map), action_change_my_destination (Change my stop), action_stop_delay_service (Stop tracking)", screen);

            // StopTimes[3] is the fourth stop of the trip, Cukrák.
            var cukrak = trip.StopTimes[3];
            ChooseExit(app, cukrak);
            screen = app.WaitFor("mydestination: Jíloviště,Cukrák");
            Assert.Contains("arrival: " + cukrak.ArrivalTime.ToString24(), screen);
            // Choosing an exit posts notification 1, which names the line, its destination and the
            // exit.
            Assert.Contains("notification 1: Line 321 to Jíloviště — You get off at Jíloviště,Cukrák.", screen);

            // No report for this trip on the server: the simulated delay and disruption show.
            var simulated = await DownloadDelayForTrip(trip, simulationEnabled: true);
            // The server's disruption count plus one gives the expected header; the extra one is
            // the simulated Accident row that is checked below.
            var count = (await DownloadDisruptionsForTripAsync(trip)).Count + 1;
            app.WaitFor($"delay: {simulated.CurrentDelay.ToDelayString()} min");
            // The noun follows the count: 1 gives "1 disruption" and 2 gives "2 disruptions".
            screen = app.WaitFor($"disruptionsHeader: {count} disruption{(count == 1 ? "" : "s")} on this trip");
            Assert.Contains("Accident | +2 | Place: Praha-Zbraslav", screen);
            var collapsed = Rows(screen, "schedule");
            // The collapsed list starts with the first stop, whose right column carries the
            // simulated delay only when StopDelays has an entry for stop sequence 1.
            Assert.Equal(Row(trip.Start, simulated.StopDelays.TryGetValue(1, out var first) ? first.ToDelayString() : ""), collapsed[0]);
            // The terminus closes the collapsed list without a right column.
            Assert.Equal(Row(trip.Terminus), collapsed.Last());

            // Tapping the overlay expands the schedule and removes the overlay.
            var expanded = app.Run("tap schedule_overlay");
            Assert.DoesNotContain("schedule_overlay", expanded);
            // The expanded list has one row per stop, plus the vehicle's row when the simulated
            // vehicle is between stops (CurrentStop is null).
            Assert.Equal(trip.StopTimes.Count + (simulated.CurrentStop == null ? 1 : 0), Rows(expanded, "schedule").Length);
            Assert.All(trip.StopTimes, st => Assert.Contains(Row(st), expanded));
            // Back collapses the list again to exactly the earlier rows.
            Assert.Equal(collapsed, Rows(app.Run("back"), "schedule"));

            app.Run("menu action_change_my_destination");
            // Changing the exit to the terminus rewrites notification 1 instead of adding a second
            // one.
            Assert.Contains("notification 1: Line 321 to Jíloviště — You get off at Jíloviště.", ChooseExit(app, trip.Terminus));
            app.Run("menu action_refresh");
            // After a refresh the same simulated delay is shown.
            app.WaitFor($"delay: {simulated.CurrentDelay.ToDelayString()} min");

            // Stopping the tracking returns to the departures and leaves no notification.
            screen = app.Run("menu action_stop_delay_service");
            Assert.Contains("refresh_layout", screen);
            Assert.DoesNotContain("notification", screen);
        }

        [Fact]
        public async Task DelayServiceReportsFixesAndEndsAtTheExitOffTheRouteOrOnStop()
        {
            using var app = new AppSession();
            // Simulation mode stays off in this session, so the delays come from the GPS reports.
            var trip = await OpenTripGoingNow(app, "317", 10);
            const string title = "Line 317 to Mníšek p.Brdy,nám. — ";
            // StopTimes[2] and StopTimes[4] are the third and fifth stops, Zbraslavské náměstí and
            // Jíloviště.
            var (zbraslav, jiloviste) = (trip.StopTimes[2], trip.StopTimes[4]);
            Assert.Contains(title + "You get off at Jíloviště.", ChooseExit(app, jiloviste));
            app.Run("nav it_search");
            // Tapping the tracking notification from the search tab brings the departures tab
            // back.
            Assert.Contains("*it_departures", app.Run("notification 1"));

            // Reading the clock before the fix and again in DelayNow gives two rounded delays, so
            // the check holds even if a minute turns over between them.
            var before = DateTime.Now;
            // Invariant formatting writes the coordinates with '.' as the decimal separator
            // whatever the culture.
            app.Run(FormattableString.Invariant($"gps {zbraslav.Stop.Lat} {zbraslav.Stop.Lon}"));
            var screen = app.WaitFor(title + "At Zbraslavské náměstí, delay ");
            // The notification must show one of the two candidate delays.
            Assert.Contains(DelayNow(zbraslav.DepartureTime, before), d => screen.Contains($"delay {d} min"));
            var reported = await DownloadDelayForTrip(trip);
            // The server places the report at stop 3 as both the last and the current stop, with
            // the expected transit equal to the stop's scheduled departure.
            Assert.Equal((3, (int?)3, zbraslav.DepartureTime), (reported.LastStop, reported.CurrentStop, reported.CurrentExpectedTransit));
            app.Run("menu action_refresh");
            // A refresh shows the delay the server computed from that report.
            app.WaitFor($"delay: {reported.CurrentDelay.ToDelayString()} min");

            // At the exit the service ends, with its own notification; it opens the trip again.
            before = DateTime.Now;
            app.Run(FormattableString.Invariant($"gps {jiloviste.Stop.Lat} {jiloviste.Stop.Lon}"));
            // A fix at the exit ends the tracking with a toast and an arrival notification, and
            // the app returns to the departures.
            screen = app.WaitFor("toast: You have reached Jíloviště with a delay of ");
            Assert.Contains(DelayNow(jiloviste.DepartureTime, before), d => screen.Contains("Line 317: you have arrived — Jíloviště, delay " + d + " min"));
            Assert.Contains("refresh_layout", screen);
            Assert.DoesNotContain(title, screen);
            // The arrival notification opens the exit dialog again, and the terminus is chosen to
            // track further.
            app.Run("notification 1");
            Assert.Contains(title + "You get off at Mníšek p.Brdy,nám..", ChooseExit(app, trip.Terminus));

            // Over 1 km off the route: ended, with the error notification.
            app.Run("gps 50.1 14.6");
            // A fix far from the route ends the tracking, and the notification's title then reads
            // "Tracking has ended."
            screen = app.WaitFor(title + "Tracking has ended.");
            Assert.Contains("toast: You are too far from the route. Tracking has ended.", screen);
            // The ended notification no longer offers the Stop tracking action.
            Assert.DoesNotContain("action 1: Stop tracking", screen);

            // Tapping the ended notification reopens the trip.
            app.Run("notification " + Notification(screen, "Tracking has ended."));
            screen = ChooseExit(app, trip.Terminus);
            // Action 1 of the new "You get off at" notification is Stop tracking, and it returns
            // to the departures with that notification gone.
            screen = app.Run($"action {Notification(screen, "You get off at")} 1");
            Assert.Contains("refresh_layout", screen);
            Assert.DoesNotContain("You get off at", screen);
        }

        [Fact]
        public async Task TripMapShowsRouteStopsVehicleAndDisruptions()
        {
            using var app = new AppSession();
            // An eight-hex-digit random suffix makes the description unique, so the test finds its
            // own disruption among any others.
            var description = "Objížďka " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The disruption is a construction near Velká Chuchle that names route L321, so it
            // belongs to the tracked trip.
            var posted = await PostDisruptionAsync(new TransportDistruption
            {
                Type = DisruptionType.Construction, Location = "Velká Chuchle", Description = description, Author = "tester",
                Latitude = 50.0157f, Longitude = 14.3884f, AffectedRoutes = { new Route { Id = "L321", ShortName = "321" } }
            });
            // The finally block deletes the posted disruption even when an assertion fails.
            try
            {
                // Turns simulation mode on in this fresh session, as in the first test, so the
                // vehicle has a simulated position.
                app.Run("longtap refresh_layout");
                var trip = await OpenTripGoingNow(app, "321", 25);
                ChooseExit(app, trip.Terminus);
                var delay = await DownloadDelayForTrip(trip, simulationEnabled: true);
                // Waiting for the delay and for the posted description makes sure both are loaded
                // before the map opens.
                app.WaitFor("delay: ");
                app.WaitFor(description);

                app.Run("menu action_open_map");
                var map = app.WaitFor("marker: Vehicle position");
                Assert.Contains("title: Line 321", map);
                Assert.Contains($"subtitle: {trip.Start.DepartureTime.ToString24()} Praha → Jíloviště {trip.Terminus.ArrivalTime.ToString24()}", map);
                // The route's polyline has one point per shape point of the trip.
                Assert.Contains($"  polyline: {trip.Shapes.Count} points", map);
                Assert.All(trip.StopTimes, st => Assert.Contains($"  marker: {st.Stop.AltIdosName} — {st.DepartureTime.ToString24()}", map));
                // The vehicle's estimated time is the expected transit plus the delay.
                Assert.Contains($"  marker: Vehicle position — Estimated time: {(delay.CurrentExpectedTransit + delay.CurrentDelay).ToString24()} Delay: {delay.CurrentDelay.ToDelayString()} min", map);
                // A Construction disruption is titled "Road works" on the map.
                Assert.Contains("  marker: Road works — " + description, map);
                Assert.Contains("  marker: Accident — Průjezd směr Praha uzavřen", map);
                var disruptions = (await DownloadDisruptionsForTripAsync(trip)).Count + 1;
                // The markers are one per stop, one for the vehicle, and one per disruption,
                // counting the simulated accident.
                Assert.Equal(trip.StopTimes.Count + 1 + disruptions, AppSession.Lines(map, "map ").Count(l => l.StartsWith("  marker:")));
                // Up leaves the map for MainActivity.
                Assert.Contains("activity: MainActivity", app.Run("up"));
            }
            finally
            {
                // Removes the posted disruption from the server.
                await DeleteDisruptionAsync(posted);
            }
        }

        /// <summary>The rows an adapter makes, bound as a list on the phone binds them ("⋮" for a divider).</summary>
        static string[] Bound(AppSession app, RecyclerView.Adapter adapter) => app.Phone.Invoke(() =>
        {
            // A throwaway RecyclerView serves as the parent that OnCreateViewHolder needs.
            var parent = new RecyclerView(app.Phone.TopActivity);
            return Enumerable.Range(0, adapter.ItemCount).Select(p =>
            {
                // Each position gets a new holder of its own view type, so no binding depends on
                // an earlier one.
                var holder = adapter.OnCreateViewHolder(parent, adapter.GetItemViewType(p));
                adapter.OnBindViewHolder(holder, p);
                // Type-0 short-schedule holders and full-schedule holders give their time, stop
                // and right texts; any other holder is read as a divider.
                var texts = holder switch
                {
                    TripShortScheduleAdapter.ViewHolder h when adapter.GetItemViewType(p) == 0 => new[] { h.time.Text, h.stop.Text, h.timeR.Text },
                    TripScheduleAdapter.ViewHolder h => new[] { h.time.Text, h.stop.Text, h.timeR.Text },
                    _ => new[] { "⋮" }
                };
                // Empty texts are dropped, so a row with no right column reads "time | stop".
                return string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)));
            }).ToArray();
        });

        /// <summary>
        /// Renders both schedule adapters for the vehicle at and between stops, and checks their
        /// rows, the stop a row stands for, and the reset of a recycled holder.
        /// </summary>
        [Fact]
        public async Task ScheduleRowsFollowTheVehicle()
        {
            using var app = new AppSession();
            // Today's L317_21_0 trip, with six stops by the expectations below.
            var trip = (await DownloadTripAsync("L317_21_0")).ToDateTrip(DateTime.Today);
            var late = TimeSpan.FromMinutes(3);
            // The vehicle is placed two minutes after the third stop's departure, on its way to
            // the fourth.
            var transit = trip.StopTimes[2].DepartureTime.AddMinutes(2);
            // Builds a report three minutes late with the given last stop; a null current stop
            // means between stops, and only the last stop has a stop delay.
            DelayInfo At(int last, int? current) => new DelayInfo
            {
                LastStop = last, CurrentStop = current, CurrentLocation = "Zbraslav", CurrentExpectedTransit = transit, CurrentDelay = late, StopDelays = { [last] = late }
            };
            // Row of stop sequence seq, with "+3" on the right when delayed.
            string R(int seq, bool delayed = false) => Row(trip.GetStopTimeBySequence(seq), delayed ? "+3" : "");
            // The vehicle's row is marked with "~" and shows its expected transit, its location
            // and its delay.
            var vehicle = $"~{transit.ToString24()} | Zbraslav | +3";

            // Short: first stop, previous, current or the vehicle, next, terminus; a divider where stops are left out.
            Assert.Equal(new[] { R(1), "⋮", R(3, true), vehicle, R(4), "⋮", R(6) }, Bound(app, new TripShortScheduleAdapter(trip, 5, At(3, null))));
            // At stop 3 the previous stop 2 follows the first stop directly, so no divider is
            // shown before it.
            Assert.Equal(new[] { R(1), R(2), R(3, true), R(4), "⋮", R(6) }, Bound(app, new TripShortScheduleAdapter(trip, 5, At(3, 3))));
            // Between stops 1 and 2, stop 1 is both the first and the previous stop, so the
            // vehicle follows it at once.
            Assert.Equal(new[] { R(1, true), vehicle, R(2), "⋮", R(6) }, Bound(app, new TripShortScheduleAdapter(trip, 5, At(1, null))));
            // At the terminus only the stop before it is shown between the two ends.
            Assert.Equal(new[] { R(1), "⋮", R(5), R(6, true) }, Bound(app, new TripShortScheduleAdapter(trip, 5, At(6, 6))));
            // With no delay, a trip not yet started shows its ends only.
            var tomorrow = trip.ToDateTrip(DateTime.Today.AddDays(2));
            // A trip dated two days ahead with no delay info shows only its ends around one
            // divider.
            Assert.Equal(new[] { Row(tomorrow.Start), "⋮", Row(tomorrow.Terminus) }, Bound(app, new TripShortScheduleAdapter(tomorrow, null)));

            // Full: every stop, the vehicle's row after the last stop passed when it is between stops;
            // a row's click gives its own stop.
            var full = new TripScheduleAdapter(trip, 5, At(3, null));
            // In the full list the delayed stop shows its departure plus three minutes as a time
            // rather than "+3", and the vehicle row shows its transit plus the delay.
            Assert.Equal(trip.StopTimes.Select(st => Row(st, st.StopSequence == 3 ? st.DepartureTime.Add(late).ToString24() : "")).Take(3)
                .Append($"~{transit.ToString24()} | Zbraslav | {transit.Add(late).ToString24()}")
                .Concat(trip.StopTimes.Skip(3).Select(st => Row(st))), Bound(app, full));
            // The vehicle's row, at position 3, stands for stop 3, the last stop passed.
            Assert.Equal(new[] { 1, 2, 3, 3, 4, 5, 6 }, Enumerable.Range(0, full.ItemCount).Select(p => full[p].StopSequence));
            // With the vehicle at a stop, no vehicle row is added.
            Assert.Equal(trip.StopTimes.Count, new TripScheduleAdapter(trip, 5, At(3, 3)).ItemCount);

            // A holder recycled from the bold vehicle row to a plain stop is plain again.
            Assert.Same(Typeface.Default, app.Phone.Invoke(() =>
            {
                // One holder is bound first to the vehicle's row at position 3 and then to stop 2
                // at position 1, as recycling would do.
                var holder = (TripScheduleAdapter.ViewHolder)full.OnCreateViewHolder(new RecyclerView(app.Phone.TopActivity), 0);
                full.OnBindViewHolder(holder, 3);
                full.OnBindViewHolder(holder, 1);
                return holder.stop.Typeface;
            }));
        }
    }
}
