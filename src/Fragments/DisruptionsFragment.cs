/*
 * Shows the list of reported transport disruptions and keeps it current. Each resume and each
 * swipe calls Refresh, which downloads the list on a worker thread, builds a fresh adapter with
 * its click handlers and hands it to the RecyclerView on the UI thread. A tap opens a disruption,
 * a long press on one written by this install opens a menu, and the floating button opens the add
 * screen. If the download faults, a continuation hides the spinners and shows a toast.
 */
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Schedules.Activities;
using Schedules.Adapters;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models;
using System;
using Android.Content;
using Android.Locations;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Widget;
using Android.Support.V4.Widget;
using System.Threading.Tasks;

namespace Schedules.Fragments
{
	public class DisruptionsFragment : Android.Support.V4.App.Fragment
	{
		Android.Support.V7.Widget.Toolbar toolbar;
		RecyclerView disruptions;
		FloatingActionButton fab;
		View progress, progress_content, empty;

		public MainActivity Activity => base.Activity as MainActivity;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.disruptions, container, false);

			disruptions = view.FindViewById<RecyclerView>(Resource.Id.disruptions);
			fab = view.FindViewById<FloatingActionButton>(Resource.Id.fab);
			toolbar = view.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
			progress = view.FindViewById(Resource.Id.progress);
			progress_content = view.FindViewById(Resource.Id.progress_content);
			empty = view.FindViewById(Resource.Id.empty);
			Activity.SetSupportActionBar(toolbar);
			
			view.FindViewById<SwipeRefreshLayout>(Resource.Id.refresh).Refresh += (s, e) =>
			{
				// The swipe indicator stops at once, because Refresh shows its own spinner during
				// the download.
				Refresh();
				(s as SwipeRefreshLayout).Refreshing = false;
			};

			fab.Click += (s, e) =>
			{
				StartActivity(new Intent(Activity, typeof(DisruptionAddActivity)));
			};

			return view;
		}

		public override void OnResume()
		{
			base.OnResume();

			// Reloading on every resume also picks up a disruption just added on the add screen.
			Refresh();
		}

		private void Refresh()
		{
			empty.Visibility = ViewStates.Gone;

			// progress_content covers the first load; once it is gone, later refreshes show the
			// smaller progress view instead.
			if (progress_content.Visibility == ViewStates.Gone)
				progress.Visibility = ViewStates.Visible;

			Task.Run(async () =>
			{
				// The simulation setting stored offline goes into the download, so the list
				// returned depends on it.
				var disruptions = await OnlineDataService.DownloadAllDisruptionsAsync(OfflineDataService.GetSimulationEnabled(Activity));
				var adapter = new GenericRecyclerAdapter<TransportDistruption>(disruptions, Resource.Layout.listitem_disruption,
					DisruptionsAdapterCore.OnBindViewHolder);

				adapter.ItemClick += (s, e) =>
				{
					StartActivity(new Intent(Activity, typeof(DisruptionActivity)).PutExtra("disruption", adapter[e.Position]));
				};
				adapter.ItemLongClick += (s, e) =>
				{
					// Only disruptions whose Author equals this install's InstanceID get the popup
					// menu; a long press on any other does nothing.
					if (adapter[e.Position].Author == MainActivity.InstanceID)
					{
						var menu = new Android.Support.V7.Widget.PopupMenu(Activity, e.View);
						menu.Inflate(Resource.Menu.disruption);
						menu.MenuItemClick += async (se, a) =>
						{
							if (a.Item.ItemId == Resource.Id.disruption_edit)
							{
								// Only a disruption that the server deleted leaves the list.
								if (await OnlineDataService.DeleteDisruptionAsync(adapter[e.Position]))
									adapter.RemoveItemAt(e.Position);
								a.Handled = true;
							}
						};
						menu.Show();
					}
				};

				// If the fragment detached during the download, Activity is null and the new
				// adapter is never shown.
				Activity?.RunOnUiThread(() =>
				{
					this.disruptions.SetAdapter(adapter);
					progress_content.Visibility = ViewStates.Gone;
					progress.Visibility = ViewStates.Gone;

					// An empty result shows the empty view that Refresh hid at the start.
					if (adapter.ItemCount == 0)
						empty.Visibility = ViewStates.Visible;
				});
			}).ContinueWith(t => Activity?.RunOnUiThread(() =>
			{
				// A failed download (no list) ends the spinners and says the server cannot be reached.
				progress_content.Visibility = progress.Visibility = ViewStates.Gone;
				Toast.MakeText(Activity, Resource.String.api_is_down, ToastLength.Long).Show();
			}), TaskContinuationOptions.OnlyOnFaulted);
		}
	}
}
