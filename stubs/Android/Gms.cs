// Stand-in for Google Play services: Android.Gms.Iid (instance id) and Android.Gms.Maps (a map
// that keeps its markers, polylines, camera and padding).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Gms.Iid
{
    public sealed class InstanceID : Java.Lang.Object
    {
        private InstanceID(string id) => Id = id;

        /// <summary>One random id per device, kept in its data folder.</summary>
        public static InstanceID GetInstance(Context context)
        {
            var prefs = context.Device.GetPreferences("com.google.android.gms.appid");
            var id = prefs.GetString("id", null);
            if (id == null)
            {
                var bytes = new byte[8];
                Random.Shared.NextBytes(bytes);
                id = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                prefs.Edit().PutString("id", id).Commit();
            }
            return new InstanceID(id);
        }

        public string Id { get; }
    }
}

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public sealed class MapsInitializer
    {
        public static int Initialize(Context context) => 0;
    }

    public sealed class GoogleMap : Java.Lang.Object
    {
        private readonly Context context;
        private bool myLocationEnabled;
        internal readonly List<Marker> Markers = new List<Marker>();
        internal readonly List<Polyline> Polylines = new List<Polyline>();
        internal CameraUpdate Camera;
        internal int[] Padding = new int[4];

        internal GoogleMap(Context context) => this.context = context;

        /// <summary>As the real map: turning it on without the location permission throws.</summary>
        public bool MyLocationEnabled
        {
            get => myLocationEnabled;
            set
            {
                // Only the fine location permission is checked here, so a device with coarse
                // location alone throws, though the real map accepts either, as the message says.
                if (value && context.Device.CheckPermission(Manifest.Permission.AccessFineLocation) != Permission.Granted)
                    throw new System.Security.SecurityException("my location requires permission ACCESS_FINE_LOCATION or ACCESS_COARSE_LOCATION");
                myLocationEnabled = value;
            }
        }

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(options);
            Markers.Add(marker);
            return marker;
        }

        public Polyline AddPolyline(PolylineOptions options)
        {
            var polyline = new Polyline(options.Points);
            Polylines.Add(polyline);
            return polyline;
        }

        public void MoveCamera(CameraUpdate update) => Camera = update;
        public void SetPadding(int left, int top, int right, int bottom) => Padding = new[] { left, top, right, bottom };

        /// <summary>OnMapReady is called on the UI thread, after the current message.</summary>
        internal void GetMapAsync(IOnMapReadyCallback callback) => context.Device.Looper.Post(() => callback.OnMapReady(this));
    }

    public class MapView : FrameLayout
    {
        internal GoogleMap Map;

        public MapView(Context context) : base(context) => Map = new GoogleMap(context);

        /// <summary>
        /// Empty in this stub: the map is made in the constructor, whereas a real MapView needs
        /// OnCreate and the other lifecycle calls forwarded to it before it shows a map.
        /// </summary>
        public void OnCreate(Bundle savedInstanceState)
        {
        }

        public void OnResume()
        {
        }

        public void GetMapAsync(IOnMapReadyCallback callback) => Map.GetMapAsync(callback);
    }

    public class SupportMapFragment : Support.V4.App.Fragment
    {
        private GoogleMap map;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = new MapView(inflater.Context);
            if (map != null)
                view.Map = map;
            map = view.Map;
            return view;
        }

        public void GetMapAsync(IOnMapReadyCallback callback) => (map ??= new GoogleMap(Activity)).GetMapAsync(callback);
    }

    public sealed class CameraUpdate : Java.Lang.Object
    {
        internal LatLng Target;
        internal float Zoom;
        internal LatLngBounds Bounds;
        internal int BoundsPadding;
    }

    public sealed class CameraUpdateFactory
    {
        public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom) => new CameraUpdate { Target = latLng, Zoom = zoom };
        /// <summary>
        /// No size check in this stub, unlike the real map, which throws when a bounds update is
        /// applied before the map has been laid out.
        /// </summary>
        public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) => new CameraUpdate { Bounds = bounds, BoundsPadding = padding };
    }
}

namespace Android.Gms.Maps.Model
{
    public sealed class LatLng : Java.Lang.Object
    {
        internal readonly double Latitude, Longitude;

        public LatLng(double latitude, double longitude)
        {
            // Stored as given, whereas the real LatLng clamps latitude to -90..90 and wraps
            // longitude into -180..180.
            Latitude = latitude;
            Longitude = longitude;
        }

        public override string ToString() => FormattableString.Invariant($"{Latitude:0.00000},{Longitude:0.00000}");
    }

    public sealed class LatLngBounds : Java.Lang.Object
    {
        internal readonly LatLng Southwest, Northeast;

        public LatLngBounds(LatLng southwest, LatLng northeast)
        {
            Southwest = southwest;
            Northeast = northeast;
        }
    }

    public sealed class BitmapDescriptor : Java.Lang.Object
    {
        internal readonly float Hue;
        internal BitmapDescriptor(float hue) => Hue = hue;
    }

    public sealed class BitmapDescriptorFactory
    {
        public const float HueAzure = 210f;
        public static BitmapDescriptor DefaultMarker(float hue) => new BitmapDescriptor(hue);
    }

    public sealed class MarkerOptions : Java.Lang.Object
    {
        internal LatLng Position;
        internal string Title, Snippet;
        internal BitmapDescriptor Icon;

        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetSnippet(string snippet) { Snippet = snippet; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
    }

    public sealed class Marker : Java.Lang.Object
    {
        internal readonly LatLng Position;
        internal readonly string Title, Snippet;

        internal Marker(MarkerOptions options)
        {
            Position = options.Position;
            Title = options.Title;
            Snippet = options.Snippet;
        }
    }

    public sealed class PolylineOptions : Java.Lang.Object
    {
        internal readonly List<LatLng> Points = new List<LatLng>();

        public PolylineOptions Add(LatLng point)
        {
            Points.Add(point);
            return this;
        }
    }

    public sealed class Polyline : Java.Lang.Object
    {
        internal readonly IList<LatLng> Points;
        internal Polyline(List<LatLng> points) => Points = points.AsReadOnly();
    }
}
