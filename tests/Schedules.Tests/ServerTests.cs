/*
 * Exercises each static call of OnlineDataService against the in-process timetable server that
 * ServerFixture starts and points SCHEDULES_API_URL at. The tests check stops, lines, departures,
 * arrivals, connections, whole trips, nearest trips, delay reports and disruption votes and
 * comments against the feed's known timetable. JSON answers go through Read, which uses the
 * JsonConvert default settings that the fixture set to preserve references, so Assert.Same can
 * show that a stop time's Trip is its parent object. The last test points the URL at an unused
 * port, then restores the fixture's URL in finally so later tests in the collection still reach
 * the server.
 */
using Android.Locations;
using Newtonsoft.Json;
using static Schedules.DataServices.OnlineDataService;
using Schedules.Models;
using Schedules.Models.Requests;
using Schedules.Models.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using static Schedules.Models.TransportDistruption;

namespace Schedules.Tests
{
    /// <summary>Each OnlineDataService call against the server stand-in and its feed.</summary>
    [Collection("server")]
    public class ServerTests
    {
        /// <summary>
        /// CIS numbers of the feed's eight stop groups, in the order DownloadAllStopGroupsAsync
        /// returns them.
        /// </summary>
        const int Smichov = 58791, Lihovar = 58802, MalaChuchle = 58820, VelkaChuchle = 58825, Zbraslav = 58840, Cukrak = 58860, Jiloviste = 58865, Mnisek = 58880;
        /// <summary>
        /// A fixed Monday as the service day, so results do not depend on the day the tests run.
        /// </summary>
        static readonly DateTime Monday = new DateTime(2026, 3, 2);
        /// <summary>
        /// 10:01:30.5, just after the hour: the 129 leaving at 10:00 is already gone, so Smíchov's
        /// first departure row is the 317 at 10:10.
        /// </summary>
        static readonly TimeSpan TenOhOne = new TimeSpan(0, 10, 1, 30, 500);
        readonly ServerFixture server;

        public ServerTests(ServerFixture server) => this.server = server;

        /// <summary>
        /// A group carrying only its CIS; the results asserted below show that the calls need
        /// nothing else.
        /// </summary>
        static StopGroup Group(int cis) => new StopGroup { CIS = cis };
        // The phone stand-in makes locations only from GPS fixes (its constructor is internal).
        static Location At(double lat, double lon) => (Location)typeof(Location)
            .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(double), typeof(double) }).Invoke(new object[] { lat, lon });
        /// <summary>
        /// Deserializes with the default settings the fixture installed, so $id/$ref links come
        /// back as one shared object.
        /// </summary>
        static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        /// <summary>
        /// Formats a row as route short name plus 24-hour time, e.g. "317 10:10"; arrival picks
        /// ArrivalTime instead of DepartureTime.
        /// </summary>
        static string Row(IncompleteTripWithStop t, bool arrival = false)
            => t.IncompleteTrip.Route.ShortName + " " + (arrival ? t.StopTime.ArrivalTime : t.StopTime.DepartureTime).ToString24();

        [Fact]
        public async Task StopsAndLinesAreListedSearchedAndFoundNearby()
        {
            var all = await DownloadAllStopGroupsAsync();
            // All groups come back sorted by CIS.
            Assert.Equal(new[] { Smichov, Lihovar, MalaChuchle, VelkaChuchle, Zbraslav, Cukrak, Jiloviste, Mnisek }, all.Select(g => g.CIS));
            var cukrak = all.Single(g => g.CIS == Cukrak);
            Assert.Equal(("Jíloviště,Cukrák", "Jíloviště"), (cukrak.Stops.Single().AltIdosName, cukrak.Municipality));
            // The stop's Group is the very object it sits in, not a copy, thanks to reference
            // preservation.
            Assert.Same(cukrak, cukrak.Stops.Single().Group);
            Assert.Equal(new[] { "317", "321" }, cukrak.Stops.Single().Lines.Select(l => l.Name));
            // The upper-case query still finds both Jíloviště groups.
            Assert.Equal(new[] { Cukrak, Jiloviste }, (await DownloadStopSearchResultsAsync("JÍLOVIŠTĚ")).Select(g => g.CIS));
            // Three groups nearest this point near Cukrák, nearest first.
            Assert.Equal(new[] { Cukrak, Jiloviste, Zbraslav }, (await DownloadNearestStopGroupsAsync(At(49.94, 14.358), 3)).Select(g => g.CIS));

            Assert.Equal(new[] { "129", "317", "321" }, (await DownloadAllLinesAsync()).Select(r => r.ShortName));
            // "Příbram" is no stop in the feed, yet it finds the 317, whose long name ends at
            // Příbram,Archiv.
            Assert.Equal(new[] { "L317" }, (await DownloadLineSearchResultsAsync("Příbram")).Select(r => r.Id));
            // "32" appears only in 321, not in 129 or 317.
            Assert.Equal(new[] { "L321" }, (await DownloadLineSearchResultsAsync("32")).Select(r => r.Id));
        }

        [Fact]
        public async Task DeparturesAndArrivalsFollowTheTimetableInTimeOrder()
        {
            // Asks for four departures, which run past 11:00 and mix all three lines in time
            // order.
            var departures = Read<List<IncompleteTripWithStop>>(await DownloadDeparturesJsonAsync(Group(Smichov), TenOhOne, Monday, 4));
            Assert.Equal(new[] { "317 10:10", "321 10:25", "129 11:00", "317 11:10" }, departures.Select(t => Row(t)));
            var first = departures[0];
            Assert.Equal(("L317_21_0", Monday, "Praha → Mníšek pod Brdy", "Mníšek p.Brdy,nám."),
                (first.IncompleteTrip.Id, first.IncompleteTrip.ServiceDay, first.IncompleteTrip.Caption, first.IncompleteTrip.Headsign));
            // Via names intermediate stops after Smíchov, while the terminus comes in Headsign.
            Assert.Equal("Lihovar, Zbraslavské náměstí, Jíloviště,Cukrák", first.StopTime.Via);
            Assert.Same(first.IncompleteTrip, first.StopTime.Trip);

            var arrivals = Read<List<IncompleteTripWithStop>>(await DownloadArrivalsJsonAsync(Group(Smichov), TenOhOne, Monday, 3));
            // Arrival rows are formatted with ArrivalTime through Row's second argument.
            Assert.Equal(new[] { "321 10:17", "317 10:26", "129 10:43" }, arrivals.Select(t => Row(t, true)));

            // The 317 leaving Mníšek at 23:45 passes Cukrák at 24:03 of its service day.
            var late = Read<List<IncompleteTripWithStop>>(await DownloadDeparturesJsonAsync(Group(Cukrak), new TimeSpan(23, 59, 0), Monday, 1)).Single();
            // The departure is the next calendar day at 00:03, while ServiceDay stays Monday, so
            // the trip is still found from 23:59 on Monday.
            Assert.Equal(("L317_48_1", Monday, Monday.AddDays(1).AddMinutes(3)), (late.IncompleteTrip.Id, late.IncompleteTrip.ServiceDay, late.StopTime.DepartureTime));
        }

        [Fact]
        public async Task ConnectionsAreTheDirectTripsBetweenTwoStops()
        {
            // Direct trips only: the 129 never reaches Cukrák. StopCount counts the stops after
            // From up to To; for the 317 that is Lihovar, Zbraslav and Cukrák, so 3.
            var connections = Read<List<Connection>>(await DownloadConnectionsJsonAsync(Group(Smichov), Group(Cukrak), TenOhOne, Monday, 3));
            Assert.Equal(new[] { "317 10:10-10:33 3", "321 10:25-10:48 3", "317 11:10-11:33 3" },
                connections.Select(c => $"{c.Route.ShortName} {c.From.DepartureTime.ToString24()}-{c.To.DepartureTime.ToString24()} {c.StopCount}"));
            Assert.Equal(("Smíchovské nádraží", "Jíloviště,Cukrák"), (connections[0].From.Stop.AltIdosName, connections[0].To.Stop.AltIdosName));
            // Both ends share one deserialized trip object.
            Assert.Same(connections[0].From.Trip, connections[0].To.Trip);

            // Only 317 stops at Lihovar, and nothing runs from Mníšek to Velká Chuchle.
            var toLihovar = Read<List<Connection>>(await DownloadConnectionsJsonAsync(Group(Cukrak), Group(Lihovar), TenOhOne, Monday, 3));
            // Hourly 317 trips toward Praha, three asked for, starting after 10:01:30.
            Assert.Equal(new[] { "10:03", "11:03", "12:03" }, toLihovar.Select(c => c.From.DepartureTime.ToString24()));
            Assert.All(toLihovar, c => Assert.Equal("317", c.Route.ShortName));
            // No trip serves both groups, so the body is an empty JSON array rather than null.
            Assert.Equal("[]", await DownloadConnectionsJsonAsync(Group(Mnisek), Group(VelkaChuchle), TenOhOne, Monday, 3));
        }

        [Fact]
        public async Task TripsComeWholeByIdOrByLineAndConnection()
        {
            var trip = await DownloadTripAsync("L317_21_0");
            // The stop times come in sequence order along the whole trip, not just one stop.
            Assert.Equal(new[] { Smichov, Lihovar, Zbraslav, Cukrak, Jiloviste, Mnisek }, trip.StopTimes.Select(st => st.Stop.Group.CIS));
            Assert.All(trip.StopTimes, st => Assert.Same(trip, st.Trip));
            // Shape points are numbered 1 to Count without gaps.
            Assert.Equal(Enumerable.Range(1, trip.Shapes.Count), trip.Shapes.Select(s => s.PtSequence));
            var dated = trip.ToDateTrip(Monday);
            // ToDateTrip adds the scheduled times to the service day: 10:10 becomes Monday 10:10.
            Assert.Equal(Monday.AddHours(10).AddMinutes(10), dated.Start.DepartureTime);
            // A separate shapes download gives the same distances as the ones embedded in the
            // trip.
            Assert.Equal(trip.Shapes.Select(s => s.DistTraveled), (await DownloadTripShapesAsync(trip)).Select(s => s.DistTraveled));

            // A trip can be found by route and connection number; connection 48 of the 317
            // resolves to id L317_48_1 and ends at 00:26 the next day.
            var late = Read<DateTrip>(await DownloadTripJsonAsync(new Route { Id = "L317" }, "48", Monday));
            Assert.Equal(("L317_48_1", Monday, Monday.AddDays(1).AddMinutes(26)), (late.Id, late.ServiceDay, late.Terminus.ArrivalTime));
            Assert.Equal((6, "Mníšek pod Brdy → Praha"), (late.StopTimes.Count, late.Caption));
            // An unknown connection number or trip id gives null rather than an error.
            Assert.Null(await DownloadTripJsonAsync(new Route { Id = "L317" }, "49", Monday));
            Assert.Null(await DownloadTripAsync("L999_1_0"));
        }

        [Fact]
        public async Task NearestTripsAreGoingNowWithTheirNearestComingStop()
        {
            var place = At(49.9741, 14.3935);
            var near = await DownloadNearestTripsAsync(place, 5);
            // The nearest trips are those going at the real current time, so this test depends on
            // the clock.
            var now = DateTime.Now;
            Assert.NotEmpty(near);
            foreach (var t in near)
            {
                // Each row's trip is downloaded again whole and dated with the row's service day,
                // to check that it runs now within a one-minute margin and that the row's stop
                // time matches the same sequence in the whole trip.
                var whole = (await DownloadTripAsync(t.IncompleteTrip.Id)).ToDateTrip(t.IncompleteTrip.ServiceDay);
                Assert.True(whole.IsGoingAt(out _, now, TimeSpan.FromMinutes(1)));
                Assert.Equal(whole.GetStopTimeBySequence(t.StopTime.StopSequence).DepartureTime, t.StopTime.DepartureTime);
            }
            // Rows are expected in ascending distance of their stop from the place.
            var distances = near.Select(t => t.StopTime.Stop.Distance((float)place.Latitude, (float)place.Longitude)).ToList();
            Assert.Equal(distances.OrderBy(d => d), distances);
        }

        [Fact]
        public async Task DelayReportsComeBackAsTheTripsDelay()
        {
            var trip = (await DownloadTripAsync("L129_21_0")).ToDateTrip(Monday);
            // Before any report the trip has no delay.
            Assert.Null(await DownloadDelayForTrip(trip));
            // Reports at stops 2 and 3, each at that stop's coordinates, as if a rider passed them
            // in turn.
            foreach (var stop in new[] { 2, 3 }.Select(i => trip.GetStopTimeBySequence(i).Stop))
                await PostDelayAsync(new DelayRecord
                {
                    TripId = trip.Id, ServiceDay = Monday, InstanceId = "tester", CurrentLocation = stop.Group.Name, Latitude = stop.Lat, Longitude = stop.Lon
                });

            var delay = await DownloadDelayForTrip(trip);
            // The newest report sets LastStop and CurrentStop to 3 and the location to its group's
            // name.
            Assert.Equal((trip.Id, 3, (int?)3, "Malá Chuchle"), (delay.TripId, delay.LastStop, delay.CurrentStop, delay.CurrentLocation));
            // Distance travelled equals the stop's shape distance to three decimal places.
            Assert.Equal(trip.GetStopTimeBySequence(3).ShapeDistanceTraveled, delay.DistanceTraveled, 3);
            // The delay at the last report is its update time minus the scheduled departure at
            // stop 3.
            Assert.Equal(delay.LastUpdated - trip.GetStopTimeBySequence(3).DepartureTime, delay.CurrentDelay);
            // One StopDelays entry per reported stop.
            Assert.Equal(new[] { 2, 3 }, delay.StopDelays.Keys.OrderBy(k => k));
            // Reports are kept per service day, so the same trip on Tuesday has none.
            Assert.Null(await DownloadDelayForTrip(trip.ToDateTrip(Monday.AddDays(1))));
        }

        [Fact]
        public async Task DisruptionsAreAddedVotedCommentedAndDeleted()
        {
            var posted = await PostDisruptionAsync(new TransportDistruption
            {
                Type = DisruptionType.Construction, Location = "Praha-Zbraslav", Description = "Jeden pruh uzavřen", Author = "me",
                AffectedRoutes = { new Route { Id = "L321", ShortName = "321" } }
            });
            // The server gives the posted disruption its id.
            Assert.True(posted.Id >= 0);
            Assert.Contains(posted, await DownloadAllDisruptionsAsync());
            // A Trip with only its id is enough to match the disruption affecting route L321, and
            // not one of the 317.
            Assert.Contains(posted, await DownloadDisruptionsForTripAsync(new Trip { Id = "L321_21_0" }));
            Assert.DoesNotContain(posted, await DownloadDisruptionsForTripAsync(new Trip { Id = "L317_21_0" }));

            var liked = await PostLikeAsync(posted, "a");
            Assert.Equal((1, 0, true), (liked.Likes, liked.Dislikes, liked.LastLikeTime.HasValue));
            // A dislike by the same voter "a" replaces the like: likes drop back to 0.
            var disliked = await PostDislikeAsync(posted, "a");
            Assert.Equal((0, 1, true), (disliked.Likes, disliked.Dislikes, disliked.LastDislikeTime.HasValue));

            var commented = await PostCommentAsync(posted, new Comment { Author = "b", AuthorName = "Bob", Text = "Pořád zavřeno", Time = DateTime.Now });
            var comment = commented.Comments.Values.Single();
            // Comments are keyed by the comment's own Id.
            Assert.Equal(("Pořád zavřeno", comment.Id, true), (comment.Text, commented.Comments.Keys.Single(), commented.LastCommentTime.HasValue));
            // Votes on a comment behave like votes on the disruption: the same voter's dislike
            // replaces the like.
            Assert.Equal(1, (await PostLikeAsync(posted, comment, "a")).Comments[comment.Id].Likes);
            var commentDisliked = (await PostDislikeAsync(posted, comment, "a")).Comments[comment.Id];
            Assert.Equal((0, 1), (commentDisliked.Likes, commentDisliked.Dislikes));
            Assert.Empty((await DeleteCommentAsync(posted, comment)).Comments);

            Assert.True(await DeleteDisruptionAsync(posted));
            // The second delete finds nothing and returns false.
            Assert.False(await DeleteDisruptionAsync(posted));
            Assert.DoesNotContain(posted, await DownloadAllDisruptionsAsync());
        }

        [Fact]
        public async Task WithNoServerCallsGiveNothingButSimulationStillGivesADelay()
        {
            // Both trips are fetched before the URL is switched, as nothing can be downloaded
            // afterwards.
            var trip = (await DownloadTripAsync("L317_21_0")).ToDateTrip(Monday);
            var city = (await DownloadTripAsync("L129_21_0")).ToDateTrip(Monday);
            // Port 0 yields a free port; stopping the listener leaves no one listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("SCHEDULES_API_URL", $"http://127.0.0.1:{port}/api/");
            try
            {
                // Without a server the calls return null or false rather than throw.
                Assert.Null(await DownloadAllStopGroupsAsync());
                Assert.Null(await DownloadDeparturesJsonAsync(Group(Smichov), TenOhOne, Monday, 5));
                Assert.Null(await DownloadDeparturesAsync(Group(Smichov), TenOhOne, Monday, 5));
                Assert.False(await DeleteDisruptionAsync(new TransportDistruption()));
                Assert.Null(await PostLikeAsync(new TransportDistruption(), "a"));
                Assert.Null(await DownloadDelayForTrip(trip));
                // Simulation gives nothing for the 129 trip; only the 317 below gets a simulated
                // delay.
                Assert.Null(await DownloadDelayForTrip(city, simulationEnabled: true));

                // Simulation: a fixed delay per connection, the vehicle at or before Cukrák and on the route.
                var simulated = await DownloadDelayForTrip(trip, simulationEnabled: true);
                var cukrak = trip.StopTimes.Single(st => st.Stop.AltIdosName == "Jíloviště,Cukrák").StopSequence;
                Assert.Equal(trip.Id, simulated.TripId);
                // With no CurrentStop the vehicle is between stops, so LastStop + 1 is the next
                // one; either way it lies between the first stop and Cukrák.
                Assert.InRange(simulated.CurrentStop ?? simulated.LastStop + 1, 1, cukrak);
                // The simulated position is the trip's own position for the simulated distance.
                Assert.Equal(trip.GetPositionForDistance(simulated.DistanceTraveled), new Vector2(simulated.CurrentLatitude, simulated.CurrentLongitude));
                Assert.Equal(trip.EstimateScheduledTransit(simulated.DistanceTraveled), simulated.CurrentExpectedTransit);
                // The positional true is simulationEnabled; a second call gives the same stop
                // delays, fixed for the connection.
                Assert.Equal(simulated.StopDelays, (await DownloadDelayForTrip(trip, true)).StopDelays);
            }
            finally
            {
                // Restores the fixture's URL even when an assertion fails, so the rest of the
                // collection can reach the server.
                Environment.SetEnvironmentVariable("SCHEDULES_API_URL", server.ApiUrl);
            }
        }
    }
}
