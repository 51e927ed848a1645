/*
 * Pairs the boarding and alighting stop times of one trip; the derived members read trip, route
 * and stop count from these and are left out of JSON.
 */
using Newtonsoft.Json;
using Schedules.Helpers;

namespace Schedules.Models.Responses
{
    public class Connection
    {
        public StopDateTime From { get; set; }
        public StopDateTime To { get; set; }

        [JsonIgnore]
        public DateTrip IncompleteTrip => From.Trip;
        [JsonIgnore]
        public Route Route => From.Trip.Route;
        /// <summary>
        /// Number of stops ridden, e.g. boarding at sequence 3 and alighting at 7 gives 4.
        /// </summary>
        [JsonIgnore]
        public int StopCount => To.StopSequence - From.StopSequence;

        public override string ToString() => $"{From.Stop.AltIdosName} {From.DepartureTime.ToString24()} → {To.Stop.AltIdosName} {To.ArrivalTime.ToString24()} | {IncompleteTrip}";
    }
}
