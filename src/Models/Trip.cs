/*
 * Models a timetable trip with its route, calendar, shape points and stop times, built from CSV
 * lines by Deserialize. Stop times are resolved lazily from the shared collection passed in at
 * load time and cached. The geometry methods turn coordinates into a point on the shape, a point
 * into distance traveled, and a distance back into a point. ToDateTrip binds the trip to a service
 * day the calendar allows.
 */
using Android.Locations;
using Newtonsoft.Json;
using Schedules.Helpers;
using Schedules.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace Schedules.Models
{
    public class Trip : IIdentifiable
    {
        public Route Route { get; set; }
        public Calendar Service { get; set; }

        public string Id { get; set; }
        public string Headsign { get; set; }
        public bool DirectionId { get; set; }
        public string BlockId { get; set; }
        public string ShapeId { get; set; }

        public List<Shape> Shapes { get; set; }

        private List<StopTime> _stopTimes;
        public List<StopTime> StopTimes
        {
            // When a shared stop-time collection exists, this keeps the ones belonging to this
            // trip, sorted by sequence. ToList never returns null, so the DateTrip fallback is
            // used only when that collection is null. A null result is not cached and is
            // recomputed on each read.
            get => _stopTimes ?? (_stopTimes = allStopTimes?.Where(st => st.Trip == this).OrderBy(st => st.StopSequence).ToList() ??
                    ((this as DateTrip)?.StopTimes != null ? new List<StopTime>((this as DateTrip)?.StopTimes) : null));
            set => _stopTimes = value;
        }
        IEnumerable<StopTime> allStopTimes;

        [JsonIgnore]
        public StopTime Start => StopTimes?.First() ?? (this as DateTrip)?.Start;
        [JsonIgnore]
        public StopTime Terminus => StopTimes?.Last() ?? (this as DateTrip)?.Terminus;
        /// <summary>
        /// Counts the calendar days the ride spans from the Days parts of its times, e.g. departure
        /// 23:50 (Days 0) and arrival 24:30 (Days 1) give 2.
        /// </summary>
        [JsonIgnore]
        public int RideDaysCount => Terminus.ArrivalTime.Days - Start.DepartureTime.Days + 1;
        [JsonIgnore]
        public string ConnectionId => Id.Split('_')[1];

        [JsonIgnore]
        public string City
        {
            get
            {
                if (!IsCityTransport) return null;
                return Start.Stop.Group.Municipality;
            }
        }

        [JsonIgnore]
        public string CityFullName
        {
            get
            {
                if (!IsCityTransport) return null;
                return Start.Stop.Group.MunicipalityFullName;
            }
        }



        /// <summary>
        /// Cached after the first read. A trip counts as city transport when every stop's group has
        /// the same municipality as the start.
        /// </summary>
        bool? _isCityTransport;
        [JsonIgnore]
        public bool IsCityTransport => (_isCityTransport ?? (_isCityTransport = StopTimes.All(st => st.Stop.Group.Municipality == Start.Stop.Group.Municipality))).Value;


        /// <summary>
        /// Built once from the end stops unless set. The property is serialized, so a deserialized
        /// trip keeps its stored caption.
        /// </summary>
        string _caption;
        public string Caption
        {
            get => _caption ?? (_caption = IsCityTransport ? 
                Start.Stop.Group.InnerCityName + " → " + Terminus.Stop.Group.InnerCityName :
                Start.Stop.Group.Municipality + " → " + Terminus.Stop.Group.Municipality);
            set => _caption = value;
        }

        [JsonIgnore]
        public string AltIdosHeadsign => IsCityTransport ? Terminus.Stop.InnerCityAltIdosName : Terminus.Stop.HeadsignAltIdosName;


        /// <summary>
        /// Finds the shape point nearest the coordinates, then projects the position onto the
        /// segments before and after it. It returns the projection that lies on its segment, the
        /// nearer one if both do, and otherwise the point itself. Neighbors are found as
        /// Shapes[PtSequence - 2] and Shapes[PtSequence], so PtSequence must equal list index + 1.
        /// </summary>
        public Vector2 EstimatePositionOnRoute(float latitude, float longitude)
        {
            Vector2 position = new Vector2(latitude, longitude);
            Shape closest = Shapes.OrderBy(s => s.Distance(latitude, longitude)).First();
            Shape next = null;
            Shape previous = null;
            if (closest.PtSequence != 1) previous = Shapes[closest.PtSequence - 2];
            if (closest.PtSequence != Shapes.Count) next = Shapes[closest.PtSequence];

            Vector2 closestLocation = closest.ToVector();
            // A missing neighbor yields a MaxValue vector, which stands for no candidate on that
            // side.
            Vector2 nextClosest = next != null ? Geo.Project(next.ToVector() - closestLocation, position - closestLocation) + closestLocation : new Vector2(float.MaxValue, float.MaxValue);
            Vector2 previousClosest = previous != null ? Geo.Project(closestLocation - previous.ToVector(), position - closestLocation) + closestLocation : new Vector2(float.MaxValue, float.MaxValue);

            if (Geo.IsOnLineSegment(closest, next, nextClosest))
            {
                if (Geo.IsOnLineSegment(closest, previous, previousClosest))
                    return Extensions.Min(nextClosest, previousClosest, p => Geo.Distance(position, p));
                return nextClosest;
            }
            else if (Geo.IsOnLineSegment(closest, previous, previousClosest))
            {
                return previousClosest;
            }
            return closestLocation;
        }

        public double GetTraveledDistance(float estimatedLatitude, float estimatedLongitude) => GetTraveledDistance(new Vector2(estimatedLatitude, estimatedLongitude));
        /// <summary>
        /// Walks the segments in order and returns the first vertex that matches exactly, or start
        /// distance plus the geometric distance divided by 1000. Example: a segment starting at 2.5
        /// with the point 300 away gives 2.8. Throws ArgumentOutOfRangeException if the point lies
        /// on no segment.
        /// </summary>
        public double GetTraveledDistance(Vector2 estimatedPosition)
        {
            if (estimatedPosition == Shapes[0].ToVector()) return Shapes[0].DistTraveled;
            for (int i = 0; i < Shapes.Count - 1; i++)
            {
                Shape a = Shapes[i];
                Shape b = Shapes[i + 1];
                if (estimatedPosition == b.ToVector()) return b.DistTraveled;
                if (Geo.IsOnLineSegment(a, b, estimatedPosition)) return a.DistTraveled + Geo.Distance(a.ToVector(), estimatedPosition) / 1000;
            }
            throw new ArgumentOutOfRangeException("Parameter estimatedPosition is not located on the route of this trip.");
        }

        /// <summary>
        /// Interpolates linearly between the last shape point at or before the distance and the
        /// point after it. Example: points at 1.0 and 2.0 with distance 1.25 give ratio 0.25. An
        /// exact match returns that point, which also covers the final point, where there is no
        /// next one.
        /// </summary>
        public Vector2 GetPositionForDistance(double traveledDistance)
        {
            if (traveledDistance < 0 || traveledDistance > Terminus.ShapeDistanceTraveled) throw new ArgumentOutOfRangeException("Parameter traveledDistance is out of trip's range.");
            Shape closest = Shapes.Last(s => s.DistTraveled <= traveledDistance);
            if (closest.DistTraveled == traveledDistance) return closest.ToVector();
            Shape next = Shapes[closest.PtSequence];
            double ratio = (traveledDistance - closest.DistTraveled) / (next.DistTraveled - closest.DistTraveled);
            return closest.ToVector() + (next.ToVector() - closest.ToVector()) * (float)ratio;
        }


        /// <summary>
        /// Throws ArgumentException if the calendar excludes the day. The copy shares shapes and
        /// the stop-time source with this trip. _stopTimes is seeded from this trip and then
        /// replaced by stop times bound to the day and to the new trip.
        /// </summary>
        public DateTrip ToDateTrip(DateTime serviceDay)
        {
            if (!Service.Contains(serviceDay))
                throw new ArgumentException("Trip " + Id + " is not valid on " + serviceDay.ToShortDateString() + ".");
            DateTrip trip = new DateTrip()
            {
                allStopTimes = allStopTimes,
                BlockId = BlockId,
                DirectionId = DirectionId,
                Headsign = Headsign,
                Id = Id,
                Route = this.Route,
                Service = Service,
                ServiceDay = serviceDay,
                ShapeId = ShapeId,
                Shapes = Shapes,
                _isCityTransport = _isCityTransport,
                _stopTimes = StopTimes,
            };
            trip.StopTimes = StopTimes.ToStopDateTimes(serviceDay, trip).ToList();
            return trip;
        }
        
        public static Trip Deserialize(string csvLine, IDictionary<string, Route> routeDict, IDictionary<string, string[]> calDict, IDictionary<string, LinkedList<string[]>> shapeDict, IEnumerable<StopTime> stoptimes)
        {
            var line = csvLine.SplitCsv();
            // Requires exactly 12 CSV columns and throws InvalidDataException otherwise. An
            // unknown route ID throws from the dictionary lookup.
            if (line.Length != 12) throw new System.IO.InvalidDataException("Unknown trip data found on the PID data server");
            return Deserialize(line, routeDict[line[0]], calDict, shapeDict, stoptimes);
        }

        /// <summary>
        /// Columns used: 0 route, 1 service, 2 ID, 3 headsign, 5 direction ("1" is true), 6 block,
        /// 7 shape. Unknown service or shape IDs throw KeyNotFoundException.
        /// </summary>
        public static Trip Deserialize(string[] line, Route r, IDictionary<string, string[]> calDict, IDictionary<string, LinkedList<string[]>> shapeDict, IEnumerable<StopTime> stoptimes) => new Trip()
        {
            Route = r,
            Service = Calendar.Deserialize(calDict[line[1]]),
            Id = line[2],
            Headsign = line[3],
            DirectionId = line[5] == "1",
            BlockId = line[6],
            ShapeId = line[7],
            Shapes = shapeDict[line[7]].Select(s => Shape.Deserialize(s)).ToList(),
            allStopTimes = stoptimes
        };

        public static Trip DeserializeIfRouteExists(string csvLine, IDictionary<string, Route> routeDict, IDictionary<string, string[]> calDict, IDictionary<string, LinkedList<string[]>> shapeDict, IEnumerable<StopTime> stoptimes)
        {
            var line = csvLine.SplitCsv();
            if (line.Length != 12) throw new System.IO.InvalidDataException("Unknown trip data found on the PID data server");
            // Unlike Deserialize, an unknown route returns null instead of throwing.
            if (!routeDict.TryGetValue(line[0], out Route r)) return null;
            return Deserialize(line, r, calDict, shapeDict, stoptimes);
        }

        /// <summary>
        /// Equal when the IDs match; null or a non-Trip gives Id.Equals(null), which is false.
        /// </summary>
        public override bool Equals(object obj) => Id.Equals((obj as Trip)?.Id);
        public override int GetHashCode() => Id.GetHashCode() + GetType().GetHashCode();
        public override string ToString() => Id + " →" + Headsign;
    }
}
