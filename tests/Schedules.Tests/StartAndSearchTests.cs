/*
 * Drives the app through AppSession text commands such as nav, type, choose, tap, row, gps and
 * back, checking the screen text each one returns or that WaitFor waits for, against the shared
 * fixture's server. Choose and SetTime fill the search form; they are internal, and
 * OpenDeparturesOfTripsGoingNow combines them into a search from 50 minutes ago. Several tests
 * depend on the real clock: they search from a recent moment so the first row runs now, or return
 * early when no trip can be going. Tests that point SCHEDULES_API_URL elsewhere restore the
 * fixture's URL in finally.
 */
using Schedules.DataServices;
using Schedules.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Schedules.Tests
{
    /// <summary>
    /// Start, onboarding, navigation, search, stops, nearest and recent on the stand-in phone, from
    /// MainActivity as the device starts it, against the server stand-in and its feed (lines leave
    /// Smíchovské nádraží at :00 (129), :10 (317) and :25 (321) every hour).
    /// </summary>
    [Collection("server")]
    public class StartAndSearchTests
    {
        /// <summary>
        /// Kept only to restore its ApiUrl after a test changes the server setting.
        /// </summary>
        readonly ServerFixture server;

        public StartAndSearchTests(ServerFixture server) => this.server = server;

        /// <summary>Types into a stop or line field and chooses the suggestion with that name.</summary>
        internal static string Choose(AppSession app, string field, string typed, string name)
        {
            app.Run($"type {field} {typed}");
            // Waits for the suggestions header of that field and takes the lines listed under it.
            var suggestions = AppSession.Lines(app.WaitFor("suggestions " + field + ":"), "suggestions " + field + ":");
            // Choose is 1-based, hence the +1 to the index of the suggestion ending ". " + name.
            return app.Run($"choose {field} {Array.FindIndex(suggestions, l => l.EndsWith(". " + name)) + 1}");
        }

        /// <summary>Sets the search's date and time in their pickers.</summary>
        internal static void SetTime(AppSession app, DateTime time)
        {
            app.Run("tap date");
            // The date goes in as yyyy-MM-dd and the time as H:mm, so seconds are dropped.
            app.Run($"date {time:yyyy-MM-dd}");
            app.Run("tap time");
            app.Run($"time {time:H:mm}");
        }

        /// <summary>The search tab with the departures of Smíchovské nádraží from a moment 50 minutes ago: the first row's trip is going now.</summary>
        static string OpenDeparturesOfTripsGoingNow(AppSession app)
        {
            app.Run("nav it_search");
            Choose(app, "from", "smich", "Smíchovské nádraží");
            // 50 minutes back, so the first departures listed belong to trips still going now.
            SetTime(app, DateTime.Now.AddMinutes(-50));
            app.Run("tap timetable");
            return app.WaitFor("activity: StopActivity");
        }

        [Fact]
        public void FirstLaunchOpensTheOnboardingOverTheDeparturesTab()
        {
            using var app = new AppSession(skipOnboarding: false);
            // With onboarding not skipped, the pager opens on the first of three pages.
            Assert.Contains("activity: OnboardingActivity", app.WaitFor("pager: page 1 of 3"));
            var main = app.Run("back");
            Assert.Contains("activity: MainActivity", main);
            // The departures tab is the selected one, marked by its leading *.
            Assert.Contains("*it_departures", main);
            Assert.Contains("refresh_layout", main);
            // The main activity sets an instance ID on start.
            Assert.False(string.IsNullOrEmpty(Activities.MainActivity.InstanceID));
        }

        [Fact]
        public void OnboardingFinishedOrSkippedIsNotShownAgain()
        {
            using var finished = new AppSession(skipOnboarding: false);
            finished.WaitFor("pager: page 1 of 3");
            Assert.Contains("pager: page 2 of 3", finished.Run("tap next"));
            // The second "next" leads to the third page, titled Disruptions; the third leaves
            // onboarding.
            Assert.Contains("title: Disruptions", finished.Run("tap next"));
            Assert.Contains("activity: MainActivity", finished.Run("tap next"));
            finished.Stop();
            // After a stop and restart the finished onboarding is not shown again.
            Assert.DoesNotContain("OnboardingActivity", finished.Start());

            using var skipped = new AppSession();
            skipped.Stop();
            // A session started with the default settings also stays off onboarding after a
            // restart.
            Assert.DoesNotContain("OnboardingActivity", skipped.Start());
        }

        [Fact]
        public void BottomNavigationOpensEachTab()
        {
            using var app = new AppSession();
            // Each tab is recognised by one element it shows.
            Assert.Contains("fab", app.Run("nav it_disruptions"));
            Assert.Contains("buses: Nearest trips", app.Run("nav it_nearest"));
            Assert.Contains("empty: Nothing here yet", app.Run("nav it_recent"));
            Assert.Contains("timetable: Timetable", app.Run("nav it_search"));
            var departures = app.Run("nav it_departures");
            Assert.Contains("*it_departures", departures);
            Assert.Contains("refresh_layout", departures);
        }

        [Fact]
        public void DeparturesOfAChosenStopAtAChosenTime()
        {
            using var app = new AppSession();
            app.Run("nav it_search");
            // A single letter brings no suggestions.
            Assert.DoesNotContain("suggestions from:", app.Run("type from s"));
            app.Run("type from smichov");
            // Typed text without a chosen suggestion does not open the stop.
            Assert.DoesNotContain("activity: StopActivity", app.Run("tap timetable"));

            Assert.Contains("from: Smíchovské nádraží", Choose(app, "from", "smich", "Smíchovské nádraží"));
            // Exactly 10:00 today; unlike the API test at 10:01:30, the 129 at 10:00 is listed
            // first.
            SetTime(app, DateTime.Today.AddHours(10));
            app.Run("tap timetable");
            var stop = app.WaitFor("activity: StopActivity");
            Assert.Contains("title: Praha,Smíchovské nádraží", stop);
            Assert.Contains("subtitle: Departures", stop);
            Assert.Contains("  1. 10:00 | 129 | Velká Chuchle | Lihovar, Malá Chuchle", stop);
            Assert.Contains("  2. 10:10 | 317 |", stop);
            Assert.Contains("  3. 10:25 | 321 |", stop);
            Assert.Contains("marker: Praha,Smíchovské nádraží", app.WaitFor("marker:"));

            app.Run("back");
            // Points the app at a loopback URL with no timetable server behind it.
            Environment.SetEnvironmentVariable("SCHEDULES_API_URL", "http://127.0.0.1:9/api/");
            try
            {
                // The form still holds the stop chosen before, so tapping tries the server again.
                app.Run("tap timetable");
                Assert.Contains("The timetable server cannot be reached", app.WaitFor("dialog:"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SCHEDULES_API_URL", server.ApiUrl);
            }
        }

        [Fact]
        public void ConnectionsBetweenTwoChosenStopsOrNone()
        {
            using var app = new AppSession();
            app.Run("nav it_search");
            Choose(app, "from", "zbras", "Zbraslavské náměstí");
            app.Run("tap adddirection");
            // Direction is added before choosing its stop; the list then shows connections, not
            // departures.
            Choose(app, "direction", "jilov", "Jíloviště");
            SetTime(app, DateTime.Today.AddHours(10));
            app.Run("tap timetable");
            var connections = app.WaitFor("activity: ConnectionsActivity");
            // The 317 reaches Jíloviště in 2 stops, 10:26 to 10:37; the 321 follows at 10:41.
            Assert.Contains("  1. 317 | 2 stops to Mníšek p.Brdy,nám. | 10:26 | Zbraslavské náměstí | 10:37 | Jíloviště", connections);
            Assert.Contains("  2. 321 | 2 stops to Jíloviště | 10:41 |", connections);

            app.Run("back");
            // Choosing new stops replaces both earlier ones.
            Choose(app, "from", "mala", "Malá Chuchle");
            Choose(app, "direction", "cukr", "Jíloviště,Cukrák");
            app.Run("tap timetable");
            // The dialog names both stops when no trip serves them directly.
            Assert.Contains("No direct connection from Malá Chuchle to Jíloviště,Cukrák", app.WaitFor("dialog:"));
        }

        [Fact]
        public void TripByLineAndConnectionNumber()
        {
            using var app = new AppSession();
            app.Run("nav it_search");
            // The 317 leaving Smíchovské nádraží at h:10 is connection 2h+1 and is going now.
            var start = DateTime.Today.AddHours(DateTime.Now.AddMinutes(-5).Hour).AddMinutes(10);
            Choose(app, "line", "317", "317 Praha,Smíchovské nádraží - Příbram,Archiv");
            app.Run($"type connection {start.Hour * 2 + 1}");
            app.Run("tap route");
            // Only just after midnight is start in the future: at 00:02 five minutes ago falls in
            // hour 23, so start is today 23:10 and no trip is going.
            if (start > DateTime.Now.AddMinutes(5))
            {
                Assert.Contains("toast: No trip going now was found.", app.WaitFor("toast:"));
                return;
            }
            var trip = app.WaitFor("dialog: Where do you get off?");
            Assert.Contains("line: 317", trip);
            Assert.Contains($"connection: Connection {start.Hour * 2 + 1}", trip);
            // The trip's first row is Smíchov at the computed start time.
            Assert.Contains($"  1. {start:H:mm} | Praha,Smíchovské nádraží", trip);
        }

        [Fact]
        public void DepartureRowOpensItsTripAndTheStopIsRecent()
        {
            using var app = new AppSession();
            var stop = OpenDeparturesOfTripsGoingNow(app);
            var firstRow = stop.Split('\n').First(l => l.StartsWith("  1. "));
            // The second column of the first row is the line.
            var line = firstRow.Split(" | ")[1];
            app.Run("row recycler 1");
            var trip = app.WaitFor("dialog: Where do you get off?");
            Assert.Contains("activity: MainActivity", trip);
            Assert.Contains("line: " + line, trip);

            // Picks the first stop to get off at, which puts the trip in the recent list.
            app.Run("item 1");
            app.Run("nav it_recent");
            // The recent tab lists both the stop searched and the trip taken, each first.
            app.Phone.WaitFor(s => s.Contains("  1. Praha,Smíchovské nádraží") && s.Contains("  1. " + line + " |"));
        }

        [Fact]
        public void BusActivityHandsItsTripToTheDeparturesTabAndKeepsItRecent()
        {
            using var app = new AppSession();
            app.Run("nav it_search");
            Choose(app, "from", "smich", "Smíchovské nádraží");
            app.Run("tap adddirection");
            Choose(app, "direction", "zbras", "Zbraslavské náměstí");
            SetTime(app, DateTime.Now.AddMinutes(-50));
            app.Run("tap timetable");
            var connections = app.WaitFor("activity: ConnectionsActivity");
            // Takes the three characters after "  1. "; every line in the feed has a
            // three-character name.
            var line = connections.Split('\n').First(l => l.StartsWith("  1. ")).Substring(5, 3);
            app.Run("row recycler 1");
            var trip = app.WaitFor("dialog: Where do you get off?");
            Assert.Contains("line: " + line, trip);
            app.Run("item 1");
            app.Run("nav it_recent");
            app.WaitFor("  1. " + line + " |");
            // The connections and search screens were cleared: Back leaves the app.
            Assert.Contains("home screen", app.Run("back"));
        }

        [Fact]
        public void NearestStopsAndTripsFollowTheGpsFix()
        {
            using var app = new AppSession();
            app.Run("nav it_nearest");
            // A pull before any fix has no place to look from; the next fix still lists.
            app.Run("refresh refresh");
            app.Run("gps 49.9745 14.3930");
            var nearest = app.WaitFor("list recyclerView2:\n  1.");
            // The nearest stop is listed with its directions and distance, 57 m from the fix.
            Assert.Contains("  1. Praha,Zbraslavské náměstí | Direction Mníšek p.Brdy,nám., Jíloviště | 57 m", nearest);
            Assert.Contains("  2. Jíloviště,Cukrák |", nearest);
            app.Run("row recyclerView2 1");
            Assert.Contains("title: Praha,Zbraslavské náměstí", app.WaitFor("activity: StopActivity"));
            app.Run("back");

            // A second fix at a stop where another trip going now comes first: its trips rows show
            // lines that serve their stops, and a row opens the trip it shows. There is no such stop
            // when every place gets the same trips in the same order, as when fewer than two go.
            var feed = new TimetableServer.Feed(Path.Combine(AppContext.BaseDirectory, "data"));
            // The trip listed first for the first fix, or null when none is going now.
            var first = feed.NearestTrips(49.9745, 14.3930, 5, DateTime.Now).FirstOrDefault()?.IncompleteTrip.Id;
            // Any stop whose first nearest trip differs from that one; the second part of the test
            // runs only if there is such a stop.
            var other = feed.Groups.SelectMany(g => g.Stops).FirstOrDefault(s => feed.NearestTrips(s.Lat, s.Lon, 5, DateTime.Now).FirstOrDefault()?.IncompleteTrip.Id != first);
            if (other != null)
            {
                // The first trips row before the second fix, used to notice when the list changes.
                var before = AppSession.Lines(app.WaitFor("list recyclerView1:\n  1."), "list recyclerView1:")[0];
                app.Run($"gps {other.Lat} {other.Lon}");
                // Waits until the first row differs, then splits each row into columns: [0] is the
                // line and [2] the stop, as "name (...)".
                var rows = AppSession.Lines(app.Phone.WaitFor(s => AppSession.Lines(s, "list recyclerView1:").FirstOrDefault() is string row && row != before), "list recyclerView1:")
                    .Select(r => r.Substring(5).Split(" | ")).ToArray();
                foreach (var row in rows)
                    Assert.Contains(feed.Trips.Values, t => t.Route.ShortName == row[0] && t.StopTimes.Any(st => row[2].StartsWith(st.Stop.AltIdosName + " (")));
                app.Run("row recyclerView1 1");
                var trip = app.WaitFor("dialog: Where do you get off?");
                Assert.Contains("line: " + rows[0][0], trip);
                // The trip dialog contains the stop that the first row showed.
                Assert.Contains(AppSession.Lines(trip, "dialog: Where do you get off?"), l => l.EndsWith(rows[0][2]));
            }
        }

        [Fact]
        public void RecentStopsOpenAgain()
        {
            using var app = new AppSession();
            Assert.Contains("empty: Nothing here yet", app.Run("nav it_recent"));
            OpenDeparturesOfTripsGoingNow(app);
            app.Run("back");
            app.Run("nav it_recent");
            // The departures screen opened above has put Smíchov in the recent list.
            app.WaitFor("list recyclerView2:\n  1. Praha,Smíchovské nádraží");
            app.Run("row recyclerView2 1");
            Assert.Contains("title: Praha,Smíchovské nádraží", app.WaitFor("activity: StopActivity"));
        }

        [Fact]
        public void HistoryKeepsTheFiveNewestOnceEachAndAnExitOnlyForItsTrip()
        {
            using var app = new AppSession();
            app.Phone.Invoke(() =>
            {
                var context = app.Phone.TopActivity;
                // Seven visits with group 2 repeated last: the newest five are kept and 2 moves to
                // the front without a duplicate, so 1 drops out.
                foreach (var cis in new[] { 1, 2, 3, 4, 5, 6, 2 })
                    OfflineDataService.UpdateHistory(context, new StopGroup { CIS = cis, Name = "S", IdosName = "S", FullName = "S" });
                Assert.Equal(new[] { 2, 6, 5, 4, 3 }, OfflineDataService.GetStopGroupsHistory(context).Select(g => g.CIS));
            });

            // A restart keeps the history as it was, the stop visited again first.
            app.Stop();
            // The history survives a stop and start of the app.
            app.Start();
            app.Phone.Invoke(() =>
            {
                var context = app.Phone.TopActivity;
                Assert.Equal(new[] { 2, 6, 5, 4, 3 }, OfflineDataService.GetStopGroupsHistory(context).Select(g => g.CIS));

                var trip = new DateTrip { Id = "L317_37_1", Caption = "Praha → Jíloviště", StopTimes = new List<StopDateTime>() };
                OfflineDataService.SetCurrentTrip(context, trip);
                OfflineDataService.SetCurrentTripExit(context, 4);
                Assert.Equal(4, OfflineDataService.GetCurrentTripExit(context));
                // Setting the current trip again clears its exit, even when it is the same trip.
                OfflineDataService.SetCurrentTrip(context, trip);
                Assert.Null(OfflineDataService.GetCurrentTripExit(context));
                Assert.Equal("L317_37_1", OfflineDataService.GetCurrentTrip(context).Id);
            });
        }
    }
}
