/*
 * Shows one trip of a transit line on a Google map, using data passed in the starting intent.
 * OnCreate reads the trip, optional delay info and optional disruptions from the intent extras,
 * sets the title and subtitle, and then asks the map fragment for its map. The map is requested
 * only after these properties are set, because OnMapReady reads them. OnMapReady draws the route
 * shape as a polyline, adds a marker per stop, adds a vehicle-position marker and disruption
 * markers when that data exists, and fits the camera to the route.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Schedules.Helpers;
using Schedules.Models;
using Schedules.Models.Responses;

namespace Schedules.Activities
{
    [Activity(Label = "@string/bus_maplabel", ParentActivity = typeof(MainActivity))]
    public class MapActivity : AppCompatActivity, IOnMapReadyCallback
    {
        /// <summary>
        /// Set only in OnCreate from the intent extras "trip", "delay" and "disruptions"; DelayInfo
        /// and Disruptions may be null and are skipped on the map when they are.
        /// </summary>
        DateTrip Trip { get; set; }
        DelayInfo DelayInfo { get; set; }
        System.Collections.Generic.List<TransportDistruption> Disruptions { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_map);
            SetSupportActionBar(FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));

            Trip = Intent.GetExtra<DateTrip>("trip");
            DelayInfo = Intent.GetExtra<DelayInfo>("delay");
            Disruptions = Intent.GetExtra<System.Collections.Generic.List<Schedules.Models.TransportDistruption>>("disruptions");

            // Trip, its route, start and terminus are dereferenced here without checks, so the
            // "trip" extra must be present.
            Title = GetString(Resource.String.map_title_line, Trip.Route.ShortName);
            // Subtitle reads as the first departure time, the trip caption, then the final arrival
            // time.
            SupportActionBar.Subtitle = $"{Trip.Start.DepartureTime.ToString24()} {Trip.Caption} {Trip.Terminus.ArrivalTime.ToString24()}";
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            (SupportFragmentManager.FindFragmentById(Resource.Id.mapFragment) as SupportMapFragment).GetMapAsync(this);
        }

        public async void OnMapReady(GoogleMap googleMap)
        {
            try
            {
                // google map throws if thre's no location provider available 
                googleMap.MyLocationEnabled = true;
            }
            catch
            { }

            // Shape points are added in their stored order, so the polyline follows that sequence.
            var polyline = new PolylineOptions();
            foreach (var s in Trip.Shapes)
            {
                polyline.Add(new LatLng(s.PtLat, s.PtLon));
            }
            foreach (var st in Trip.StopTimes)
            {
                googleMap.AddMarker(new MarkerOptions()
                                    .SetPosition(new LatLng(st.Stop.Lat, st.Stop.Lon))
                                    .SetTitle(st.Stop.AltIdosName)
                                    .SetSnippet(st.DepartureTime.ToString24())
                                    .SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueAzure)));
            }
            googleMap.AddPolyline(polyline);
            if (DelayInfo != null)
            {
                try
                {
                    // The GPS fix is passed through EstimatePositionOnRoute, and the marker goes
                    // at the returned X/Y as latitude/longitude; if anything here throws, the map
                    // simply has no vehicle marker.
                    var estimate = Trip.EstimatePositionOnRoute(DelayInfo.CurrentLatitude, DelayInfo.CurrentLongitude);
                    // Snippet time is expected transit plus delay; delay uses the format "+0;-0",
                    // so 3.6 minutes shows "+4", zero shows "+0" and -2 shows "-2".
                    googleMap.AddMarker(new MarkerOptions()
                                        .SetPosition(new LatLng(estimate.X, estimate.Y))
                                        .SetTitle(GetString(Resource.String.gps_title))
                                        .SetSnippet($"{GetString(Resource.String.caption_estimated_time)}: {(DelayInfo.CurrentExpectedTransit + DelayInfo.CurrentDelay).ToString24()} {GetString(Resource.String.caption_delay)}: {DelayInfo.CurrentDelay.TotalMinutes.ToString("+0;-0")} min")
                                        .SetIcon(BitmapDescriptorFactory.DefaultMarker(66f)));
                }
                catch
                {

                }
            }
            if (Disruptions != null)
            {
                try
                {
                    // One failing disruption stops the loop, and later disruptions get no marker.
                    foreach (var d in Disruptions)
                    {
                        googleMap.AddMarker(new MarkerOptions()
                                            .SetPosition(new LatLng(d.Latitude, d.Longitude))
                                            .SetTitle(GetString(d.TypeResId))
                                            .SetSnippet(d.Description)
                                            .SetIcon(BitmapDescriptorFactory.DefaultMarker(36f)));
                    }
                }
                catch
                { }
            }

            // The box runs from the lowest latitude and longitude of the shape points to the
            // highest; Min and Max throw on an empty Shapes list.
            var bounds = new LatLngBounds(
                new LatLng(
                    Trip.Shapes.Min(s => s.PtLat),
                    Trip.Shapes.Min(s => s.PtLon)
                ),
                new LatLng(
                    Trip.Shapes.Max(s => s.PtLat),
                    Trip.Shapes.Max(s => s.PtLon)
                )
            );

            // The bounds update uses 50 dp of padding converted to pixels; on failure it is tried
            // once more after a delay, and if that also fails the camera is left where it is.
            try
            {
                googleMap.MoveCamera(CameraUpdateFactory.NewLatLngBounds(bounds, 50f.DpToPx()));
            }
            catch
            {
                await Task.Delay(500);//gotta wait for view to get get its dimentions
                try
                {
                    googleMap.MoveCamera(CameraUpdateFactory.NewLatLngBounds(bounds, 50f.DpToPx()));
                }
                catch
                { }
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The action bar's up arrow finishes this activity and returns to the previous screen.
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            else
                return base.OnOptionsItemSelected(item);
        }
    }
}
