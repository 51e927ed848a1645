/*
 * Carries one position report for a trip on a service day: place name and coordinates, which
 * DelayInfo reads.
 */
using System;

namespace Schedules.Models.Requests
{
    public class DelayRecord
    {
        public string TripId { get; set; }
        public DateTime ServiceDay { get; set; }
        public string InstanceId { get; set; }

        public string CurrentLocation { get; set; }

        public float Latitude { get; set; }
        public float Longitude { get; set; }
    }
}
