/*
 * Models stop data as StopGroup places that hold Stop platforms, and each Stop carries RoutePeek
 * summaries of the lines that serve it. StopTime parses one stop_times CSV row and links it to
 * Trip and Stop objects taken from lookup dictionaries. ToStopDateTime turns a StopTime into a
 * StopDateTime pinned to a calendar service day. When a StopDateTime is read through its StopTime
 * base, the base getters fall back to the derived values. Stops are equal by Id, groups by CIS,
 * and stop times by Trip plus StopSequence. Several name properties add or strip a "Municipality,"
 * prefix.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Schedules.Helpers;

namespace Schedules.Models
{
    /// <summary>
    /// Represents a stop in a stop group
    /// </summary>
    public class Stop : IIdentifiable
    {
        public string Id { get; set; }
        public List<string> GtfsIds { get; } = new List<string>();
        public string Platform { get; set; }
        public string AltIdosName { get; set; }
        public float Lat { get; set; }
        public float Lon { get; set; }
        /// <summary>
        /// Positive X grows right
        /// </summary>
        [JsonIgnore]
        public float JtskX { get; set; }
        /// <summary>
        /// Positive Y grows up
        /// </summary>
        [JsonIgnore]
        public float JtskY { get; set; }
        public string Zone { get; set; }
        public string WheelChairAccess { get; set; }
        public LinkedList<RoutePeek> Lines { get; set; }
        public StopGroup Group { get; set; }

        [JsonIgnore]
        public string InnerCityAltIdosName
        {
            get
            {
                // For Municipality "Praha", the name "Praha,Florenc" becomes "Florenc", because
                // the split takes everything after the first comma. A name without that prefix is
                // returned unchanged. Group and AltIdosName must be set.
                if (AltIdosName.StartsWith(Group.Municipality + ","))
                {
                    return AltIdosName.Split(new[] { ',' }, 2)[1];
                }
                return AltIdosName;
            }
        }

        /// <summary>
        /// "Florenc" to "Praha,Florenc" etc, 
        /// to be used when the stop is listed as a headsign.
        /// </summary>
        [JsonIgnore]
        public string HeadsignAltIdosName
        {
            get
            {
                // A name equal to the municipality itself stays as it is, so "Praha" never becomes
                // "Praha,Praha".
                if (AltIdosName == Group.Municipality || AltIdosName.StartsWith(Group.Municipality + ","))
                {
                    return AltIdosName;
                }
                return Group.Municipality + "," + AltIdosName;
            }
        }

        public double Distance(Stop s)
        {
            return Distance(this, s);
        }
        public double Distance(float lat, float lon)
        {
            return Helpers.Geo.Distance(Lat, Lon, lat, lon);
        }
        public Vector2 ToVector()
        {
            // X holds the latitude and Y the longitude, not the Jtsk coordinates.
            return new Vector2(Lat, Lon);
        }
        /// <summary>
        /// Equality depends only on Id. Any object that is not a Stop compares as unequal, because
        /// Id.Equals(null) is false.
        /// </summary>
        public override bool Equals(object obj) => Id.Equals((obj as Stop)?.Id);
        /// <summary>
        /// Stops with equal Ids get equal hashes, which keeps this consistent with Equals.
        /// </summary>
        public override int GetHashCode() => Id.GetHashCode() + GetType().GetHashCode();
        /// <summary>
        /// Lines must be non-null here.
        /// </summary>
        public override string ToString() => $"{AltIdosName} ({string.Join(',', Lines.Select(l => l.Name))})";

        public static double Distance(Stop s1, Stop s2)
        {
            return Helpers.Geo.Distance(s1.Lat, s1.Lon, s2.Lat, s2.Lon);
        }

        /// <summary>
        /// A short summary of one line serving a stop, used for display and for filtering in
        /// StopGroup.Directions.
        /// </summary>
        public class RoutePeek
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public string Type { get; set; }
            public bool IsNight { get; set; }
            public string Direction { get; set; }
            public string Direction2 { get; set; }

            public override string ToString()
            {
                return Name + " →" + Direction;
            }
        }
    }


    /// <summary>
    /// Object containing (uneccesary) information about a running StopTime
    /// </summary>
    public class StopDateTime : StopTime
    {
        /// <summary>
        /// These DateTime properties hide the TimeSpan ones in StopTime. The base getters return
        /// their TimeOfDay when the base fields were never set.
        /// </summary>
        public DateTime ArrivalTime { get; set; }
        public DateTime DepartureTime { get; set; }

        /// <remarks>
        /// Overwrites StopTime.Trip with a DateTrip
        /// </remarks>
        public new DateTrip Trip { get; set; }

        public override string ToString()
        {
            return $"{Stop.AltIdosName} ({ArrivalTime}-{DepartureTime}) | {Trip}";
        }

        /// <summary>
        /// The StopSequence comparison boxes a nullable int, so a non-StopDateTime argument gives
        /// false there.
        /// </summary>
        public override bool Equals(object obj) => Trip.Equals((obj as StopDateTime)?.Trip) && StopSequence.Equals((obj as StopDateTime)?.StopSequence);
        public override int GetHashCode() => Trip.GetHashCode() + StopSequence.GetHashCode() + GetType().GetHashCode();
    }

    /// <summary>
    /// Represents a geographical place with one or more connections
    /// </summary>
    /// <remarks>
    /// Based on the ZENVIREN and GTFS format
    /// </remarks>
    /// <example>
    /// Flora
    /// </example>
    public class StopGroup // GTFS: Stop
    {
        /// <summary>
        /// Used for search (+skips slower calculation of StopGroup.NameSearchField() every comparison)
        /// </summary>
        private string nameSearchHelper, idosNameSearchHelper, fullNameSearchHelper;
        /// <summary>
        /// These back the setters, which also refresh the matching search helper each time a name
        /// is assigned.
        /// </summary>
        private string _name, _idosName, _fullName;
        private List<Stop.RoutePeek> _lines;

        /// <example>
        /// Flora
        /// </example>
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                nameSearchHelper = value.ConvertSpecialAndUpperCharacters(true);
            }
        }
        /// <example>
        /// 5 107 001 (Praha 10)
        /// </example>
        public string DistrictCode { get; set; }
        /// <summary>
        /// Optional train flag
        /// </summary>
        public bool IsTrain { get; set; }
        /// <summary>
        /// GTFS: LocationType
        /// </summary>
        public int IdosCategory { get; set; }
        /// <summary>
        /// IDS JMK normalized name (GTFS stop_name)
        /// </summary>
        /// <example>
        /// FLORA
        /// </example>
        public string IdosName
        {
            get => _idosName;
            set
            {
                _idosName = value;
                idosNameSearchHelper = value.ConvertSpecialAndUpperCharacters(true);
            }
        }
        /// <example>
        /// Praha,Flora
        /// </example>
        public string FullName
        {
            get => _fullName;
            set
            {
                _fullName = value;
                fullNameSearchHelper = value.ConvertSpecialAndUpperCharacters(true);
            }
        }
        public string UniqueName { get; set; }
        public int Node { get; set; }
        /// <example>
        /// 475 043
        /// </example>
        public int CIS { get; set; }
        public float AvgLat { get; set; }
        public float AvgLon { get; set; }
        public string Municipality { get; set; }
        public LinkedList<Stop> Stops { get; set; }

        public List<Stop.RoutePeek> Lines
        {
            // Builds the list from all stops' lines on first read and caches it. While Stops is
            // null, the result is null and is not cached, so a later read retries. Once cached,
            // the list does not follow changes to Stops.
            get => _lines ?? (_lines = Stops?.SelectMany(s => s.Lines).ToList());
            set => _lines = value;
        }

        public override string ToString()
        {
            if (Stops != null)
            {
                // Shows FullName followed by the number of stops.
                return $"{FullName} ({Stops?.Count ?? 0} zastávek)";
            }
            return FullName;
        }

        [JsonIgnore]
        public string InnerCityName
        {
            get
            {
                if (Name.StartsWith(Municipality + ","))
                {
                    return Name.Split(new[] { ',' }, 2)[1];
                }
                return Name;
            }
        }

        [JsonIgnore]
        public string InnerCityFullName
        {
            get
            {
                if (FullName.StartsWith(Municipality + ","))
                {
                    // The slice drops the prefix and its comma: FullName "Praha,Flora" with
                    // Municipality "Praha" gives "Flora".
                    return FullName[(Municipality.Length + 1)..];
                }
                else
                {
                    // This check has no comma in it, so a Name that merely begins with the
                    // municipality text also lands here. Replace then removes every occurrence of
                    // that text, not only the leading one.
                    if (Name.StartsWith(Municipality))
                    {
                        if (FullName.Contains(','))
                        {
                            return FullName.Split(new[] { ',' }, 2)[1];
                        }
                        return Name.Replace(Municipality, "");
                    }
                    return FullName;
                }
            }
        }

        [JsonIgnore]
        public string Directions => string.Join(", ", (Lines?.Where(l => !l.IsNight && l.Type == "bus").Select(l => l.Direction) ?? Enumerable.Empty<string>()).ToHashSet().Take(5));

        [JsonIgnore]
        public string MunicipalityFullName
        {
            get
            {
                // Handles a Name with the municipality prefix whose FullName begins differently.
                // The text before FullName's first comma is taken, or the whole FullName if it has
                // no comma.
                if (!FullName.StartsWith(Municipality) && Name.StartsWith(Municipality + ","))
                {
                    return FullName.Split(new[] { ',' }, 2)[0];
                }
                if (Name != Municipality)
                {
                    return Municipality;
                }
                return FullName;
            }
        }

        public double Distance(StopGroup s)
        {
            return Distance(this, s);
        }
        public double Distance(double lat, double lon)
        {
            return Helpers.Geo.Distance(AvgLat, AvgLon, lat, lon);
        }
        public Vector2 ToVector()
        {
            return new Vector2(AvgLat, AvgLon);
        }
        public bool MatchesSearchQuery(string query)
        {
            // Plain ordinal Contains is used, so the query must already be converted the same way
            // as the helpers. All three names must have been set, or the corresponding helper is
            // null.
            return nameSearchHelper.Contains(query) || fullNameSearchHelper.Contains(query) || idosNameSearchHelper.Contains(query);
        }
        /// <summary>
        /// Groups are equal only by CIS. A non-StopGroup argument gives false because the boxed
        /// nullable is null.
        /// </summary>
        public override bool Equals(object obj) => CIS.Equals((obj as StopGroup)?.CIS);
        public override int GetHashCode() => CIS.GetHashCode() + GetType().GetHashCode();

        public static double Distance(StopGroup s1, StopGroup s2)
        {
            return Helpers.Geo.Distance(s1.AvgLat, s1.AvgLon, s2.AvgLat, s2.AvgLon);
        }
    }

    /// <summary>
    /// Contains heavy data from database.json
    /// (it is also used directly for large JSON serialization)
    /// </summary>
    public class StopsData
    {
        /// <example>
        /// 2019-09-20T10:18:47.3618463+02:00
        /// </example>
        public DateTime GeneratedAt { get; set; }
        public string DataFormatVersion { get; set; }
        /// <summary>
        /// Starts as an empty list, so ToString can count groups before any data is loaded.
        /// </summary>
        public LinkedList<StopGroup> StopGroups { get; set; } = new LinkedList<StopGroup>();

        public override string ToString()
        {
            return $"StopsData v{DataFormatVersion} {GeneratedAt} ({StopGroups.Count} groups)";
        }
    }

    /// <summary>
    /// Represents a scheduled (GTFS) departure/arrival
    /// </summary>
    public class StopTime
    {
        private Trip _trip;
        /// <summary>
        /// The times are nullable so that an unset value can defer to the StopDateTime subclass,
        /// whose initializer sets its own hiding properties instead of these fields.
        /// </summary>
        private TimeSpan? _arrivalTime;
        private TimeSpan? _departureTime;
        private string _via;

        /// <value>
        /// Contains the value of trip_id
        /// </value>
        public Trip Trip
        {
            // In a StopDateTime this field stays null, so the base getter returns the derived
            // DateTrip. That DateTrip is therefore usable as a Trip.
            get => _trip ?? (this as StopDateTime)?.Trip;
            set => _trip = value;
        }
        /// <value>
        /// Contains the value of arrival_time adjusted to the national time zone, GMT+1 (Central European Time), shifted at noon of the first service day
        /// </value>
        public TimeSpan ArrivalTime
        {
            get => _arrivalTime ?? (this as StopDateTime)?.ArrivalTime.TimeOfDay ?? default;
            set => _arrivalTime = value;
        }
        /// <value>
        /// Contains the value of departure_time adjusted to the national time zone, GMT+1 (Central European Time), shifted at noon of the first service day
        /// </value>
        public TimeSpan DepartureTime
        {
            get => _departureTime ?? (this as StopDateTime)?.DepartureTime.TimeOfDay ?? default;
            set => _departureTime = value;
        }
        /// <value>
        /// Contains the value of stop_id
        /// </value>
        public Stop Stop { get; set; }
        public int StopSequence { get; set; }
        /// <value>
        /// Contains the distancekm between the subsequent consecutive stops along the Trip
        /// </value>
        public double ShapeDistanceTraveled { get; set; }
        /// <value>
        /// List of stops the trip goes via
        /// </value>
        public string Via
        {
            // Computed on first read and cached. It takes the stop times after this one, drops the
            // last of them, and picks the three whose groups have the most lines. It then restores
            // trip order and joins their group names. For example, if #3–#8 follow, #8 is dropped;
            // if #6, #3 and #5 rank highest, the output lists #3, #5, #6. Ties keep their earlier
            // order because OrderByDescending is stable.
            get => _via ?? (_via = string.Join(", ", Trip.StopTimes
                    .Where(st => st.StopSequence > StopSequence)
                    .SkipLast(1)
                    .OrderByDescending(st => st.Stop.Group.Lines.Count)
                    .Take(3)
                    .OrderBy(st => st.StopSequence)
                    .Select(st => st.Stop.Group.Name)));
            set => _via = value;
        }

        public override string ToString()
        {
            return $"{Stop.AltIdosName} ({ArrivalTime}-{DepartureTime}) | #{StopSequence}/{Trip}";
        }

        [JsonIgnore]
        public bool? IsStart => Trip?.StopTimes != null ? Trip.StopTimes.FirstOrDefault() == this : (bool?)null;
        [JsonIgnore]
        public bool? IsTerminus => Trip?.StopTimes != null ? Trip.StopTimes.LastOrDefault() == this : (bool?)null;

        public static StopTime Deserialize(string csvLine, IDictionary<string, Trip> tripDict, IDictionary<string, Stop> stopDict)
        {
            var ln = csvLine.SplitCsv();
            // A row must have exactly nine columns. Column 0 is the trip id, 1 and 2 are the
            // arrival and departure times as h:m:s, 3 is the stop id, 4 is the sequence, and 8 is
            // the shape distance.
            if (ln.Length != 9)
            {
                throw new System.IO.InvalidDataException("Unknown stop time data found on the ZENVIREN data server");
            }

            // The indexer throws KeyNotFoundException when the trip id is unknown;
            // DeserializeIfTripExists returns null instead.
            return Deserialize(ln, tripDict[ln[0]], stopDict);
        }

        public static StopTime Deserialize(string[] line, Trip trip, IDictionary<string, Stop> stopDict)
        {
            var arr = line[1].Split(':');
            var dep = line[2].Split(':');

            // An unknown stop id leaves Stop null rather than throwing.
            stopDict.TryGetValue(line[3], out Stop stop);

            // Hours may go past 23 for service after midnight: "25:10:00" becomes a TimeSpan of 1
            // day 1:10. The distance is parsed with the invariant culture, so "1.25" is read with
            // a decimal point whatever the locale.
            return new StopTime
            {
                Stop = stop,
                Trip = trip,
                ArrivalTime = new TimeSpan(int.Parse(arr[0]), int.Parse(arr[1]), int.Parse(arr[2])),
                DepartureTime = new TimeSpan(int.Parse(dep[0]), int.Parse(dep[1]), int.Parse(dep[2])),
                StopSequence = int.Parse(line[4]),
                ShapeDistanceTraveled = float.Parse(line[8], System.Globalization.CultureInfo.InvariantCulture)
            };
        }

        public static StopTime DeserializeIfTripExists(string csvLine, IDictionary<string, Trip> tripDict, IDictionary<string, Stop> stopDict)
        {
            var ln = csvLine.SplitCsv();
            if (ln.Length != 9)
            {
                throw new System.IO.InvalidDataException("Unknown stop time data found on the ZENVIREN data server");
            }

            if (!tripDict.TryGetValue(ln[0], out Trip trip))
            {
                return null;
            }

            return Deserialize(ln, trip, stopDict);
        }

        public StopDateTime ToStopDateTime(DateTime serviceDay, DateTrip trip)
        {
            // Noon minus twelve hours is midnight of the service day in plain DateTime arithmetic,
            // and the offset is added to that. An arrival of 25:10 on day D therefore becomes
            // 01:10 on day D+1.
            var noon = new DateTime(serviceDay.Year, serviceDay.Month, serviceDay.Day, 12, 0, 0);
            var st = new StopDateTime
            {
                ArrivalTime = noon.AddHours(-12).Add(ArrivalTime),
                DepartureTime = noon.AddHours(-12).Add(DepartureTime),
                Stop = Stop,
                ShapeDistanceTraveled = ShapeDistanceTraveled,
                StopSequence = StopSequence,
                Trip = trip,
                _via = _via
            };

            return st;
        }

        /// <summary>
        /// Two stop times are equal when they share a Trip and a StopSequence.
        /// </summary>
        public override bool Equals(object obj) => Trip.Equals((obj as StopTime)?.Trip) && StopSequence.Equals((obj as StopTime)?.StopSequence);
        public override int GetHashCode() => Trip.GetHashCode() + StopSequence.GetHashCode() + GetType().GetHashCode();
    }

    static class StopTimeExtensions
    {
        public static string ToString24(this TimeSpan time)
        {
            // Hours are unpadded and minutes use two digits. Days are dropped, so a TimeSpan of 1
            // day 1:10 prints "1:10" and 7 hours 5 minutes prints "7:05".
            return $"{time.Hours}:{time.Minutes.ToString("D2")}";
        }
        public static string ToString24(this DateTime time)
        {
            return $"{time.Hour}:{time.Minute.ToString("D2")}";
        }
        /// <summary>
        /// Rounds to whole minutes with an explicit sign: 2.6 minutes gives "+3" and -4 minutes
        /// gives "-4". Zero falls in the first section and prints "+0".
        /// </summary>
        public static string ToDelayString(this TimeSpan time) => time.TotalMinutes.ToString("+0;-0");
    }
}
