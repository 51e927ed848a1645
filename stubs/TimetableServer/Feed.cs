// Stands in for the app's timetable server: the timetable it answers from, loaded from data/ with
// the app's own model code, and the searches it answers.
using Newtonsoft.Json;
using Schedules.Helpers;
using Schedules.Models;
using Schedules.Models.Responses;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TimetableServer
{
    public class Feed
    {
        public List<StopGroup> Groups { get; }
        public Dictionary<string, Route> Routes { get; }
        public Dictionary<string, Trip> Trips { get; }

        public Feed(string folder)
        {
            IEnumerable<string> Rows(string file) => File.ReadLines(Path.Combine(folder, file)).Skip(1).Where(l => l.Trim().Length > 0);

            Groups = JsonConvert.DeserializeObject<StopsData>(File.ReadAllText(Path.Combine(folder, "stops.json"))).StopGroups.ToList();
            var stops = new Dictionary<string, Stop>();
            foreach (var group in Groups)
                foreach (var stop in group.Stops)
                {
                    stop.Group = group;
                    foreach (var id in stop.GtfsIds) stops[id] = stop;
                }

            Routes = Rows("routes.txt").Select(Route.DeserializeIfBus).Where(r => r != null).ToDictionary(r => r.Id);
            var calendars = Rows("calendar.txt").Select(Calendar.PreDeserialize).ToDictionary(p => p.Key, p => p.Value);
            var shapes = new Dictionary<string, LinkedList<string[]>>();
            foreach (var (id, row) in Rows("shapes.txt").Select(Shape.PreDeserialize))
                (shapes.TryGetValue(id, out var points) ? points : shapes[id] = new LinkedList<string[]>()).AddLast(row);
            // Trips read their stop times lazily from this list, which is filled once they exist.
            var stopTimes = new List<StopTime>();
            Trips = Rows("trips.txt").Select(l => Trip.DeserializeIfRouteExists(l, Routes, calendars, shapes, stopTimes))
                .Where(t => t != null).ToDictionary(t => t.Id);
            stopTimes.AddRange(Rows("stop_times.txt").Select(l => StopTime.DeserializeIfTripExists(l, Trips, stops)).Where(st => st != null));

            // Computed once here, so that dated copies (ToDateTrip) and trips sent in lists carry
            // them: the copies get the stop times, the city flag and each stop time's Via.
            foreach (var trip in Trips.Values)
            {
                _ = trip.IsCityTransport;
                _ = trip.Caption;
                trip.StopTimes.ForEach(st => _ = st.Via);
            }
        }

        public StopGroup Group(int cis) => Groups.FirstOrDefault(g => g.CIS == cis);

        public List<StopGroup> SearchStops(string query)
        {
            query = query.ConvertSpecialAndUpperCharacters(true);
            return Groups.Where(g => g.MatchesSearchQuery(query)).ToList();
        }

        public List<StopGroup> NearestStops(double lat, double lon, int count)
            => Groups.OrderBy(g => g.Distance(lat, lon)).Take(count).ToList();

        public List<Route> SearchLines(string query)
        {
            query = query.ConvertSpecialAndUpperCharacters(true);
            return Routes.Values.Where(r => (r.ShortName + " " + r.LongName).ConvertSpecialAndUpperCharacters(true).Contains(query))
                .OrderBy(r => r.ShortName).ToList();
        }

        /// <summary>Each trip with each of the days it runs on.</summary>
        IEnumerable<(Trip Trip, DateTime Day)> Running(params DateTime[] days)
            => Trips.Values.SelectMany(t => days.Where(d => t.Service.Contains(d)).Select(d => (t, d)));

        static DateTime Departure(StopTime st, DateTime day) => st.ToStopDateTime(day, null).DepartureTime;
        static DateTime Arrival(StopTime st, DateTime day) => st.ToStopDateTime(day, null).ArrivalTime;

        /// <summary>
        /// A trip as lists send it: what a row shows (route, headsign, caption, service day) and
        /// only the given stop times, dated and carrying their Via.
        /// </summary>
        static DateTrip Incomplete(Trip t, DateTime day, params StopTime[] shown)
        {
            var trip = new DateTrip
            {
                Id = t.Id, Route = t.Route, Headsign = t.Headsign, DirectionId = t.DirectionId, BlockId = t.BlockId,
                ShapeId = t.ShapeId, ServiceDay = day, Caption = t.Caption
            };
            trip.StopTimes = shown.Select(st => st.ToStopDateTime(day, trip)).ToList();
            return trip;
        }

        static IncompleteTripWithStop WithStop(Trip t, DateTime day, StopTime st)
        {
            var trip = Incomplete(t, day, st);
            return new IncompleteTripWithStop { IncompleteTrip = trip, StopTime = trip.StopTimes[0] };
        }

        /// <summary>
        /// Departures (or arrivals) at a stop group from the given moment on, in time order; a
        /// trip's last stop has no departure and its first no arrival. Trips of the day before
        /// run past midnight, and the list goes on into the next day.
        /// </summary>
        public List<IncompleteTripWithStop> Departures(int cis, DateTime from, int count, bool arrivals)
        {
            var date = from.Date;
            return Running(date.AddDays(-1), date, date.AddDays(1))
                .SelectMany(r => r.Trip.StopTimes
                    .Where(st => st.Stop.Group.CIS == cis && st != (arrivals ? r.Trip.StopTimes.First() : r.Trip.StopTimes.Last()))
                    .Select(st => (r.Trip, r.Day, StopTime: st, Time: arrivals ? Arrival(st, r.Day) : Departure(st, r.Day))))
                .Where(x => x.Time >= from)
                .OrderBy(x => x.Time).Take(count)
                .Select(x => WithStop(x.Trip, x.Day, x.StopTime)).ToList();
        }

        /// <summary>Direct connections: trips leaving the first group from the given moment on and reaching the second later.</summary>
        public List<Connection> Connections(int fromCis, int toCis, DateTime from, int count)
        {
            var date = from.Date;
            return Running(date.AddDays(-1), date, date.AddDays(1))
                .Select(r =>
                {
                    var board = r.Trip.StopTimes.FirstOrDefault(st => st.Stop.Group.CIS == fromCis);
                    var alight = board == null ? null : r.Trip.StopTimes.FirstOrDefault(st => st.Stop.Group.CIS == toCis && st.StopSequence > board.StopSequence);
                    return (r.Trip, r.Day, board, alight, Time: board == null ? default : Departure(board, r.Day));
                })
                .Where(x => x.alight != null && x.Time >= from)
                .OrderBy(x => x.Time).Take(count)
                .Select(x =>
                {
                    var trip = Incomplete(x.Trip, x.Day, x.board, x.alight);
                    return new Connection { From = trip.StopTimes[0], To = trip.StopTimes[1] };
                }).ToList();
        }

        /// <summary>
        /// Trips going at the moment, each with its coming stop nearest to the place; nearest
        /// first, then by time.
        /// </summary>
        public List<IncompleteTripWithStop> NearestTrips(double lat, double lon, int count, DateTime now)
            => Running(new DateTime(now.Year, now.Month, now.Day).AddDays(-1), new DateTime(now.Year, now.Month, now.Day))
                .Where(r => r.Trip.ToDateTrip(r.Day).IsGoingAt(out _, now))
                .Select(r => (r.Trip, r.Day, StopTime: r.Trip.StopTimes.SkipLast(1)
                    .Where(st => Departure(st, r.Day) >= now)
                    .OrderBy(st => st.Stop.Distance((float)lat, (float)lon)).FirstOrDefault()))
                .Where(x => x.StopTime != null)
                .OrderBy(x => x.StopTime.Stop.Distance((float)lat, (float)lon)).ThenBy(x => Departure(x.StopTime, x.Day))
                .Take(count)
                .Select(x => WithStop(x.Trip, x.Day, x.StopTime)).ToList();

        public DateTrip TripByConnection(string routeId, string connection, DateTime date)
            => Trips.Values.FirstOrDefault(t => t.Route.Id == routeId && t.ConnectionId == connection && t.Service.Contains(date))?.ToDateTrip(date);
    }
}
