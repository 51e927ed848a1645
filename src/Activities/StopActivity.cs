/*
 * Shows the trips at one stop group as a list plus a map. The static Start method downloads the
 * upcoming departures, then opens this activity with the downloaded text and the stop in its
 * intent. OnCreate reads them back, fills the list, initialises the map after a short delay and
 * records the stop in history. Tapping a row downloads that trip, fixes it to its service day and
 * opens BusActivity. OnMapReady places markers for the stop group and centres the camera on its
 * average position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Support.Design.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Schedules.Adapters;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models;
using Schedules.Models.Responses;

namespace Schedules.Activities
{
    [Android.App.Activity(Label = "StopActivity", ParentActivity = typeof(MainActivity))]
    public class StopActivity : AppCompatActivity, IOnMapReadyCallback
    {
        /// <summary>
        /// Views looked up once in OnCreate and reused by the click handler and the map setup.
        /// </summary>
        private RecyclerView recycler;
        private MapView map;
        private View progress, nodepartures;

        /// <summary>
        /// Taken from the "stop" extra; the title, map markers and history update all use it.
        /// </summary>
        public StopGroup CurrentStop { get; private set; }

        /// <summary>
        /// True unless the intent carries "departures" as false; it picks subtitle 0 or 1 from
        /// timetable_types_humanized.
        /// </summary>
        public bool Departures { get; private set; }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_stop);
            recycler = FindViewById<RecyclerView>(Resource.Id.recycler);
            progress = FindViewById(Resource.Id.progress);
            map = FindViewById<MapView>(Resource.Id.map);
            nodepartures = FindViewById(Resource.Id.nodepartures);

            FindViewById<CollapsingToolbarLayout>(Resource.Id.collapsing);

            // Start stores the downloaded text under "stoptimes"; here it is read back as trips
            // and copied into an array for the adapter.
            var trips = this.Intent.GetExtra<IEnumerable<IncompleteTripWithStop>>("stoptimes").ToArray();
            CurrentStop = this.Intent.GetExtra<StopGroup>("stop");
            Departures = this.Intent.GetBooleanExtra("departures", true);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);

            // Null-conditional, so a missing stop leaves the title null.
            Title = CurrentStop?.FullName;
            SupportActionBar.Subtitle = Resources.GetStringArray(Resource.Array.timetable_types_humanized)[Departures ? 0 : 1];

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // MapView needs the activity lifecycle forwarded to it; calling OnResume right after
            // OnCreate lets the map draw.
            map.OnCreate(savedInstanceState);
            map.OnResume();
            // Map initialisation waits half a second on a background task, then returns to the UI
            // thread for MapsInitializer and GetMapAsync; any exception is swallowed so a map
            // failure leaves the list working.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500);
                    RunOnUiThread(() =>
                        {
                            MapsInitializer.Initialize(this);
                            map.GetMapAsync(this);
                        });
                }
                catch { }
            });

            var adapter = new GenericRecyclerAdapter<IncompleteTripWithStop>(trips, Resource.Layout.row_incomplete_trip, OnBindAdapterView);
            adapter.ItemClick += async (s, e) =>
            {
                try
                {
                    progress.Visibility = ViewStates.Visible;

                    // The row position from the click maps back to its item through the adapter
                    // indexer.
                    var trip = await OnlineDataService.DownloadTripAsync(adapter[e.Position].IncompleteTrip.Id);

                    // Ties the downloaded trip to the service day of the clicked row before it is
                    // passed on.
                    trip = trip.ToDateTrip(adapter[e.Position].IncompleteTrip.ServiceDay);

                    StartActivity(new Intent(this, typeof(BusActivity)).PutExtra("trip", trip));
                }
                catch
                {
                    // Any failure in the download or conversion shows an error dialog; the finally
                    // block hides the progress view on both paths.
                    new AlertDialog.Builder(this).SetMessage(Resource.String.error_loading_schedule).SetPositiveButton(Resource.String.ok, delegate { }).Show();
                }
                finally
                {
                    progress.Visibility = ViewStates.Gone;
                }
            };
            recycler.SetAdapter(adapter);

            // An empty trip array shows the no-departures view in place of the list.
            nodepartures.Visibility = adapter.ItemCount == 0 ? ViewStates.Visible : ViewStates.Gone;

            // Records this stop in offline history each time the activity is created.
            OfflineDataService.UpdateHistory(this, CurrentStop);
        }

        void OnBindAdapterView(RecyclerView.ViewHolder holder, IncompleteTripWithStop item)
        {
            holder.ItemView.FindViewById<TextView>(Resource.Id.route).Text = item.IncompleteTrip.Route.ShortName;
            holder.ItemView.FindViewById<TextView>(Resource.Id.direction).Text = item.IncompleteTrip.Headsign;
            holder.ItemView.FindViewById<TextView>(Resource.Id.time).Text = item.StopTime.DepartureTime.ToString24();
            holder.ItemView.FindViewById<TextView>(Resource.Id.via).Text = item.StopTime.Via;
        }

        public void OnMapReady(GoogleMap googleMap)
        {
            try
            {
                // Setting MyLocationEnabled throws a SecurityException without location
                // permission; the catch keeps the map working without the location dot.
                googleMap.MyLocationEnabled = true;
            }
            catch { }

            // When individual stops are known, each gets its own marker; otherwise one marker is
            // placed at the group's average position.
            if (CurrentStop.Stops != null)
            {
                foreach (var stop in CurrentStop.Stops)
                    googleMap.AddMarker(
                        new MarkerOptions()
                            .SetPosition(new LatLng(stop.Lat, stop.Lon))
                            .SetTitle(CurrentStop.FullName)
                            .SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueAzure)));
            }
            else
            {
                googleMap.AddMarker(
                    new MarkerOptions()
                        .SetPosition(new LatLng(CurrentStop.AvgLat, CurrentStop.AvgLon))
                        .SetTitle(CurrentStop.FullName)
                        .SetIcon(BitmapDescriptorFactory.DefaultMarker(BitmapDescriptorFactory.HueAzure)));
            }

            // The camera always centres on the average position at zoom 15, whichever marker
            // branch ran.
            googleMap.MoveCamera(
                CameraUpdateFactory.NewLatLngZoom(
                    new LatLng(CurrentStop.AvgLat, CurrentStop.AvgLon), 15));

            // Pushes the map's controls and centre down by 120 dp, converted to pixels.
            googleMap.SetPadding(0, 120f.DpToPx(), 0, 0);
        }

        /// <summary>
        /// Async void, so callers cannot await it; every failure is handled inside with a dialog,
        /// and the optional progress view is shown and hidden around the work.
        /// </summary>
        public static async void Start(Context context, StopGroup stop, View progressBar = null)
        {
            try
            {
                if (progressBar != null)
                    progressBar.Visibility = ViewStates.Visible;

                // The window starts one minute before the current time of day; at 14:30 it asks
                // for departures from 14:29 today.
                var trips = await OnlineDataService.DownloadDeparturesJsonAsync(stop, DateTime.Now.TimeOfDay.Subtract(TimeSpan.FromMinutes(1)), DateTime.Today, 15);

                // A null or empty response counts as a failure, so the error dialog appears
                // instead of an empty stop screen.
                if (string.IsNullOrEmpty(trips))
                    throw new Exception();

                context.StartActivity(new Intent(context, typeof(StopActivity)).PutExtra("stoptimes", trips).PutExtra("stop", stop));
            }
            catch
            {
                new AlertDialog.Builder(context).SetMessage(Resource.String.error_loading_schedule).SetPositiveButton(
                    Resource.String.ok, new EventHandler<DialogClickEventArgs>((a, b) => { })).SetCancelable(true).Show();
            }
            finally
            {
                if (progressBar != null)
                    progressBar.Visibility = ViewStates.Gone;
            }
        }
    }
}
