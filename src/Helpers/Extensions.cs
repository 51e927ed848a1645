using Schedules.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Schedules.Helpers
{
    static class Extensions
    {
        /// <summary>
        /// Splits one line of a GTFS CSV file. A quoted field may hold commas, and a doubled quote
        /// inside it stands for one quote: a,"b, ""c""",d gives a | b, "c" | d.
        /// </summary>
        public static string[] SplitCsv(this string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < line.Length && line[i + 1] == '"') field.Append(line[++i]);
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
                else if (c != '\r' && c != '\n') field.Append(c);
            }
            fields.Add(field.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Removes diacritics ("Smíchovské nádraží" gives "Smichovske nadrazi") and, when
        /// lowerCase is set, lower-cases the result: the form that stop search compares.
        /// </summary>
        public static string ConvertSpecialAndUpperCharacters(this string s, bool lowerCase)
        {
            var plain = new string(s.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
                .Normalize(NormalizationForm.FormC);
            return lowerCase ? plain.ToLowerInvariant() : plain;
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items) action(item);
        }

        /// <summary>
        /// The item whose selected value is smaller; the first one on a tie.
        /// </summary>
        public static T Min<T, TComp>(T first, T second, Func<T, TComp> selector) where TComp : IComparable
            => selector(first).CompareTo(selector(second)) <= 0 ? first : second;

        public static void AddIfNotNull<T>(this ICollection<T> collection, T item)
        {
            if (item != null) collection.Add(item);
        }

        public static IEnumerable<StopDateTime> ToStopDateTimes(this IEnumerable<StopTime> stopTimes, DateTime serviceDay, DateTrip trip)
            => stopTimes.Select(st => st.ToStopDateTime(serviceDay, trip));
    }
}
