// Stands in for the app's timetable server: every path that the app's OnlineDataService calls,
// under /api/, answered from the feed in data/ (see Feed), with disruptions and delay reports kept
// in memory. JSON is Newtonsoft's, as the app reads it (PreserveReferencesHandling.All): objects carry
// $id/$ref, so shared ones (a stop and its group, a trip and its stop times) stay shared; lists are
// plain arrays, since the app takes an answer of "[]" as "no direct connection" (SearchFragment).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Schedules.Models;
using Schedules.Models.Requests;
using Schedules.Models.Responses;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Schedules.Models.TransportDistruption;

namespace TimetableServer
{
    public static class Server
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects };

        /// <summary>
        /// The server, not yet started; it listens where --urls says and reads its feed from the
        /// folder --data names (by default data/ beside the program).
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var feed = new Feed(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
            var disruptions = new List<TransportDistruption>();
            var delays = new Dictionary<(string TripId, DateTime Day), DelayHolder>();
            long lastId = -1;

            var s = app.MapGroup("/api/schedules");
            s.MapGet("stops", () => Json(feed.Groups));
            s.MapGet("stops/{query}", (string query) => Json(feed.SearchStops(query)));
            s.MapGet("stops/nearest/{lat}/{lon}/{count:int}", (string lat, string lon, int count) => Json(feed.NearestStops(Num(lat), Num(lon), count)));
            s.MapGet("lines", () => Json(feed.Routes.Values.OrderBy(r => r.ShortName)));
            s.MapGet("lines/{query}", (string query) => Json(feed.SearchLines(query)));
            s.MapGet("departures/{cis:int}/{time}/{date}/{count:int}", (int cis, string time, string date, int count)
                => feed.Group(cis) == null ? NotFound() : Json(feed.Departures(cis, Day(date) + Time(time), count, false)));
            s.MapGet("arrivals/{cis:int}/{time}/{date}/{count:int}", (int cis, string time, string date, int count)
                => feed.Group(cis) == null ? NotFound() : Json(feed.Departures(cis, Day(date) + Time(time), count, true)));
            s.MapGet("connections/{from:int}/{to:int}/{time}/{date}/{count:int}", (int from, int to, string time, string date, int count)
                => feed.Group(from) == null || feed.Group(to) == null ? NotFound() : Json(feed.Connections(from, to, Day(date) + Time(time), count)));
            s.MapGet("trips/{id}", (string id) => Json(feed.Trips.GetValueOrDefault(id)));
            s.MapGet("trips/{id}/shapes", (string id) => Json(feed.Trips.GetValueOrDefault(id)?.Shapes));
            s.MapGet("trips/{routeId}/{connection}/{date}", (string routeId, string connection, string date) => Json(feed.TripByConnection(routeId, connection, Day(date))));
            s.MapGet("trips/nearest/{lat}/{lon}/{count:int}", (string lat, string lon, int count) => Json(feed.NearestTrips(Num(lat), Num(lon), count, DateTime.Now)));

            var d = app.MapGroup("/api/disruptions");
            IResult WithDisruption(long id, Action<TransportDistruption> change)
            {
                lock (disruptions)
                {
                    var found = disruptions.FirstOrDefault(x => x.Id == id);
                    if (found == null) return NotFound();
                    change(found);
                    return Json(found);
                }
            }
            IResult WithComment(long id, long cid, Action<TransportDistruption, Comment> change) => WithDisruption(id, x =>
            {
                if (!x.Comments.TryGetValue(cid, out var c)) throw new KeyNotFoundException();
                change(x, c);
            });
            d.MapGet("", () => { lock (disruptions) return Json(disruptions); });
            d.MapPost("", async (HttpRequest r) =>
            {
                var x = await Read<TransportDistruption>(r);
                if (x == null) return Results.BadRequest();
                lock (disruptions)
                {
                    x.Id = ++lastId;
                    if (x.AnnounceTime == default) x.AnnounceTime = DateTime.Now;
                    disruptions.Add(x);
                    return Json(x);
                }
            });
            d.MapGet("trip/{tripId}", (string tripId) =>
            {
                var route = feed.Trips.GetValueOrDefault(tripId)?.Route;
                if (route == null) return NotFound();
                lock (disruptions) return Json(disruptions.Where(x => x.AffectedRoutes.Contains(route)).ToList());
            });
            d.MapPost("{id:long}/like", async (long id, HttpRequest r) =>
            {
                var who = await Read<string>(r);
                return WithDisruption(id, x => { x.AddLike(who); x.RemoveDislike(who); x.LastLikeTime = DateTime.Now; });
            });
            d.MapPost("{id:long}/dislike", async (long id, HttpRequest r) =>
            {
                var who = await Read<string>(r);
                return WithDisruption(id, x => { x.AddDislike(who); x.RemoveLike(who); x.LastDislikeTime = DateTime.Now; });
            });
            d.MapPost("{id:long}/comments", async (long id, HttpRequest r) =>
            {
                var c = await Read<Comment>(r);
                if (c == null) return Results.BadRequest();
                return WithDisruption(id, x =>
                {
                    c.Id = x.Comments.Keys.DefaultIfEmpty(-1).Max() + 1;
                    if (c.Time == default) c.Time = DateTime.Now;
                    x.Comments[c.Id] = c;
                    x.LastCommentTime = DateTime.Now;
                });
            });
            d.MapPost("{id:long}/comments/{cid:long}/like", async (long id, long cid, HttpRequest r) =>
            {
                var who = await Read<string>(r);
                return Safe(() => WithComment(id, cid, (x, c) => { c.AddLike(who); c.RemoveDislike(who); }));
            });
            d.MapPost("{id:long}/comments/{cid:long}/dislike", async (long id, long cid, HttpRequest r) =>
            {
                var who = await Read<string>(r);
                return Safe(() => WithComment(id, cid, (x, c) => { c.AddDislike(who); c.RemoveLike(who); }));
            });
            d.MapDelete("{id:long}", (long id) => { lock (disruptions) return Json(disruptions.RemoveAll(x => x.Id == id) > 0); });
            d.MapDelete("{id:long}/comments/{cid:long}", (long id, long cid) => Safe(() => WithComment(id, cid, (x, c) => x.Comments.Remove(cid))));

            app.MapPost("/api/delay", async (HttpRequest r) =>
            {
                var record = await Read<DelayRecord>(r);
                if (record?.TripId == null || !feed.Trips.TryGetValue(record.TripId, out var trip) || !trip.Service.Contains(record.ServiceDay))
                    return NotFound();
                double distance;
                try { distance = trip.GetTraveledDistance(trip.EstimatePositionOnRoute(record.Latitude, record.Longitude)); }
                catch (ArgumentOutOfRangeException) { return Results.BadRequest("off the route"); }
                lock (delays)
                {
                    var key = (trip.Id, record.ServiceDay.Date);
                    if (!delays.TryGetValue(key, out var holder))
                        delays[key] = holder = new DelayHolder(trip.ToDateTrip(record.ServiceDay.Date));
                    var now = DateTime.Now;
                    holder.DelayRecords[(distance, record.TripId)] = now;
                    holder.LastUpdated = now;
                    holder.LastLocation = record.CurrentLocation;
                    holder.LastLatitude = record.Latitude;
                    holder.LastLongitude = record.Longitude;
                }
                return Results.Ok();
            });
            app.MapGet("/api/delay/{tripId}/{date}", (string tripId, string date) =>
            {
                lock (delays)
                    return delays.TryGetValue((tripId, Day(date)), out var holder) ? Json(new DelayInfo(holder)) : NotFound();
            });
            return app;
        }

        static IResult Json(object o) => o == null ? NotFound() : Results.Text(JsonConvert.SerializeObject(o, Settings), "application/json");
        static IResult NotFound() => Results.NotFound("not found");
        static IResult Safe(Func<IResult> answer)
        {
            try { return answer(); }
            catch (KeyNotFoundException) { return NotFound(); }
        }

        static async Task<T> Read<T>(HttpRequest request)
        {
            try { return JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync(), Settings); }
            catch (JsonException) { return default; }
        }

        static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        static DateTime Day(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        static TimeSpan Time(string s) => TimeSpan.Parse(s, CultureInfo.InvariantCulture);
    }
}
