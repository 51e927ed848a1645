/*
 * Summarizes a vehicle's delay and position on its trip, either from a holder of accumulated
 * records or from a single position report. Both constructors turn the position into distance
 * traveled along the shape, look up the scheduled passing time for that distance, and take the
 * delay as the difference. They then pick the last stop passed and, if the vehicle is within
 * tolerance of that stop or the next one, the current stop.
 */
using Schedules.Helpers;
using Schedules.Models.Requests;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Schedules.Models.Responses
{
    public class DelayInfo
    {
        public string TripId { get; set; }
        public DateTime LastUpdated { get; set; }
        public DateTime CurrentExpectedTransit { get; set; }
        public TimeSpan CurrentDelay { get; set; }
        /// <summary>
        /// Delay per stop sequence. Only the single-report constructor fills in one entry here, for
        /// the current stop.
        /// </summary>
        public Dictionary<int, TimeSpan> StopDelays { get; set; } = new Dictionary<int, TimeSpan>();
        public int LastStop { get; set; }
        public int? CurrentStop { get; set; }
        public string CurrentLocation { get; set; }
        public float CurrentLatitude { get; set; }
        public float CurrentLongitude { get; set; }
        public double DistanceTraveled { get; set; }

        public DelayInfo() { }
        /// <summary>
        /// Builds the summary from the newest record of the holder, keyed by traveled distance. A
        /// vehicle past the terminus is timed as at the terminus, here and from a single report.
        /// </summary>
        public DelayInfo(DelayHolder holder)
        {
            TripId = holder.Trip.Id;
            StopDelays = holder.EstimateStopDelays();
            LastUpdated = holder.LastUpdated;
            // Clamped to the terminus distance so the schedule lookup stays in the trip's range.
            // The unclamped distance is still kept in DistanceTraveled.
            CurrentExpectedTransit = holder.Trip.EstimateScheduledTransit(Math.Min(holder.DelayRecords.Last().Key.Distance, holder.Trip.Terminus.ShapeDistanceTraveled));
            // Newest record's value minus the scheduled transit for its distance; positive means
            // late.
            CurrentDelay = holder.DelayRecords.Last().Value - CurrentExpectedTransit;
            CurrentLocation = holder.LastLocation;
            CurrentLatitude = holder.LastLatitude;
            CurrentLongitude = holder.LastLongitude;
            DistanceTraveled = holder.DelayRecords.Last().Key.Distance;
            // Last stop at or before the vehicle's distance; Last throws if the vehicle is before
            // every stop.
            LastStop = holder.Trip.StopTimes.Last(sdt => sdt.ShapeDistanceTraveled <= DistanceTraveled).StopSequence;
            double lastStopDistance = Math.Abs(holder.Trip.GetStopTimeBySequence(LastStop).ShapeDistanceTraveled - DistanceTraveled);
            // The terminus has no next stop, so MaxValue makes every next-stop check fail. Other
            // stops assume the next one has sequence LastStop + 1.
            double nextStopDistance = LastStop == holder.Trip.Terminus.StopSequence ? double.MaxValue : Math.Abs(holder.Trip.GetStopTimeBySequence(LastStop+1).ShapeDistanceTraveled - DistanceTraveled);
            // City tolerance applies to every trip; the other tolerance is tried only for trips
            // that are not city transport. Example: last stop 0.2 away and next 0.1 away, both
            // within tolerance: the nearer next stop becomes CurrentStop.
            if (lastStopDistance < Settings.CityStopTolerance || (!holder.Trip.IsCityTransport && lastStopDistance < Settings.OtherStopTolerance))
            {
                if (nextStopDistance < lastStopDistance)
                {
                    CurrentStop = LastStop + 1;
                } else
                {
                    CurrentStop = LastStop;
                }
            }
            else if (nextStopDistance < Settings.CityStopTolerance || (!holder.Trip.IsCityTransport && nextStopDistance < Settings.OtherStopTolerance))
            {
                CurrentStop = LastStop + 1;
            }
        }

        public DelayInfo(DelayRecord record, DateTrip trip)
        {
            // Throws ArgumentException when the record's trip ID differs from the trip's.
            if (record.TripId != trip.Id) throw new ArgumentException("Record contains ID of a different trip.");
            TripId = record.TripId;
            // The record carries no timestamp, so the time of building counts as the time of the
            // report, and the delay below is now minus the scheduled time.
            LastUpdated = DateTime.Now;
            // Snaps the reported coordinates onto the trip's shape first, since
            // GetTraveledDistance accepts only points lying on the route.
            DistanceTraveled = trip.GetTraveledDistance(trip.EstimatePositionOnRoute(record.Latitude, record.Longitude));
            CurrentExpectedTransit = trip.EstimateScheduledTransit(Math.Min(DistanceTraveled, trip.Terminus.ShapeDistanceTraveled));
            CurrentDelay = LastUpdated - CurrentExpectedTransit;
            CurrentLocation = record.CurrentLocation;
            CurrentLatitude = record.Latitude;
            CurrentLongitude = record.Longitude;
            LastStop = trip.StopTimes.Last(sdt => sdt.ShapeDistanceTraveled <= DistanceTraveled).StopSequence;
            double lastStopDistance = Math.Abs(trip.GetStopTimeBySequence(LastStop).ShapeDistanceTraveled - DistanceTraveled);
            double nextStopDistance = LastStop == trip.Terminus.StopSequence ? double.MaxValue : Math.Abs(trip.GetStopTimeBySequence(LastStop + 1).ShapeDistanceTraveled - DistanceTraveled);
            if (lastStopDistance < Settings.CityStopTolerance || (!trip.IsCityTransport && lastStopDistance < Settings.OtherStopTolerance))
            {
                if (nextStopDistance < lastStopDistance)
                {
                    CurrentStop = LastStop + 1;
                }
                else
                {
                    CurrentStop = LastStop;
                }
            }
            else if (nextStopDistance < Settings.CityStopTolerance || (!trip.IsCityTransport && nextStopDistance < Settings.OtherStopTolerance))
            {
                CurrentStop = LastStop + 1;
            }
            // Only the current stop gets a delay entry; without a current stop StopDelays stays
            // empty.
            if (CurrentStop.HasValue)
            {
                StopDelays[CurrentStop.Value] = CurrentDelay;
            }
        }
    }
}
