/*
 * Holds one route row from nine-column CSV data and splits its long name into the stop names it
 * lists. DeserializeIfBus is Deserialize with a filter on the fifth column: it returns null for
 * rows whose value there is not "3".
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Schedules.Helpers;

namespace Schedules.Models
{
    public class Route : IIdentifiable
    {
        public string Id { get; set; }

        public string ShortName { get; set; }
        public string LongName { get; set; }
        public string Color { get; set; }
        public string TextColor { get; set; }

        public bool IsNight { get; set; }

        private List<string> _stopsFromName;
        [JsonIgnore]
        public List<string> StopsFromName => _stopsFromName ?? (_stopsFromName = LongName.Split(" - ").ToList());
        [JsonIgnore]
        public string Start => StopsFromName.First();
        [JsonIgnore]
        public string Terminus => StopsFromName.Last();
        [JsonIgnore]
        public string Middle => StopsFromName.Count > 2 ? StopsFromName[StopsFromName.Count / 2] : null;

        /// <summary>
        /// Columns 1, 4 and 5 are not stored. IsNight is set only by the exact text "1" in column
        /// 8.
        /// </summary>
        public static Route Deserialize(string csvLine)
        {
            var splitted = csvLine.SplitCsv();
            if (splitted.Length != 9)
                throw new InvalidDataException("Unknown routes data found on the PID data server");
            return new Route
            {
                Id = splitted[0],
                ShortName = splitted[2],
                LongName = splitted[3],
                Color = splitted[6],
                TextColor = splitted[7],
                IsNight = splitted[8] == "1"
            };
        }

        public static Route DeserializeIfBus(string csvLine)
        {
            var splitted = csvLine.SplitCsv();
            if (splitted.Length != 9)
                throw new InvalidDataException("Unknown routes data found on the PID data server");
            if (splitted[4] != "3")
                return null;
            return new Route
            {
                Id = splitted[0],
                ShortName = splitted[2],
                LongName = splitted[3],
                Color = splitted[6],
                TextColor = splitted[7],
                IsNight = splitted[8] == "1"
            };
        }

        /// <summary>
        /// Routes match by Id alone.
        /// </summary>
        public override bool Equals(object obj) => Id.Equals((obj as Route)?.Id);

        public override int GetHashCode() => Id.GetHashCode() + base.GetType().GetHashCode();

        public override string ToString() => ShortName + " " + LongName;
    }
}
