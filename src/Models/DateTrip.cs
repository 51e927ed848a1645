/*
 * Represents one scheduled run of a trip on a concrete service day, with its stop times ordered
 * along the route. It can tell whether the run is under way at a given time, interpolate the
 * scheduled time at a distance along the shape, and look up stops by their 1-based sequence. Start
 * and Terminus read the first and last stop time, so StopTimes must not be empty.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Schedules.Models
{
    public class DateTrip : Trip
    {
        public DateTime ServiceDay { get; set; }
        public List<StopDateTime> StopTimes { get; set; }

        [JsonIgnore]
        public StopDateTime Start { get { return StopTimes.First(); } }
        [JsonIgnore]
        public StopDateTime Terminus { get { return StopTimes.Last(); } }

        public bool IsGoingNow(TimeSpan tolerance = default) => IsGoingAt(out _, default, tolerance);
        public bool IsGoingNow(out DateTime serviceDay, TimeSpan tolerance = default) => IsGoingAt(out serviceDay, default, tolerance);

        public bool IsGoingNow(TimeSpan toleranceBefore, TimeSpan toleranceAfter) => IsGoingAt(out _, default, toleranceBefore, toleranceAfter);
        public bool IsGoingNow(out DateTime serviceDay, TimeSpan toleranceBefore, TimeSpan toleranceAfter) => IsGoingAt(out serviceDay, default, toleranceBefore, toleranceAfter);

        public bool IsGoingAt(out DateTime serviceDay, DateTime time, TimeSpan tolerance = default) => IsGoingAt(out serviceDay, time, tolerance, tolerance);

        /// <summary>
        /// A default time means now. The result is true when time lies in the half-open window from
        /// Start.DepartureTime minus toleranceBefore up to Terminus.ArrivalTime plus
        /// toleranceAfter, and only when RideDaysCount is positive. serviceDay is always set to
        /// ServiceDay.
        /// </summary>
        public bool IsGoingAt(out DateTime serviceDay, DateTime time, TimeSpan toleranceBefore, TimeSpan toleranceAfter)
        {
            if (time == default)
                time = DateTime.Now;

            serviceDay = ServiceDay;

            for (var i = 0; i < RideDaysCount; i++)
                if (Start.DepartureTime - toleranceBefore <= time && time < Terminus.ArrivalTime + toleranceAfter)
                    return true;

            return false;
        }

        /// <summary>
        /// Finds the last stop at or before the distance, and a stop exactly at it gives its
        /// departure time. Otherwise it assumes constant speed to the next stop. For example,
        /// leaving 1000 at 10:00 and reaching 2000 at 10:02, a distance of 1500 gives 10:01.
        /// </summary>
        public DateTime EstimateScheduledTransit(double traveledDistance)
        {
            if (traveledDistance > Terminus.ShapeDistanceTraveled)
                throw new ArgumentOutOfRangeException("Parameter traveledDistance is larger than travel distance of this trip.");

            var prevStop = StopTimes.Last(st => st.ShapeDistanceTraveled <= traveledDistance);
            if (prevStop.ShapeDistanceTraveled == traveledDistance)
                return prevStop.DepartureTime;

            // StopSequence is 1-based, so indexing StopTimes by it yields the stop after prevStop.
            var nextStop = StopTimes[prevStop.StopSequence];

            var speed = (nextStop.ShapeDistanceTraveled - prevStop.ShapeDistanceTraveled) / (nextStop.ArrivalTime - prevStop.DepartureTime).Ticks;

            return prevStop.DepartureTime + new TimeSpan((long)((traveledDistance - prevStop.ShapeDistanceTraveled) / speed));
        }

        /// <summary>
        /// Returns null for a sequence outside 1..Count instead of throwing.
        /// </summary>
        public StopDateTime GetStopTimeBySequence(int stopSequence)
        {
            if (stopSequence <= StopTimes.Count && stopSequence >= 1)
                return StopTimes[stopSequence - 1];
            else
                return null;
        }

        /// <summary>
        /// Two runs are equal only when they have the same trip id and the same service day.
        /// </summary>
        public override bool Equals(object obj)
            => Id.Equals((obj as DateTrip)?.Id) && ServiceDay.Equals((obj as DateTrip)?.ServiceDay);

        public override int GetHashCode()
            => Id.GetHashCode() + ServiceDay.GetHashCode() + base.GetType().GetHashCode();
    }
}
