/*
 * Geographic and plane-vector helpers in which a Vector2 holds latitude in X and longitude in Y.
 * Distance uses the haversine formula and returns metres. The projection, box and segment tests
 * treat raw degrees as plane coordinates, and the Shape overloads convert through ToVector and
 * answer false for a null end.
 */
using Schedules.Models;
using System;
using System.Numerics;

namespace Schedules.Helpers
{
    public static class Geo
    {
        /// <summary>
        /// For one degree of latitude, dLat is 0.01745 rad, c comes out the same, and 6372.8 ×
        /// 0.01745 × 1000 gives about 111,227 m.
        /// </summary>
        public static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double R    = 6372.8; // Earth Radius in Kilometers
            double dLat = ToRadians(lat2 - lat1);
            double dLon = ToRadians(lon2 - lon1);
                            lat1 = ToRadians(lat1);
                            lat2 = ToRadians(lat2);

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Sin(dLon / 2) * Math.Sin(dLon / 2) * Math.Cos(lat1) * Math.Cos(lat2);
            double c = 2 * Math.Asin(Math.Sqrt(a));
            return R * c * 1000;
        }
        public static double ToRadians(double angle) => Math.PI * angle / 180.0;
        public static double Distance(Vector2 point1, Vector2 point2) => Distance(point1.X, point1.Y, point2.X, point2.Y);

        #region Vector math

        /// <summary>
        /// The unit vector's outer product with itself projects points onto the line through the
        /// origin along the vector. For vector (1,1) every entry is 0.5, and point (2,0) projects
        /// to (1,1).
        /// </summary>
        private static float[,] GetProjector(Vector2 vector)
        {
            vector = Vector2.Normalize(vector);
            return new float[,] { { vector.X * vector.X, vector.X * vector.Y },
                                  { vector.Y * vector.X, vector.Y * vector.Y } };
        }
        private static Vector2 Project(float[,] projector, Vector2 point) => new Vector2(projector[0, 0] * point.X + projector[0, 1] * point.Y,
                                                                                          projector[1, 0] * point.X + projector[1, 1] * point.Y);
        public static Vector2 Project(Vector2 vector, Vector2 point) => Project(GetProjector(vector), point);

        /// <summary>
        /// Inclusive box test; the corners may be given in either order.
        /// </summary>
        public static bool IsInRange(Vector2 corner1, Vector2 corner2, Vector2 point) => Math.Min(corner1.X, corner2.X) <= point.X && point.X <= Math.Max(corner1.X, corner2.X) &&
                                                                                          Math.Min(corner1.Y, corner2.Y) <= point.Y && point.Y <= Math.Max(corner1.Y, corner2.Y);
        public static bool IsInRange(Shape corner1, Shape corner2, Vector2 point) => corner1 == null || corner2 == null ? false : IsInRange(corner1.ToVector(), corner2.ToVector(), point);

        public static bool IsOnLineSegment(Vector2 segmentStart, Vector2 segmentEnd, Vector2 point)
        {
            // The point is on the segment when the segment's nearest point to it lies within the
            // rounding of float coordinates (about a metre): the ends and segments along a meridian
            // or a parallel count, collinear points beyond the ends do not.
            Vector2 segment = segmentEnd - segmentStart;
            // along places the nearest point on the segment, from 0 at its start to 1 at its end,
            // and a zero-length segment reduces to its start. From (0,0) to (0,2), point (0,3)
            // gives 6 / 4 = 1.5, clamped to 1, so the point is 1 away and fails.
            float along = segment == Vector2.Zero ? 0 : Math.Clamp(Vector2.Dot(point - segmentStart, segment) / segment.LengthSquared(), 0, 1);
            return Vector2.Distance(point, segmentStart + segment * along) <= 1e-5f;
        }
        public static bool IsOnLineSegment(Shape segmentStart, Shape segmentEnd, Vector2 point) => segmentStart == null || segmentEnd == null ? false : IsOnLineSegment(segmentStart.ToVector(), segmentEnd.ToVector(), point);
        #endregion
    }
}
