// Stand-in for Mono.Android: Android.Locations (the device's location manager fed by the phone's
// GPS fixes; a geocoder without a backend).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Emulator;
using Android.OS;
using Android.Runtime;

namespace Android.Locations
{
    /// <summary>
    /// Each GPS fix from the phone sets the manager's last known location. It is then passed, as a
    /// new Location, to every listener that has moved at least its minimum distance since its last
    /// delivered fix. Registering and reading need fine-location permission.
    /// </summary>
    public class Location : Java.Lang.Object
    {
        internal Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        /// <summary>Metres between two fixes.</summary>
        internal double DistanceTo(Location other)
        {
            // This uses the haversine formula on a sphere of radius 6371 km, whereas Android's
            // distanceTo uses the WGS84 ellipsoid, so the results differ slightly.
            double r = 6371000, toRad = Math.PI / 180;
            double dLat = (other.Latitude - Latitude) * toRad, dLon = (other.Longitude - Longitude) * toRad;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Latitude * toRad) * Math.Cos(other.Latitude * toRad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * r * Math.Asin(Math.Sqrt(a));
        }
    }

    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }

    public enum Accuracy
    {
        High = 3
    }

    public class Criteria : Java.Lang.Object
    {
        public Accuracy HorizontalAccuracy { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras);
    }

    /// <summary>The device's one location manager: its listeners get each GPS fix on the UI thread.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        private readonly Device device;
        private readonly List<(ILocationListener Listener, float MinDistance, Location Last)> listeners = new List<(ILocationListener, float, Location)>();
        private Location last;

        internal LocationManager(Device device) => this.device = device;

        public static LocationManager FromContext(Context context) => context.Device.LocationManager;

        private void CheckPermission()
        {
            if (device.CheckPermission(Manifest.Permission.AccessFineLocation) != Permission.Granted)
                throw new System.Security.SecurityException("\"gps\" location provider requires ACCESS_FINE_LOCATION permission.");
        }

        /// <summary>A listener registered again keeps one registration, with the new settings.</summary>
        public void RequestLocationUpdates(string provider, long minTime, float minDistance, ILocationListener listener)
        {
            // minTime and the provider name are ignored here, whereas Android throttles updates by
            // minTime and rejects an unknown provider.
            CheckPermission();
            lock (listeners)
            {
                listeners.RemoveAll(l => l.Listener == listener);
                listeners.Add((listener, minDistance, null));
            }
        }

        public void RequestLocationUpdates(long minTime, float minDistance, Criteria criteria, ILocationListener listener, Looper looper) => RequestLocationUpdates(GpsProvider, minTime, minDistance, listener);

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (listeners)
                listeners.RemoveAll(l => l.Listener == listener);
        }

        public Location GetLastKnownLocation(string provider)
        {
            CheckPermission();
            return last;
        }

        /// <summary>A GPS fix (on the UI thread): the last known location, and each listener it moved at least MinDistance for.</summary>
        internal void Fix(double latitude, double longitude)
        {
            last = new Location(latitude, longitude);
            List<(ILocationListener Listener, float MinDistance, Location Last)> targets;
            lock (listeners)
                targets = listeners.ToList();
            foreach (var target in targets)
            {
                if (target.Last != null && target.Last.DistanceTo(last) < target.MinDistance)
                    continue;
                lock (listeners)
                {
                    int index = listeners.FindIndex(l => l.Listener == target.Listener);
                    if (index < 0)
                        continue;
                    listeners[index] = (target.Listener, target.MinDistance, last);
                }
                try
                {
                    target.Listener.OnLocationChanged(new Location(latitude, longitude));
                }
                catch (Exception e)
                {
                    device.Crash(e);
                }
            }
        }
    }

    public class Address : Java.Lang.Object
    {
        public string Locality { get; set; }
        public string SubLocality { get; set; }
        public string Thoroughfare { get; set; }
    }

    /// <summary>There is no geocoding backend on the stand-in phone: no address is ever found.</summary>
    public sealed class Geocoder : Java.Lang.Object
    {
        public Geocoder(Context context)
        {
        }

        public IList<Address> GetFromLocation(double latitude, double longitude, int maxResults) => new List<Address>();
    }
}
