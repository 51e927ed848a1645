/*
 * Unit tests of the model and helper code, run without a server. ParseTrip builds one trip from
 * in-memory CSV rows: a route, a weekday calendar, three stop times and a seven-point shape
 * running straight north. Each test then checks a part of it: parsing and binding to a service day
 * past midnight, whether and where the trip should be at a time, mapping between positions and
 * distances, and delays estimated from one or many reports. The last tests cover DupSortedList,
 * ValueTupleConverter, IgnorePropertiesContractResolver and stop search matching.
 */
using Newtonsoft.Json;
using Schedules.Helpers;
using Schedules.Models;
using Schedules.Models.Requests;
using Schedules.Models.Responses;
using System;
using System.Collections.Generic;
using CultureInfo = System.Globalization.CultureInfo;
using System.Linq;
using System.Numerics;
using Xunit;

namespace Schedules.Tests
{
    /// <summary>The library rules that the server stand-in and the app rest on, without a server.</summary>
    public class ModelTests
    {
        // A weekday trip of line 317 that leaves at 24:50 (00:50 the next morning): stops A, B, C
        // at 0, 0.6 and 1.2 km of a straight shape running north with a point every 0.2 km.
        const string RouteRow = "L317,99,317,\"Praha,Smíchovské nádraží - Příbram,Archiv\",3,,9F1D64,FFFFFF,0";
        /// <summary>
        /// The seven flags after the id are Monday to Sunday, as the Sunday-only calendar below
        /// shows, so W runs on weekdays.
        /// </summary>
        const string CalendarRow = "W,1,1,1,1,1,0,0,20260101,20261231";
        /// <summary>
        /// Shape S1 is linked here; the trip id yields connection "7", and the direction field of 1
        /// makes DirectionId true.
        /// </summary>
        const string TripRow = "L317,W,L317_7_1,\"Jíloviště,Cukrák\",,1,,S1,1,1,0,0";
        /// <summary>
        /// The rows are out of order, yet the parsed trip must list its stop times by sequence 1,
        /// 2, 3.
        /// </summary>
        static readonly string[] StopTimeRows =
        {
            "L317_7_1,25:02:00,25:02:00,C,3,,,,1.2", "L317_7_1,24:50:00,24:50:00,A,1,,,,0", "L317_7_1,24:56:00,24:56:00,B,2,,,,0.6"
        };
        /// <summary>
        /// A Monday within the W calendar's range.
        /// </summary>
        static readonly DateTime Monday = new DateTime(2026, 3, 2);

        /// <summary>
        /// Each step is 0.0018° of latitude, about 0.2 km; i = 3 gives "50.0054".
        /// </summary>
        static string Lat(int i) => (50 + 0.0018 * i).ToString("0.0000", CultureInfo.InvariantCulture);
        /// <summary>
        /// Parsing the rounded text makes a point equal to the stored shape coordinates; X is
        /// latitude and Y is longitude.
        /// </summary>
        static Vector2 Point(int i) => new Vector2(float.Parse(Lat(i), CultureInfo.InvariantCulture), 14.4f);

        static Trip ParseTrip()
        {
            // Route type 3 is read as a bus; the type-0 row in the first test gives null.
            var routes = new[] { Route.DeserializeIfBus(RouteRow) }.ToDictionary(r => r.Id);
            var calendars = new[] { Calendar.PreDeserialize(CalendarRow) }.ToDictionary(p => p.Key, p => p.Value);
            // Shape points 0 to 6 get sequence i + 1 and distance 0.2·i km, from 0 to 1.2.
            var shapes = new Dictionary<string, LinkedList<string[]>>
            {
                ["S1"] = new LinkedList<string[]>(Enumerable.Range(0, 7).Select(i =>
                    Shape.PreDeserialize(FormattableString.Invariant($"S1,{Lat(i)},14.4,{i + 1},{0.2 * i:0.0}")).Value))
            };
            var stops = new Dictionary<string, Stop>();
            // The stops sit on shape points 0, 3 and 6, that is at 0, 0.6 and 1.2 km.
            foreach (var (id, point, municipality) in new[] { ("A", 0, "Praha"), ("B", 3, "Praha"), ("C", 6, "Jíloviště") })
            {
                var stop = new Stop { Id = id, AltIdosName = id, Lat = Point(point).X, Lon = Point(point).Y, Lines = new LinkedList<Stop.RoutePeek>() };
                // Each stop is its own group; the municipalities make the caption "Praha →
                // Jíloviště".
                stop.Group = new StopGroup { Name = id, IdosName = id, FullName = id, Municipality = municipality, Stops = new LinkedList<Stop>(new[] { stop }) };
                stops[id] = stop;
            }
            var stopTimes = new List<StopTime>();
            // The trip is created first, because each stop-time row resolves its trip through the
            // trips dictionary.
            var trips = new Dictionary<string, Trip> { ["L317_7_1"] = Trip.Deserialize(TripRow, routes, calendars, shapes, stopTimes) };
            stopTimes.AddRange(StopTimeRows.Select(row => StopTime.Deserialize(row, trips, stops)));
            return trips["L317_7_1"];
        }

        /// <summary>
        /// Every dated test uses the Monday service day, so 24:50 falls early the next day.
        /// </summary>
        static DateTrip DatedTrip() => ParseTrip().ToDateTrip(Monday);

        [Fact]
        public void GtfsRowsParseIntoATripBoundToItsServiceDay()
        {
            // Quoted fields may hold commas and doubled quotes, and an empty field is kept.
            Assert.Equal(new[] { "a", "b, \"c\"", "", "d" }, "a,\"b, \"\"c\"\"\",,d".SplitCsv());
            Assert.Null(Route.DeserializeIfBus("L9,99,9,\"Sídliště Barrandov - Spojovací\",0,,E4A11D,FFFFFF,0"));
            var sunday = Calendar.Deserialize("S,0,0,0,0,0,0,1,20260101,20261231");
            Assert.True(sunday.Contains(new DateTime(2026, 3, 1)));
            Assert.False(sunday.Contains(Monday));

            var trip = ParseTrip();
            Assert.Equal(("317", "Praha,Smíchovské nádraží - Příbram,Archiv"), (trip.Route.ShortName, trip.Route.LongName));
            Assert.Equal(("Jíloviště,Cukrák", "7", true), (trip.Headsign, trip.ConnectionId, trip.DirectionId));
            Assert.Equal(new[] { 1, 2, 3 }, trip.StopTimes.Select(st => st.StopSequence));
            // 24:50 is read as one day and 50 minutes, not wrapped to 00:50.
            Assert.Equal(new TimeSpan(1, 0, 50, 0), trip.Start.DepartureTime);
            Assert.Equal(Enumerable.Range(1, 7), trip.Shapes.Select(s => s.PtSequence));
            Assert.False(trip.IsCityTransport);
            Assert.Equal("Praha → Jíloviště", trip.Caption);

            var dated = trip.ToDateTrip(Monday);
            // The service day plus 24:50 gives 00:50 on Tuesday.
            Assert.Equal(new DateTime(2026, 3, 3, 0, 50, 0), dated.Start.DepartureTime);
            Assert.Equal(new DateTime(2026, 3, 3, 1, 2, 0), dated.Terminus.ArrivalTime);
            Assert.All(dated.StopTimes, st => Assert.Same(dated, st.Trip));
            // A Saturday is not a weekday of W, and a date past the calendar's end is out of
            // range; both throw.
            Assert.Throws<ArgumentException>(() => trip.ToDateTrip(new DateTime(2026, 3, 7)));
            Assert.Throws<ArgumentException>(() => trip.ToDateTrip(new DateTime(2027, 3, 1)));
        }

        [Fact]
        public void DatedTripKnowsWhenItGoesAndWhereItShouldBe()
        {
            var trip = DatedTrip();
            // At 00:55 on Tuesday the trip is under way, and its service day is the Monday.
            Assert.True(trip.IsGoingAt(out var day, new DateTime(2026, 3, 3, 0, 55, 0)));
            Assert.Equal(Monday, day);
            // At the arrival moment itself the trip no longer counts as going.
            Assert.False(trip.IsGoingAt(out _, new DateTime(2026, 3, 3, 1, 2, 0)));
            // Monday 00:55 is a day early.
            Assert.False(trip.IsGoingAt(out _, new DateTime(2026, 3, 2, 0, 55, 0)));
            // Two minutes before the start, a two-minute margin makes it count as going.
            Assert.True(trip.IsGoingAt(out _, new DateTime(2026, 3, 3, 0, 48, 0), TimeSpan.FromMinutes(2)));

            // Stop B's distance gives B's scheduled departure.
            Assert.Equal(new DateTime(2026, 3, 3, 0, 56, 0), trip.EstimateScheduledTransit(trip.StopTimes[1].ShapeDistanceTraveled));
            // 0.3 km is halfway from A (0 km, 00:50) to B (0.6 km, 00:56), so interpolation gives
            // 00:53.
            Assert.Equal(new DateTime(2026, 3, 3, 0, 53, 0), trip.EstimateScheduledTransit(0.3), TimeSpan.FromSeconds(1));
            // A distance past the 1.2 km end of the trip throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => trip.EstimateScheduledTransit(1.3));
        }

        [Fact]
        public void PositionsMapOntoTheRouteAndBack()
        {
            var trip = DatedTrip();
            // 0.3 km lies halfway between points 1 (50.0018) and 2 (50.0036), giving 50.0027.
            var middle = trip.GetPositionForDistance(0.3);
            Assert.Equal(50.0027f, middle.X, 4);
            Assert.Equal(14.4f, middle.Y, 4);
            // At a shape point's own distance the point itself is returned.
            Assert.Equal(Point(3), trip.GetPositionForDistance(trip.Shapes[3].DistTraveled));
            Assert.Throws<ArgumentOutOfRangeException>(() => trip.GetPositionForDistance(1.3));

            // 50 m east of the fourth shape point, where stop B is
            var onRoute = trip.EstimatePositionOnRoute(Point(3).X, Point(3).Y + 0.0007f);
            // Projecting onto the north-running shape keeps the latitude, so the point snaps to
            // shape point 3.
            Assert.Equal(Point(3), onRoute);
            // Mapped back, that point gives stop B's 0.6 km.
            Assert.Equal(trip.StopTimes[1].ShapeDistanceTraveled, trip.GetTraveledDistance(onRoute), 5);
            // At 14.5° the position is about 7 km east of the route and throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => trip.GetTraveledDistance(Point(3).X, 14.5f));

            // 50 m east of the middle of the second stretch, which runs along a meridian
            Assert.Equal(0.3, trip.GetTraveledDistance(trip.EstimatePositionOnRoute(50.0027f, 14.4007f)), 3);
            // In line with a stretch but past its end
            Assert.False(Geo.IsOnLineSegment(new Vector2(50, 14.4f), new Vector2(50.001f, 14.401f), new Vector2(50.002f, 14.402f)));
        }

        [Fact]
        public void OneReportGivesTheDelayAtTheStopItIsAtOrNone()
        {
            var trip = DatedTrip();
            // A single record at shape point index point, turned into a DelayInfo for the dated
            // trip.
            DelayInfo Report(int point) => new DelayInfo(new DelayRecord { TripId = trip.Id, ServiceDay = Monday, Latitude = Point(point).X, Longitude = Point(point).Y, CurrentLocation = "Zbraslav" }, trip);

            // Shape point 3 is stop B, stop sequence 2.
            var atB = Report(3);
            Assert.Equal((2, (int?)2, "Zbraslav"), (atB.LastStop, atB.CurrentStop, atB.CurrentLocation));
            Assert.Equal(trip.StopTimes[1].DepartureTime, atB.CurrentExpectedTransit);
            // The delay is the report's LastUpdated time minus B's scheduled departure.
            Assert.Equal(atB.LastUpdated - trip.StopTimes[1].DepartureTime, atB.CurrentDelay);
            Assert.Equal(new Dictionary<int, TimeSpan> { [2] = atB.CurrentDelay }, atB.StopDelays);

            // Shape point 1, at 0.2 km, lies between A and B: the last stop is 1, there is no
            // current stop, and no stop delay is set.
            var between = Report(1);
            Assert.Equal((1, (int?)null), (between.LastStop, between.CurrentStop));
            Assert.Equal(0.2, between.DistanceTraveled, 5);
            Assert.Empty(between.StopDelays);
        }

        [Fact]
        public void ManyReportsGiveStopDelaysAndTheLatestState()
        {
            var trip = DatedTrip();
            var holder = new DelayHolder(trip) { LastLocation = "Jíloviště" };
            void Report(int point, string reporter, double minutesLate)
            {
                // Shape points 1, 4 and 6 lie at 0.2, 0.8 and 1.2 km.
                double distance = trip.Shapes[point].DistTraveled;
                // Records are keyed by distance and reporter, and hold the scheduled passing time
                // plus the given minutes.
                holder.DelayRecords[(distance, reporter)] = trip.EstimateScheduledTransit(distance).AddMinutes(minutesLate);
            }
            Report(1, "a", 2);
            Report(4, "a", 2);
            Report(6, "b", 5);
            Report(6, "a", 3);

            // B lies between a's two reports (interpolated), C has a report from both (mean), A none on its one side
            var delays = holder.EstimateStopDelays();
            // A at 0 km has reports only after it, so only stops 2 and 3 get delays.
            Assert.Equal(new[] { 2, 3 }, delays.Keys.OrderBy(k => k));
            // B at 0.6 km lies between a's +2 at 0.2 km and +2 at 0.8 km, giving 2.
            Assert.Equal(2, delays[2].TotalMinutes, 3);
            // C's reports, +3 from a and +5 from b, average to 4.
            Assert.Equal(4, delays[3].TotalMinutes, 3);

            var info = new DelayInfo(holder);
            Assert.Equal((trip.Id, 3, (int?)3, "Jíloviště"), (info.TripId, info.LastStop, info.CurrentStop, info.CurrentLocation));
            // The current delay is expected to be 3 minutes, while C's stop delay is 4.
            Assert.Equal(3, info.CurrentDelay.TotalMinutes, 3);
            Assert.Equal(delays, info.StopDelays);

            // A report just past the terminus is timed as at the terminus.
            var past = new DelayHolder(trip);
            // 0.05 km past the terminus and one minute after its arrival time.
            past.DelayRecords[(1.25, "a")] = trip.Terminus.ArrivalTime.AddMinutes(1);
            Assert.Equal(1, past.EstimateStopDelays()[3].TotalMinutes, 3);
            var atEnd = new DelayInfo(past);
            Assert.Equal((3, (int?)3, 1.0), (atEnd.LastStop, atEnd.CurrentStop, atEnd.CurrentDelay.TotalMinutes));
        }

        [Fact]
        public void DupSortedListKeepsDuplicateKeysInOrder()
        {
            // Items are ordered by the key the selector picks, and equal keys may repeat.
            var list = new DupSortedList<(int Key, string Name), int>(x => x.Key);
            list.AddRange(new[] { (3, "a"), (1, "b"), (3, "c"), (2, "d"), (3, "e"), (5, "f") });
            Assert.Equal(new[] { 1, 2, 3, 3, 3, 5 }, list.Select(x => x.Key));
            // Contains matches whole items, so (3, "x") is absent although its key 3 is present.
            Assert.True(list.Contains((3, "a")) && list.Contains((3, "c")) && list.Contains((3, "e")));
            Assert.False(list.Contains((3, "x")) || list.Contains((4, "a")));
            // The three items with key 3 sit at indexes 2 to 4.
            Assert.Equal((2, 4), (list.FindLowestIndex(3), list.FindHighestIndex(3)));
            // For the missing key 4 both searches give 5, the index of the first larger key.
            Assert.Equal((5, 5), (list.FindLowestIndex(4), list.FindHighestIndex(4)));
        }

        [Fact]
        public void ValueTupleConverterRoundTripsAndRejectsMoreThanOneComma()
        {
            var converter = new ValueTupleConverter<double, string>();
            var text = (string)converter.ConvertTo(null, null, (0.6, "L317_7_1"), typeof(string));
            // Written as the number, a comma, then the string in quotes.
            Assert.Equal("0.6,\"L317_7_1\"", text);
            Assert.Equal((0.6, "L317_7_1"), ((double, string))converter.ConvertFrom(null, null, text));
            // The comma inside the quoted part makes two commas in all, which is rejected.
            Assert.Throws<ArgumentException>(() => converter.ConvertFrom(null, null, "0.6,\"L317_7_1,2\""));
        }

        [Fact]
        public void IgnoredPropertiesAreHiddenOnWriteButStillRead()
        {
            // LongName is listed for the resolver to leave out.
            var settings = new JsonSerializerSettings { ContractResolver = new IgnorePropertiesContractResolver("LongName") };
            var json = JsonConvert.SerializeObject(new Route { Id = "L317", ShortName = "317", LongName = "Praha - Příbram" }, settings);
            Assert.Contains("\"ShortName\":\"317\"", json);
            Assert.DoesNotContain("LongName", json);
            // Reading still fills LongName.
            Assert.Equal("Praha - Příbram", JsonConvert.DeserializeObject<Route>("{\"LongName\":\"Praha - Příbram\"}", settings).LongName);
        }

        [Fact]
        public void StopGroupsMatchQueriesConvertedLikeTheirNames()
        {
            var group = new StopGroup { Name = "Smíchovské nádraží", IdosName = "Smíchovské nádraží", FullName = "Praha,Smíchovské nádraží" };
            // Queries converted by ConvertSpecialAndUpperCharacters(true) match, one through the
            // stop name and one through the full name.
            Assert.True(group.MatchesSearchQuery("SMÍCHOVské".ConvertSpecialAndUpperCharacters(true)));
            Assert.True(group.MatchesSearchQuery("praha,smich".ConvertSpecialAndUpperCharacters(true)));
            // The raw query with its diacritic, not converted, does not match.
            Assert.False(group.MatchesSearchQuery("Smíchov"));
        }
    }
}
