/*
 * Ties a trip to one of its stops by sequence number; the incomplete form carries the trip and the
 * resolved stop time instead.
 */
using Newtonsoft.Json;

namespace Schedules.Models.Responses
{
    public class TripWithStop
    {
        public DateTrip Trip { get; set; }
        public int StopSequence { get; set; }
        [JsonIgnore]
        public StopDateTime StopTime => Trip.StopTimes[StopSequence - 1];

        public IncompleteTripWithStop ToIncompleteTripWithStop() => new IncompleteTripWithStop
        {
            IncompleteTrip = Trip,
            StopTime = StopTime
        };
    }

    public class IncompleteTripWithStop
    {
        public DateTrip IncompleteTrip { get; set; }
        public StopDateTime StopTime { get; set; }
    }
}
