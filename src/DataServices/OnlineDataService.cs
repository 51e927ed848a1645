/*
 * Wraps a REST API for stops, lines, trips, delays and transport disruptions in static async
 * methods, and can mix generated sample data into some results. Every request builds its own
 * HttpClient from the base address and timeout in Settings. The string-level GET, POST and DELETE
 * helpers turn any exception or non-success status into null. The typed helpers parse that text
 * with Json.NET, so callers mostly see null rather than an exception when the server cannot be
 * reached. Disruption downloads can append a fixed sample disruption to a successful result. The
 * delay download can generate a seeded random vehicle state when the server gives nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Numerics;

using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Globalization;
using Schedules.Models.Responses;
using Android.Locations;
using Schedules.Models.Requests;
using static Schedules.Models.TransportDistruption;

namespace Schedules.DataServices
{
    public static class OnlineDataService
    {
        /// <summary>
        /// Returns default(T), which is null for the reference types used here, both when the
        /// request fails and when the body is not valid JSON for T, because the deserialization
        /// exception is swallowed.
        /// </summary>
        private static async Task<T> GetRequestAsync<T>(string url)
        {
            if (await GetRequestAsync(url) is string response)
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(response);
                }
                catch
                {
                }
            }

            return default(T);
        }

        /// <summary>
        /// The url is relative and is resolved against Settings.RestApiUrl. Only a 2xx status
        /// yields the body; a non-success status, a timeout or a network error all come back as
        /// null, so callers cannot tell these cases apart.
        /// </summary>
        private static async Task<string> GetRequestAsync(string url)
        {
            try
            {
                var client = new HttpClient
                {
                    BaseAddress = new Uri(Settings.RestApiUrl),
                    Timeout = TimeSpan.FromSeconds(Settings.CommunicationTimeout)
                };

                HttpResponseMessage response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch
            {
            }

            return null;
        }

        public static Task<List<Models.StopGroup>> DownloadAllStopGroupsAsync()
            => GetRequestAsync<List<Models.StopGroup>>("schedules/stops");

        /// <summary>
        /// The query is percent-escaped so it stays one path segment even with spaces, slashes or
        /// diacritics; for example "a/b" becomes "a%2Fb".
        /// </summary>
        public static Task<List<Models.StopGroup>> DownloadStopSearchResultsAsync(string query)
            => GetRequestAsync<List<Models.StopGroup>>("schedules/stops/" + Uri.EscapeDataString(query));

        /// <summary>
        /// Coordinates use the invariant culture so the decimal separator is always a dot, such as
        /// 50.08 rather than 50,08 under a comma-decimal locale, which would split or corrupt the
        /// path.
        /// </summary>
        public static Task<List<Models.StopGroup>> DownloadNearestStopGroupsAsync(Location location, int count)
            => GetRequestAsync<List<Models.StopGroup>>($"schedules/stops/nearest/{location.Latitude.ToString(CultureInfo.InvariantCulture)}/{location.Longitude.ToString(CultureInfo.InvariantCulture)}/{count}");

        public static Task<List<Models.Route>> DownloadAllLinesAsync()
            => GetRequestAsync<List<Models.Route>>("schedules/lines");

        public static Task<List<Models.Route>> DownloadLineSearchResultsAsync(string query)
            => GetRequestAsync<List<Models.Route>>("schedules/lines/" + Uri.EscapeDataString(query));

        /// <summary>
        /// The time goes in with TimeSpan's default format, such as 14:30:00 for fourteen and a
        /// half hours, and the date as yyyy-MM-dd. These JSON variants return the body unparsed, or
        /// null on failure.
        /// </summary>
        public static Task<string> DownloadDeparturesJsonAsync(Models.StopGroup stop, TimeSpan time, DateTime date, int count)
            => GetRequestAsync($"schedules/departures/{stop.CIS}/{time}/{date.ToString("yyyy-MM-dd")}/{count}");

        public static Task<string> DownloadArrivalsJsonAsync(Models.StopGroup stop, TimeSpan time, DateTime date, int count)
            => GetRequestAsync($"schedules/arrivals/{stop.CIS}/{time}/{date.ToString("yyyy-MM-dd")}/{count}");

        public static Task<string> DownloadConnectionsJsonAsync(Models.StopGroup from, Models.StopGroup to, TimeSpan time, DateTime date, int count)
            => GetRequestAsync($"schedules/connections/{from.CIS}/{to.CIS}/{time}/{date.ToString("yyyy-MM-dd")}/{count}");

        public static async Task<List<TripWithStop>> DownloadDeparturesAsync(Models.StopGroup stop, TimeSpan time, DateTime date, int count)
        {
            // A failed download becomes the JSON literal "null", which gives null, as
            // GetRequestAsync<T> does.
            return JsonConvert.DeserializeObject<List<TripWithStop>>
                (await DownloadDeparturesJsonAsync(stop, time, date, count) ?? "null");
        }

        public static Task<Models.Trip> DownloadTripAsync(string id)
            => GetRequestAsync<Models.Trip>("schedules/trips/" + id);

        /// <summary>
        /// Json.NET fills the IEnumerable target with a list; the result is null when the request
        /// or parsing fails.
        /// </summary>
        public static Task<IEnumerable<Models.Shape>> DownloadTripShapesAsync(Models.Trip trip)
            => GetRequestAsync<IEnumerable<Models.Shape>>("schedules/trips/" + trip.Id + "/shapes");

        /// <summary>
        /// Builds the path from the route id, the connection string and the service date, and
        /// returns the raw body or null.
        /// </summary>
        public static Task<string> DownloadTripJsonAsync(Models.Route route, string connection, DateTime date)
            => GetRequestAsync("schedules/trips/" + route.Id + "/" + connection + "/" + date.ToString("yyyy-MM-dd"));

        public static Task<List<IncompleteTripWithStop>> DownloadNearestTripsAsync(Location location, int count)
            => GetRequestAsync<List<IncompleteTripWithStop>>($"schedules/trips/nearest/{location.Latitude.ToString(CultureInfo.InvariantCulture)}/{location.Longitude.ToString(CultureInfo.InvariantCulture)}/{count}");

        /// <summary>
        /// The download gives null on failure, with simulation on or off.
        /// </summary>
        public static async Task<List<Models.TransportDistruption>> DownloadAllDisruptionsAsync(bool simulationEnabled = false)
        {
            var disruptions = await GetRequestAsync<List<Models.TransportDistruption>>("disruptions");

            // Simulation only extends a successful download; a null result stays null, so the
            // sample entry never masks a failed request.
            if (simulationEnabled && disruptions != null)
            {
                disruptions.Add(SimulatedDisruption);
                // Re-sorts after the append so the sample takes its place by LikesBalance in
                // ascending order, lowest first. List.Sort is not stable, so entries with equal
                // balances may swap places.
                disruptions.Sort((e, f) => e.LikesBalance.CompareTo(f.LikesBalance));
            }

            return disruptions;
        }

        public static async Task<List<Models.TransportDistruption>> DownloadDisruptionsForTripAsync(Models.Trip trip, bool simulationEnabled = false)
        {
            var disruptions = await GetRequestAsync<List<Models.TransportDistruption>>("disruptions/trip/" + trip.Id);

            // The sample is added only when the trip's route equals one of its two affected
            // routes, as decided by Route.Equals. Each read of SimulatedDisruption builds a new
            // object, so the instance tested here is not the one added below.
            if (simulationEnabled && disruptions != null && SimulatedDisruption.AffectedRoutes.Any(r => r.Equals(trip.Route)))
            {
                disruptions.Add(SimulatedDisruption);
                disruptions.Sort((e, f) => e.LikesBalance.CompareTo(f.LikesBalance));
            }

            return disruptions;
        }

        /// <summary>
        /// Being expression-bodied, every read creates a fresh disruption whose times are computed
        /// from today's date and the current clock, with nothing cached between callers. Its routes
        /// carry ShortName 317 and 321, two of the three routes that DownloadDelayForTrip also
        /// simulates.
        /// </summary>
        private static Models.TransportDistruption SimulatedDisruption => new Models.TransportDistruption()
        {
            AffectedRoutes = new List<Models.Route>
            {
                new Models.Route { ShortName = "317", Id = "L317", LongName = "Praha,Smíchovské nádraží - Příbram,Archiv" },
                new Models.Route { ShortName = "321", Id = "L321", LongName = "Praha,Smíchovské nádraží - Mníšek p. Brdy,Stříbrná Lhota" }
            },

            AnnounceTime = DateTime.Today.AddHours(10).AddMinutes(22),
            Author = "tester",

            Comments = new SortedDictionary<long, Comment>
            {
                {
                    -1,
                    new Comment
                    {
                        Author = "Tester",
                        AuthorName = "Tester",
                        Text = "Už otevřeli jeden pruh",
                        Time = DateTime.Today.AddHours(10).AddMinutes(56),
                        likes = new HashSet<string> { "jou" }
                    }
                }
            },

            likes = new HashSet<string> { "muhehe", "uhuhahaha", "brekeke" },
            dislikes = new HashSet<string> { "kutululu" },

            LastCommentTime = DateTime.Today.AddHours(10).AddMinutes(56),
            LastDislikeTime = DateTime.Now.AddMinutes(-15),
            LastLikeTime = DateTime.Today.AddHours(11).AddMinutes(45),

            Latitude = 49.97417f,
            Longitude = 14.37877f,

            Location = "Praha-Zbraslav",
            Description = "Průjezd směr Praha uzavřen, kolona 2 km.",
            Type = Models.DisruptionType.Accident
        };

        /// <summary>
        /// Server data always wins. The simulation runs only when the delay request fails or
        /// returns null, simulation is on, and the route short name is 317, 318 or 321; in every
        /// other case the result is null.
        /// </summary>
        public static async Task<DelayInfo> DownloadDelayForTrip(Models.DateTrip trip, bool simulationEnabled = false, int simulatePositionBefore = 0)
        {
            if(await GetRequestAsync<DelayInfo>("delay/" + trip.Id + "/" + trip.ServiceDay.ToString("yyyy-MM-dd")) is DelayInfo loaded)
            {
                return loaded;
            }

            if (simulationEnabled)
            {
                if (trip.Route.ShortName == "317" || trip.Route.ShortName == "318" || trip.Route.ShortName == "321")
                {
                    // Any exception during simulation is swallowed and the method returns null.
                    // This covers a ConnectionId that int.Parse cannot read, a missing stop time,
                    // or an invalid range passed to Random.
                    try
                    {
                        // Seeding with the connection id makes the stops, delays and position
                        // repeat for the same connection on every call; only LastUpdated moves
                        // with the clock. timeDiff, between 0 and 5 minutes, ages LastUpdated.
                        var random = new Random(int.Parse(trip.ConnectionId));
                        var timeDiff = random.NextDouble() * 5;

                        // A limit of 0 means the vehicle stays before the named stop if the trip
                        // has it, or otherwise anywhere up to the terminus.
                        if (simulatePositionBefore == 0)
                        {
                            var placeBefore = trip.StopTimes.FirstOrDefault(sdt => sdt.Stop.AltIdosName == "Jíloviště,Cukrák");
                            simulatePositionBefore = placeBefore?.StopSequence ?? trip.Terminus.StopSequence;
                        }

                        // Drawing from 1 to 2N-1 and nulling values above N puts the vehicle at a
                        // stop about half the time. With N = 5, draws of 1 to 5 mean standing at
                        // that stop and draws of 6 to 9 mean being between stops.
                        int? currentStop = random.Next(1, simulatePositionBefore * 2);
                        currentStop = currentStop > simulatePositionBefore ? (int?)null : currentStop;
                        // currentStop - 1 is null when currentStop is null, so ?? draws a fresh
                        // value from 1 to N-1 only in the between-stops case; standing at stop 3
                        // gives lastStop 2.
                        var lastStop = currentStop - 1 ?? random.Next(1, simulatePositionBefore);

                        var delays = new Dictionary<int, TimeSpan>();

                        // Walks stops 1 up to the current or last stop. A stop is left out with
                        // chance 1/4 unless it is the current stop, which always gets an entry.
                        // Otherwise, half the time the delay grows by -1 to 9 minutes and half the
                        // time it carries over unchanged.
                        for (int i = 1; i <= (currentStop ?? lastStop); i++)
                        {
                            if (random.Next(0, 4) == 2 && i != currentStop)
                            {
                                continue;
                            }

                            if (random.Next(1, 3) == 2)
                            {
                                // GetValueOrDefault gives zero when stop i-1 was skipped, so a
                                // skipped stop restarts the running delay. For example, 3 minutes
                                // at stop 1, stop 2 skipped and +2 minutes at stop 3 gives 2
                                // minutes, not 5.
                                delays[i] = TimeSpan.FromMinutes(random.NextDouble() * 10 - 1) + delays.GetValueOrDefault(i - 1);
                            }
                            else
                            {
                                delays[i] = delays.GetValueOrDefault(i - 1);
                            }
                        }

                        double distance;

                        if (currentStop != null)
                        {
                            distance = trip.GetStopTimeBySequence((int)currentStop).ShapeDistanceTraveled;
                        }
                        else
                        {
                            // Between stops the vehicle is placed uniformly along the shape
                            // between the two stop times; with distances 1200 and 2000 and a draw
                            // of 0.25, the distance is 1400.
                            var before = trip.GetStopTimeBySequence(lastStop).ShapeDistanceTraveled;
                            var after = trip.GetStopTimeBySequence(lastStop + 1).ShapeDistanceTraveled;
                            distance = before + random.NextDouble() * (after - before);
                        }

                        // X of the returned position is used as latitude and Y as longitude.
                        var position = trip.GetPositionForDistance(distance);

                        // CurrentDelay is the last enumerated stop delay, or zero if none were
                        // recorded, plus a further -1 to 4 minutes.
                        return new DelayInfo
                        {
                            CurrentDelay = delays.Values.LastOrDefault() + TimeSpan.FromMinutes(random.NextDouble() * 5 - 1),
                            CurrentLatitude = position.X,
                            CurrentLongitude = position.Y,
                            CurrentExpectedTransit = trip.EstimateScheduledTransit(distance),
                            CurrentStop = currentStop,
                            DistanceTraveled = distance,
                            LastStop = lastStop,
                            TripId = trip.Id,
                            LastUpdated = DateTime.Now.AddMinutes(-timeDiff),
                            StopDelays = delays
                        };
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// A failed request becomes the text "null" and so default(T). Unlike
        /// GetRequestAsync&lt;T&gt;, though, a body that is not valid JSON for T throws to the
        /// caller, because nothing here catches it.
        /// </summary>
        private static async Task<T> PostRequestAsync<T>(string url, object content)
        {
            return JsonConvert.DeserializeObject<T>(await PostRequestAsync(url, content) ?? "null");
        }

        /// <summary>
        /// The content object is serialized to JSON and sent as UTF-8 with an application/json
        /// type. Failures and non-2xx statuses give null, as in the GET helper.
        /// </summary>
        private static async Task<string> PostRequestAsync(string url, object content)
        {
            try
            {
                var client = new HttpClient
                {
                    BaseAddress = new Uri(Settings.RestApiUrl),
                    Timeout = TimeSpan.FromSeconds(Settings.CommunicationTimeout)
                };

                HttpResponseMessage response = await client.PostAsync(url,
                    new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json"));

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch
            {
            }

            return null;
        }

        public static Task<Models.TransportDistruption> PostDisruptionAsync(Models.TransportDistruption e)
            => PostRequestAsync<Models.TransportDistruption>("disruptions", e);

        /// <summary>
        /// The instance id is serialized like any other content, so the body is a quoted JSON
        /// string. The updated disruption comes back, or null on failure.
        /// </summary>
        public static Task<Models.TransportDistruption> PostLikeAsync(Models.TransportDistruption e, string instanceId)
            => PostRequestAsync<Models.TransportDistruption>($"disruptions/{e.Id}/like", instanceId);
        public static Task<Models.TransportDistruption> PostDislikeAsync(Models.TransportDistruption e, string instanceId)
            => PostRequestAsync<Models.TransportDistruption>($"disruptions/{e.Id}/dislike", instanceId);

        public static Task<Models.TransportDistruption> PostCommentAsync(Models.TransportDistruption e, Comment c)
            => PostRequestAsync<Models.TransportDistruption>($"disruptions/{e.Id}/comments", c);

        /// <summary>
        /// These overloads take a Comment and target that comment's like and dislike paths rather
        /// than the disruption's own.
        /// </summary>
        public static Task<Models.TransportDistruption> PostLikeAsync(Models.TransportDistruption e, Comment c, string instanceId)
            => PostRequestAsync<Models.TransportDistruption>($"disruptions/{e.Id}/comments/{c.Id}/like", instanceId);

        public static Task<Models.TransportDistruption> PostDislikeAsync(Models.TransportDistruption e, Comment c, string instanceId)
            => PostRequestAsync<Models.TransportDistruption>($"disruptions/{e.Id}/comments/{c.Id}/dislike", instanceId);

        /// <summary>
        /// Uses the string helper, so the response body is read but never parsed, and failures pass
        /// silently.
        /// </summary>
        public static Task PostDelayAsync(DelayRecord delay)
            => PostRequestAsync("delay", delay);


        /// <summary>
        /// Handles nulls as PostRequestAsync&lt;T&gt; does: a failed request maps to default, and
        /// an unparsable body throws.
        /// </summary>
        private static async Task<T> DeleteRequestAsync<T>(string url)
        {
            return JsonConvert.DeserializeObject<T>(await DeleteRequestAsync(url) ?? "null");
        }

        /// <summary>
        /// Mirrors the GET helper with DELETE, returning the body on a 2xx status and null on any
        /// failure.
        /// </summary>
        private static async Task<string> DeleteRequestAsync(string url)
        {
            try
            {
                var client = new HttpClient
                {
                    BaseAddress = new Uri(Settings.RestApiUrl),
                    Timeout = TimeSpan.FromSeconds(Settings.CommunicationTimeout)
                };

                HttpResponseMessage response = await client.DeleteAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// A failed request gives false.
        /// </summary>
        public static async Task<bool> DeleteDisruptionAsync(Models.TransportDistruption e)
            => await DeleteRequestAsync<bool?>($"disruptions/{e.Id}") ?? false;
        /// <summary>
        /// Returns the disruption as the server sends it back after removing the comment, or null
        /// when the request fails.
        /// </summary>
        public static Task<Models.TransportDistruption> DeleteCommentAsync(Models.TransportDistruption e,
            Comment c) => DeleteRequestAsync<Models.TransportDistruption>($"disruptions/{e.Id}/comments/{c.Id}");
    }
}
