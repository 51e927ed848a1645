/*
 * Shows the trips and stop groups opened earlier, read from offline history, in the same layout
 * the nearest screen uses. Two background tasks each build one adapter and set it on the UI
 * thread; each hides its header when its list is empty and shows the empty view only if the other
 * list is already set and also empty. When recent stops exist, location updates go to the stops
 * adapter, and OnDetach removes them.
 */
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Schedules.Activities;
using Schedules.Adapters;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models.Responses;
using System;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using System.Threading.Tasks;
using Schedules.Models;

namespace Schedules.Fragments
{
	public class RecentFragment : Android.Support.V4.App.Fragment
	{
		RecyclerView buses, stops;
		TextView buses_header, stops_header;

		LocationManager locationManager;
		RecentNearestStopsAdapter stopsAdapter;
		View progress, progress_buses, progress_stops, empty;

		public MainActivity Activity => base.Activity as MainActivity;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView(inflater, container, savedInstanceState);

			var view = inflater.Inflate(Resource.Layout.nearest, container, false);
			Activity.SetSupportActionBar(view.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));

			buses = view.FindViewById<RecyclerView>(Resource.Id.recyclerView1);
			stops = view.FindViewById<RecyclerView>(Resource.Id.recyclerView2);
			buses_header = view.FindViewById<TextView>(Resource.Id.buses);
			stops_header = view.FindViewById<TextView>(Resource.Id.stops);

			progress = view.FindViewById(Resource.Id.progress);
			progress_buses = view.FindViewById(Resource.Id.progress_buses);
			progress_stops = view.FindViewById(Resource.Id.progress_stops);
			empty = view.FindViewById(Resource.Id.empty);

			// The lists come from local history, so pull-to-refresh is turned off.
			view.FindViewById<SwipeRefreshLayout>(Resource.Id.refresh).Enabled = false;

			buses_header.SetText(Resource.String.recent_trips);
			stops_header.SetText(Resource.String.recent_stops);

			Task.Run(() =>
			{
				var busesAdapter = new RecentNearestBusesAdapter(OfflineDataService.GetTripsHistory(Activity).ToArray());
				busesAdapter.ItemClick += (s, e) =>
				{
					progress.Visibility = ViewStates.Visible;
					StartActivity(new Intent(Activity, typeof(BusActivity)).PutExtra("trip", busesAdapter[e.Position]));
					progress.Visibility = ViewStates.Gone;
				};

				Activity?.RunOnUiThread(() =>
				{
					buses.SetAdapter(busesAdapter);

					if (busesAdapter.ItemCount == 0)
					{
						buses_header.Visibility = ViewStates.Gone;

						// If the stops adapter is not set yet, ?. yields null and null == 0 is
						// false, so the stops task decides later: with both lists empty and buses
						// first, nothing shows here, then the stops task sees buses' 0 and shows
						// the empty view.
						if (stops.GetAdapter()?.ItemCount == 0)
							empty.Visibility = ViewStates.Visible;
					}

					progress_buses.Visibility = ViewStates.Gone;
				});
			});

			locationManager = LocationManager.FromContext(Activity);

			Task.Run(() =>
			{
				stopsAdapter = new RecentNearestStopsAdapter(OfflineDataService.GetStopGroupsHistory(Activity).ToArray());
				stopsAdapter.ItemClick += (s, e) =>
				{
					StopActivity.Start(Activity, stopsAdapter[e.Position], progress);
				};

				Activity?.RunOnUiThread(() =>
				{
					stops.SetAdapter(stopsAdapter);

					if (stopsAdapter.ItemCount == 0)
					{
						stops_header.Visibility = ViewStates.Gone;

						if (buses.GetAdapter()?.ItemCount == 0)
							empty.Visibility = ViewStates.Visible;
					}
					else
					{
						var permissionFineLocation = ContextCompat.CheckSelfPermission(Activity, Android.Manifest.Permission.AccessFineLocation);
						if (permissionFineLocation == Permission.Granted)
						{
							// The stops adapter itself receives fixes, at most every 5000 ms after
							// 10 m of movement, and only when fine location is already granted.
							locationManager?.RequestLocationUpdates(5000, 10, new Criteria { HorizontalAccuracy = Accuracy.High }, stopsAdapter, null);
						}
					}

					progress_stops.Visibility = ViewStates.Gone;
				});
			});

			return view;
		}

		public override void OnDetach()
		{
			base.OnDetach();

			// stopsAdapter is set on a worker thread and is still null if the fragment detaches
			// before that task runs.
			if (stopsAdapter != null)
				locationManager?.RemoveUpdates(stopsAdapter);
		}
	}
}
