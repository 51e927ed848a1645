/*
 * Lists the trips and stop groups nearest to the device and refreshes them as location fixes
 * arrive. Updates are registered through OnAttach once a LocationManager exists and removed in
 * OnDetach, which also cancels any pass in flight. Each fix goes to OnLocationChanged, which
 * stores it and, unless a pass is running, downloads nearest stops and trips in two parallel
 * tasks, updating each adapter on the UI thread. The downloading and updateRequested flags make a
 * fix that arrives mid-pass cause one more pass rather than a second concurrent one. Tapping a
 * trip downloads its full schedule before opening it.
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
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Locations;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V4.Content;
using System.Threading.Tasks;
using Schedules.Models;
using Android;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Text;
using Android.Views.InputMethods;
using Android.Webkit;

namespace Schedules.Fragments
{
	public class NearestFragment : Android.Support.V4.App.Fragment, ILocationListener
	{
		RecyclerView buses, stops;

		LocationManager locationManager;
		RecentNearestBusesAdapter busesAdapter;
		RecentNearestStopsAdapter stopsAdapter;
		View progress, progress_buses, progress_stops;

		CancellationTokenSource locationChangedToken = new CancellationTokenSource();
		bool downloading, updateRequested;

		public MainActivity Activity => base.Activity as MainActivity;
		public Location CurrentLocation { get; private set; }

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView(inflater, container, savedInstanceState);

			var view = inflater.Inflate(Resource.Layout.nearest, container, false);
			Activity.SetSupportActionBar(view.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));

			view.FindViewById<TextView>(Resource.Id.buses).SetText(Resource.String.nearest_trips);
			view.FindViewById<TextView>(Resource.Id.stops).SetText(Resource.String.nearest_stops);

			buses = view.FindViewById<RecyclerView>(Resource.Id.recyclerView1);
			stops = view.FindViewById<RecyclerView>(Resource.Id.recyclerView2);

			progress = view.FindViewById(Resource.Id.progress);
			progress_buses = view.FindViewById(Resource.Id.progress_buses);
			progress_stops = view.FindViewById(Resource.Id.progress_stops);

			view.FindViewById<SwipeRefreshLayout>(Resource.Id.refresh).Refresh += (s, e) =>
			{
				// A swipe reruns the last fix; before the first fix this is null and the pass ends
				// in the bare catch.
				OnLocationChanged(CurrentLocation);
				(s as SwipeRefreshLayout).Refreshing = false;
			};

			// The cast selects the constructor overload; the list stays empty until a pass sets
			// ItemsWithStop.
			busesAdapter = new RecentNearestBusesAdapter((IncompleteTripWithStop[])null) { IsNearest = true };
			busesAdapter.ItemClick += async (s, e) =>
			{
				try
				{
					progress.Visibility = ViewStates.Visible;
					var trip = busesAdapter[e.Position];
					// The list item holds only part of the trip, so the full trip is fetched and
					// bound to the item's service day before the bus screen opens.
					trip = (await OnlineDataService.DownloadTripAsync(trip.Id)).ToDateTrip(trip.ServiceDay);
					StartActivity(new Intent(Activity, typeof(BusActivity)).PutExtra("trip", trip));
				}
				catch
				{
					new AlertDialog.Builder(Activity).SetMessage(Resource.String.error_loading_schedule).SetPositiveButton(Resource.String.ok, delegate { }).Show();
				}
				finally
				{
					progress.Visibility = ViewStates.Gone;
				}
			};
			buses.SetAdapter(busesAdapter);

			stopsAdapter = new RecentNearestStopsAdapter(new StopGroup[0]);
			stopsAdapter.ItemClick += (s, e) =>
			{
				StopActivity.Start(Activity, stopsAdapter[e.Position], progress);
			};

			stops.SetAdapter(stopsAdapter);

			locationManager = LocationManager.FromContext(Activity);
			// The framework calls OnAttach before OnCreateView, while locationManager is still
			// null and the request is skipped, so it is called again here once the manager exists.
			OnAttach(Activity);

			return view;
		}

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);

			var permissionFineLocation = ContextCompat.CheckSelfPermission(Activity, Manifest.Permission.AccessFineLocation);
			if (permissionFineLocation == Permission.Granted)
			{
				// Fixes arrive at most every 3000 ms and only after 50 m of movement, and only if
				// fine location was already granted; nothing here asks for it.
				locationManager?.RequestLocationUpdates(3000, 50, new Criteria { HorizontalAccuracy = Accuracy.High }, this, null);
			}
		}

		public override void OnDetach()
		{
			base.OnDetach();

			locationManager?.RemoveUpdates(this);

			updateRequested = false;
			// Cancelling ends a running pass at its next check, and every later call stops at the
			// first check in the loop, because the source is replaced only after that check
			// passes.
			locationChangedToken.Cancel();
		}

		public async void OnLocationChanged(Location location)
		{
			CurrentLocation = location;
			updateRequested = true;

			// A fix during a pass only sets updateRequested; the running loop sees it and goes
			// round once more.
			if (downloading)
				return;

			do
			{
				try
				{
					updateRequested = false;

					List<StopGroup> stops = null;
					IEnumerable<IncompleteTripWithStop> buses = null;

					locationChangedToken.Token.ThrowIfCancellationRequested();
					locationChangedToken = new CancellationTokenSource();

					downloading = true;

					// While the stops section still shows its own spinner, the shared spinner
					// stays hidden.
					if (progress_stops.Visibility != ViewStates.Visible)
						progress.Visibility = ViewStates.Visible;

					var stopsTask = Task.Run(async () =>
					{
						stops = await OnlineDataService.DownloadNearestStopGroupsAsync(location, 5);
						// The field is read again after the download, so a cancel from OnDetach
						// keeps the result out of the UI.
						locationChangedToken.Token.ThrowIfCancellationRequested();

						Activity.RunOnUiThread(() =>
						{
							if (stops != null)
								this.stopsAdapter.Items = stops.ToArray();

							this.stopsAdapter.OnLocationChanged(location);

							progress_stops.Visibility = ViewStates.Gone;
						});
					}, locationChangedToken.Token);

					var busesTask = Task.Run(async () =>
					{
						buses = await OnlineDataService.DownloadNearestTripsAsync(location, 5);
						locationChangedToken.Token.ThrowIfCancellationRequested();

						Activity.RunOnUiThread(() =>
						{
							if (buses != null)
								busesAdapter.ItemsWithStop = buses.ToArray();

							progress_buses.Visibility = ViewStates.Gone;
							progress.Visibility = ViewStates.Gone;
						});
					}, locationChangedToken.Token);

					// Both tasks are awaited, so a fault in either reaches the catches below and
					// ends the pass.
					await stopsTask;
					await busesTask;
					downloading = false;

					locationChangedToken.Token.ThrowIfCancellationRequested();
				}
				catch (OperationCanceledException) { return; }
				// A failed pass (no location yet, a failed download) lets the next location start one.
				catch { downloading = false; }
			}
			while (updateRequested);
		}

		void ILocationListener.OnProviderDisabled(string provider) { }
		void ILocationListener.OnProviderEnabled(string provider) { }
		void ILocationListener.OnStatusChanged(string provider, Availability status, Bundle extras) { }
	}
}
