/*
 * Represents one point of a route shape polyline, parsed from five-column CSV rows: shape id,
 * latitude, longitude, point sequence and distance traveled. Rows can be parsed at once, or first
 * keyed by shape id through PreDeserialize. Many rows share one shape id, so those keys repeat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

using Schedules.Helpers;
using System.Globalization;

namespace Schedules.Models
{
    public class Shape
    {
        public string Id { get; set; }
        public float PtLat { get; set; }
        public float PtLon { get; set; }
        public int PtSequence { get; set; }
        public double DistTraveled { get; set; }

        /// <summary>
        /// Coordinates and distance are read with the invariant culture, so a dot is the decimal
        /// separator.
        /// </summary>
        public static Shape Deserialize(string[] line) => new Shape
        {
            Id = line[0],
            PtLat = float.Parse(line[1], CultureInfo.InvariantCulture),
            PtLon = float.Parse(line[2], CultureInfo.InvariantCulture),
            PtSequence = int.Parse(line[3]),
            DistTraveled = float.Parse(line[4], CultureInfo.InvariantCulture)
        };

        public static Shape Deserialize(string csvLine)
        {
            var splitted = csvLine.SplitCsv();
            if (splitted.Length != 5)
                throw new InvalidDataException("Unknown shape data found on the PID data server");
            return Deserialize(splitted);
        }

        public static KeyValuePair<string, string[]> PreDeserialize(string csvLine)
        {
            var splitted = csvLine.SplitCsv();
            if (splitted.Length != 5)
                throw new InvalidDataException("Unknown shape data found on the PID data server");
            return KeyValuePair.Create(splitted[0], splitted);
        }

        /// <summary>
        /// Both distance overloads come from Geo.Distance applied to the two coordinate pairs.
        /// </summary>
        public double Distance(Shape s) => Distance(this, s);
        public double Distance(float lat, float lon) => Geo.Distance(PtLat, PtLon, lat, lon);

        /// <summary>
        /// Latitude goes to X and longitude goes to Y.
        /// </summary>
        public Vector2 ToVector() => new Vector2(PtLat, PtLon);

        /// <summary>
        /// A point is identified by its shape id and sequence, not by its coordinates.
        /// </summary>
        public override bool Equals(object obj) => Id.Equals((obj as Shape)?.Id) && PtSequence.Equals((obj as Shape)?.PtSequence);

        public override int GetHashCode() => Id.GetHashCode() + PtSequence.GetHashCode() + base.GetType().GetHashCode();

        public override string ToString() => $"{Id}/{PtSequence} {DistTraveled}";

        public static double Distance(Shape s1, Shape s2) => Geo.Distance(s1.PtLat, s1.PtLon, s2.PtLat, s2.PtLon);
    }
}
