/*
 * Models a service calendar read from ten-column CSV rows holding an id, seven day flags, and a
 * start and an end date. A row is either parsed at once with Deserialize(string), or first split
 * by PreDeserialize, which keys the raw fields by service id, and later turned into an object with
 * Deserialize(string[]). Contains and IsValid then say whether the service runs on a given day.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;

using Schedules.Helpers;

namespace Schedules.Models
{
    public class Calendar : IIdentifiable
    {
        public string ServiceId { get; set; }

        [JsonIgnore]
        public string Id { get { return ServiceId; } }

        /// <summary>
        /// Each day flag is derived from DaysOfWeek, so DaysOfWeek must be set before any flag is
        /// read. Only the set is serialized, not the flags.
        /// </summary>
        [JsonIgnore]
        public bool Monday { get { return DaysOfWeek.Contains(DayOfWeek.Monday); } }
        [JsonIgnore]
        public bool Tuesday { get { return DaysOfWeek.Contains(DayOfWeek.Tuesday); } }
        [JsonIgnore]
        public bool Wednesday { get { return DaysOfWeek.Contains(DayOfWeek.Wednesday); } }
        [JsonIgnore]
        public bool Thursday { get { return DaysOfWeek.Contains(DayOfWeek.Thursday); } }
        [JsonIgnore]
        public bool Friday { get { return DaysOfWeek.Contains(DayOfWeek.Friday); } }
        [JsonIgnore]
        public bool Saturday { get { return DaysOfWeek.Contains(DayOfWeek.Saturday); } }
        [JsonIgnore]
        public bool Sunday { get { return DaysOfWeek.Contains(DayOfWeek.Sunday); } }

        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public HashSet<DayOfWeek> DaysOfWeek { get; set; }

        /// <summary>
        /// Rows with any other number of fields throw InvalidDataException before any field is
        /// parsed.
        /// </summary>
        public static Calendar Deserialize(string csvLine)
        {
            var splitted = csvLine.SplitCsv();
            if (splitted.Length != 10)
                throw new InvalidDataException("Unknown calendar data found on the PID data server");
            return Deserialize(splitted);
        }

        /// <summary>
        /// Expects at least ten fields: 0 is the id, 1 to 7 are day flags from Monday to Sunday,
        /// and 8 and 9 are dates in yyyyMMdd form. ParseExact throws FormatException for any other
        /// date form.
        /// </summary>
        public static Calendar Deserialize(string[] line)
        {
            Calendar calendar = new Calendar
            {
                ServiceId = line[0],
                DaysOfWeek = new HashSet<DayOfWeek>(),
                StartDate = DateTime.ParseExact(line[8], "yyyyMMdd", CultureInfo.InvariantCulture),
                EndDate = DateTime.ParseExact(line[9], "yyyyMMdd", CultureInfo.InvariantCulture)
            };

            // Field i maps to DayOfWeek i, except field 7, which maps to 0, Sunday. For example,
            // flags 1,1,1,1,1,0,0 yield Monday to Friday. Only the exact text "1" sets a day.
            for (int i = 1; i <= 7; i++)
                if (line[i] == "1")
                    calendar.DaysOfWeek.Add((DayOfWeek)(i == 7 ? 0 : i));

            return calendar;
        }

        /// <summary>
        /// Both ends of the range are inclusive and the time of day is dropped, so any moment on
        /// EndDate still counts. StartDate and EndDate hold no time because they come from
        /// date-only parsing.
        /// </summary>
        public bool Contains(DateTime date) => IsValid(date) && DaysOfWeek.Contains(date.DayOfWeek);
        public bool IsValid(DateTime date) => date.Date >= StartDate && date.Date <= EndDate;

        /// <summary>
        /// Calendars match by service id alone, whatever their dates or days.
        /// </summary>
        public override bool Equals(object obj) => Id.Equals((obj as Calendar)?.Id);

        public override int GetHashCode() => Id.GetHashCode() + base.GetType().GetHashCode();

        public override string ToString()
            => $"{Id} ({StartDate.ToShortDateString()} - {EndDate.ToShortDateString()})";

        /// <summary>
        /// The returned array has the shape Deserialize(string[]) expects, so parsing can be
        /// deferred until a service id is needed.
        /// </summary>
        public static KeyValuePair<string, string[]> PreDeserialize(string csvLine)
        {
            var splitted = csvLine.SplitCsv();
            if (splitted.Length != 10)
                throw new InvalidDataException("Unknown calendar data found on the PID data server");
            return KeyValuePair.Create(splitted[0], splitted);
        }
    }
}
