/*
 * Collects position readings for one trip run and turns them into delays per stop. DelayRecords
 * holds the time a vehicle was seen at each distance along the shape, keyed also by a trip id.
 * EstimateStopDelays compares those readings with the schedule of Trip and averages the per-stop
 * results over all trip ids.
 */
using Schedules.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Schedules.Models
{
    public class DelayHolder
    {
        public DateTrip Trip { get; set; }
        public DateTime LastUpdated { get; set; }

        public string LastLocation { get; set; }
        public float LastLatitude { get; set; }
        public float LastLongitude { get; set; }

        /// <summary>
        /// A second reading at the same distance for the same trip id replaces the first.
        /// </summary>
        public Dictionary<(double Distance, string TripId), DateTime> DelayRecords { get; set; } = new Dictionary<(double, string), DateTime>();

        public DelayHolder(DateTrip trip)
            => Trip = trip;

        /// <summary>
        /// Records are grouped by trip id and sorted by distance, so before is the farthest reading
        /// not past a stop and after is the nearest reading past it. A default tuple stands for a
        /// missing side.
        /// </summary>
        public Dictionary<int, TimeSpan> EstimateStopDelays()
        {
            var recordsByTrip = new Dictionary<string, List<(double Distance, DateTime Time)>>(
                DelayRecords
                .GroupBy(p => p.Key.TripId)
                .Select(l => new KeyValuePair<string, List<(double Distance, DateTime Time)>>(
                    l.Key,
                    l.Select(p => (p.Key.Distance, p.Value))
                        .OrderBy(t => t.Distance)
                        .ToList())
                ));

            var rawDelays = new Dictionary<string, Dictionary<int, TimeSpan>>();

            foreach (var tripId in recordsByTrip.Keys)
            {
                var records = recordsByTrip[tripId];
                rawDelays[tripId] = new Dictionary<int, TimeSpan>();

                for (int i = 0; i < Trip.StopTimes.Count; i++)
                {
                    var stop = Trip.StopTimes[i];
                    var prevStop = i - 1 >= 0 ? Trip.StopTimes[i - 1] : null;
                    var nextStop = i + 1 < Trip.StopTimes.Count ? Trip.StopTimes[i + 1] : null;

                    var before = records.LastOrDefault(r => r.Distance <= stop.ShapeDistanceTraveled);
                    var after = records.FirstOrDefault(r => r.Distance > stop.ShapeDistanceTraveled);
                    // When one side is missing, the other side is used. When both are present, the
                    // one Extensions.Min picks by absolute distance from the stop is used.
                    var closest = (before.Distance == 0 && before.Time == default) || (after.Distance == 0 && after.Time == default) ? (before.Distance != 0 || before.Time != default ? before : after) : Extensions.Min(before, after, r => Math.Abs(r.Distance - stop.ShapeDistanceTraveled));
                    double closestDist = Math.Abs(closest.Distance - stop.ShapeDistanceTraveled);

                    // A reading close enough to the stop is timed against the schedule at its own
                    // distance. The looser OtherStopTolerance applies only when the trip is not
                    // city transport.
                    if (closestDist < Settings.CityStopTolerance || (!Trip.IsCityTransport && closestDist < Settings.OtherStopTolerance))
                    {
                        double distToNext = double.MaxValue;
                        double distToPrev = double.MaxValue;
                        if (nextStop != null)
                            distToNext = Math.Abs(closest.Distance - nextStop.ShapeDistanceTraveled);
                        if (prevStop != null)
                            distToPrev = Math.Abs(closest.Distance - prevStop.ShapeDistanceTraveled);

                        // The reading is kept only if it lies no nearer to the previous or next
                        // stop, so one position is not counted for two stops. A reading just past
                        // the terminus is timed as at the terminus.
                        if (Math.Min(distToNext, distToPrev) >= closestDist)
                            rawDelays[tripId][stop.StopSequence] = closest.Time - Trip.EstimateScheduledTransit(Math.Min(closest.Distance, Trip.Terminus.ShapeDistanceTraveled));
                    }
                    else if (!(before.Time == default && before.Distance == 0) && !(after.Time == default && after.Distance == 0))
                    {
                        // Otherwise the stop time is linearly interpolated between two readings,
                        // but only when both readings lie between the neighbouring stops. For the
                        // first or last stop the null neighbour makes the lifted comparison false,
                        // so those stops are never interpolated. For example, readings at 900 and
                        // 1100 taken forty seconds apart put a stop at 1000 twenty seconds after
                        // the first reading.
                        if (before.Distance > prevStop?.ShapeDistanceTraveled && after.Distance <= nextStop?.ShapeDistanceTraveled)
                        {
                            var speed = (after.Distance - before.Distance) / (after.Time - before.Time).Ticks;
                            rawDelays[tripId][stop.StopSequence] = before.Time + new TimeSpan((long)((stop.ShapeDistanceTraveled - before.Distance) / speed)) - stop.DepartureTime;
                        }
                    }
                }
            }

            // Delays from all trip ids are averaged by stop sequence. Stops with no estimate are
            // left out, and with no records the result is empty.
            return new Dictionary<int, TimeSpan>(
                rawDelays.Values.SelectMany(d => d)
                .GroupBy(p => p.Key)
                .Select(l => new KeyValuePair<int, TimeSpan>(
                    l.Key,
                    new TimeSpan((long)l.Average(p => p.Value.Ticks)))));
        }
    }
}
