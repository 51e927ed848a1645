/*
 * Shows the trip the user is riding: its line, connection, final destination, a chosen exit stop,
 * a schedule list, the current delay and the disruptions. The trip and the exit stop are cached in
 * fields and written through OfflineDataService. Setting a new trip clears the exit, and setting a
 * non-null exit updates the destination panel, rebuilds the schedule adapter and starts
 * DelayService. OnCreateView reads the trip, exit and changeexit extras from the activity intent,
 * drops a trip that is not going now, and shows a waiting layout when no trip is left. Delay and
 * disruptions download on background tasks and are applied on the UI thread, with two loading
 * flags sharing one progress bar, and while the fragment is resumed the delay reloads every 30
 * seconds.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Schedules.Activities;
using Schedules.Adapters;
using Schedules.DataServices;
using Schedules.ForegroundServices;
using Schedules.Helpers;
using Schedules.Models;
using Schedules.Models.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace Schedules.Fragments
{
    public class BusFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Lazy cache for CurrentTrip; while it is null the getter asks storage again on every
        /// read, so a stored null trip is looked up each time.
        /// </summary>
        DateTrip _currentTrip;
        /// <summary>
        /// Stop sequence of the chosen exit, which ExitStopTime turns into a StopTimes index; null
        /// means not loaded yet or not chosen.
        /// </summary>
        int? _exitSequence;
        bool _isScheduleExpanded;
        /// <summary>
        /// Kept as two flags so the shared progress bar stays visible until both the delay and the
        /// disruptions downloads have finished.
        /// </summary>
        bool _loadingDisruptions, _loadingDelay;
        /// <summary>
        /// Cancels the 30-second delay polling loop; it is replaced on every resume that has a
        /// trip.
        /// </summary>
        CancellationTokenSource polling;
        Toolbar toolbar;
        RecyclerView schedule, disruptions;
        TextView line, connection, destination, destination_subtext, mydestination, arrival, delay, disruptionsHeader;
        ImageButton addDisruption;
        View progress, schedule_overlay, mydestination_section, currentdelay_section;

        /// <summary>
        /// The as cast yields null once the fragment is detached, which is why the background
        /// callbacks reach it through ?.
        /// </summary>
        public new MainActivity Activity => base.Activity as MainActivity;

        /// <summary>
        /// Set at the end of OnCreateView; nothing in this class clears it.
        /// </summary>
        public static BusFragment Current { get; private set; }

        public DateTrip CurrentTrip
        {
            get
            {
                if (_currentTrip != null)
                {
                    return _currentTrip;
                }

                return _currentTrip = OfflineDataService.GetCurrentTrip(Activity);
            }
            private set
            {
                // Writes through to storage and then clears the exit, because an exit sequence
                // only has meaning for the trip it was picked on; the null value skips the exit
                // setter's display and service steps.
                _currentTrip = value;
                OfflineDataService.SetCurrentTrip(Activity, value);
                ExitSequence = null;
            }
        }

        public StopDateTime ExitStopTime
        {
            get
            {
                if (ExitSequence == null)
                {
                    return null;
                }
                // Sequence numbers are taken as 1-based positions in StopTimes: an exit sequence
                // of 3 reads StopTimes[2].
                return CurrentTrip.StopTimes[ExitSequence.Value - 1];
            }
        }

        public int? ExitSequence
        {
            get
            {
                if (_exitSequence != null)
                {
                    return _exitSequence;
                }
                else if (CurrentTrip != null)
                {
                    // Loads the stored exit only when a trip exists; a stored null leaves the
                    // field null, so the next read queries storage again.
                    return (_exitSequence = OfflineDataService.GetCurrentTripExit(Activity));
                }
                return null;
            }
            private set
            {
                _exitSequence = value;
                OfflineDataService.SetCurrentTripExit(Activity, value);
                // The order matters: the destination panel shows the new exit, the adapter is
                // rebuilt so the rows mark it, and the service is started with the now non-null
                // exit.
                if (value != null)
                {
                    DisplayMyDestination(ExitStopTime);
                    UpdateAdapter();
                    StartDelayService();
                }
            }
        }

        public bool IsScheduleExpanded
        {
            get => _isScheduleExpanded;
            set
            {
                _isScheduleExpanded = value;
                // Rebuilding the adapter swaps between the short and the full schedule.
                UpdateAdapter();
            }
        }

        public DateTime ServiceDay { get; private set; }

        public DelayInfo DelayInfo { get; private set; }

        public void RemoveTrip()
        {
            // Going through the setter also clears the stored exit, since the trip setter sets
            // ExitSequence to null.
            CurrentTrip = null;
            this.Reload();
        }

        /// <summary>
        /// This overload writes storage through the given context, so it still works when Activity
        /// is already null. The toast text comes from that context too.
        /// </summary>
        public void RemoveTrip(Context context, string customUImessage = null)
        {
            // Clears the fields directly instead of through the setters, so neither Activity nor
            // the exit setter's side effects are needed.
            _currentTrip = null;
            _exitSequence = null;
            if (context != null)
            {
                OfflineDataService.SetCurrentTrip(context, null);
                OfflineDataService.SetCurrentTripExit(context, null);
            }
            Toast.MakeText(context, customUImessage ?? context.GetString(Resource.String.no_suitable_trip_found), ToastLength.Long).Show();
            this.Reload();
        }

        bool LoadingDisruptions
        {
            get => _loadingDisruptions;
            set
            {
                _loadingDisruptions = value;
                // Every change re-evaluates the progress bar, which stays visible while either
                // flag is set.
                UpdateProgressBar();
            }
        }

        bool LoadingDelay
        {
            get => _loadingDelay;
            set
            {
                _loadingDelay = value;
                UpdateProgressBar();
            }
        }

        public List<TransportDistruption> Disruptions { get; private set; }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The trip layout is always inflated first; the view fields found below keep pointing
            // into it even when the waiting layout is returned instead.
            var view = inflater.Inflate(Resource.Layout.fragment_bus, container, false);
            HasOptionsMenu = true;

            schedule = view.FindViewById<RecyclerView>(Resource.Id.schedule);
            schedule_overlay = view.FindViewById(Resource.Id.schedule_overlay);
            disruptions = view.FindViewById<RecyclerView>(Resource.Id.disruptions);
            mydestination_section = view.FindViewById(Resource.Id.mydestination_section);
            currentdelay_section = view.FindViewById(Resource.Id.currentdelay_section);
            line = view.FindViewById<TextView>(Resource.Id.line);
            connection = view.FindViewById<TextView>(Resource.Id.connection);
            destination = view.FindViewById<TextView>(Resource.Id.destination);
            destination_subtext = view.FindViewById<TextView>(Resource.Id.destination_subtext);
            mydestination = view.FindViewById<TextView>(Resource.Id.mydestination);
            arrival = view.FindViewById<TextView>(Resource.Id.arrival);
            delay = view.FindViewById<TextView>(Resource.Id.delay);
            addDisruption = view.FindViewById<ImageButton>(Resource.Id.add_disruption);
            progress = view.FindViewById(Resource.Id.progress_bar);
            disruptionsHeader = view.FindViewById<TextView>(Resource.Id.disruptionsHeader);
            var refresh = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefresh);

            // Update trip if started from intent that made this fragment start
            if (Activity.Intent.HasExtra("trip"))
            {
                CurrentTrip = Activity.Intent.GetExtra<DateTrip>("trip");
                // Removing the extra keeps a later OnCreateView from setting the same trip again,
                // which would clear an exit picked in the meantime.
                Activity.Intent.RemoveExtra("trip");
            }

            // When CurrentTrip is null the && short-circuits, IsGoingNow is not called, and
            // ServiceDay stays default(DateTime).
            DateTime now = default(DateTime);
            if (CurrentTrip != null && !CurrentTrip.IsGoingNow(out now, TimeSpan.FromMinutes(5), TimeSpan.FromHours(2)))
            {
                // Clears the stored trip and exit, so the waiting layout is shown below and the
                // exit branches are skipped.
                CurrentTrip = null;
                Toast.MakeText(Activity, Resource.String.no_suitable_trip_found, ToastLength.Long).Show();
            }
            ServiceDay = now;

            // Exactly one of these branches runs. An explicit change request opens a dialog that
            // can be cancelled. An exit passed in the intent goes through the ExitSequence setter,
            // which starts the service. A stored exit restarts the service without being saved
            // again. With no exit at all, the picker cannot be cancelled. Without a trip (none, or
            // one just refused) a change request or an exit has nothing to apply to.
            if (CurrentTrip != null && Activity.Intent.GetBooleanExtra("changeexit", false))
            {
                // Removed before the dialog opens so recreating the view does not open the picker
                // again.
                Activity.Intent.RemoveExtra("changeexit");
                SelectMyDestinationDialog(true);
            }
            else if (CurrentTrip != null && Activity.Intent.HasExtra("exit"))
            {
                ExitSequence = Activity.Intent.GetIntExtra("exit");
                Activity.Intent.RemoveExtra("exit");
            }
            else if (ExitStopTime != null)
            {
                DisplayMyDestination(ExitStopTime);
                // Start delay service
                StartDelayService();
            }
            else if (CurrentTrip != null)
            {
                SelectMyDestinationDialog(false);
            }

            toolbar = view.FindViewById<Toolbar>(Resource.Id.toolbar);
            Activity.SetSupportActionBar(toolbar);

            if (CurrentTrip != null)
            {
                line.Text = CurrentTrip.Route.ShortName;
                connection.Text = GetString(Resource.String.trip_connection, CurrentTrip.ConnectionId);
                // The destination arrow uses the last stop's group name: the inner-city name for
                // city transport, the municipality name otherwise.
                destination.Text = "→ " + (CurrentTrip.IsCityTransport ? CurrentTrip.StopTimes.Last().Stop.Group.InnerCityFullName : CurrentTrip.StopTimes.Last().Stop.Group.MunicipalityFullName);
                // For city transport the subtitle is the word for line plus the city name;
                // otherwise it is the last stop's inner-city name.
                destination_subtext.Text = CurrentTrip.IsCityTransport ?
                    GetString(Resource.String.line) + " " + CurrentTrip.CityFullName :
                    CurrentTrip.StopTimes.Last().Stop.Group.InnerCityFullName;
                // Tapping the exit panel reopens the picker, and this time it can be cancelled.
                mydestination_section.Click += (s, e) =>
                {
                    SelectMyDestinationDialog(true);
                };
                // DelayInfo may still be null here; ReloadDelay rebuilds the adapter once a delay
                // arrives.
                UpdateAdapter();

                addDisruption.Click += (s, e) =>
                {
                    StartActivity(new Intent(Activity, typeof(DisruptionAddActivity)));
                };
            }
            else
            {
                // With no trip the waiting layout is returned, and the options menu is turned off
                // so the trip actions are not offered.
                view = inflater.Inflate(Resource.Layout.fragment_bus_wait, container, false);
                toolbar = view.FindViewById<Toolbar>(Resource.Id.toolbar);
                Activity.SetSupportActionBar(toolbar);
                HasOptionsMenu = false;
                view.FindViewById(Resource.Id.refresh_layout).LongClick += (a, b) =>
                {
                    // A long press flips the simulation flag that both downloads pass to
                    // OnlineDataService; if it was enabled the toast reports it disabled, and the
                    // reverse.
                    var current = OfflineDataService.GetSimulationEnabled(Activity);
                    OfflineDataService.SetSimulationEnabled(Activity, !current);
                    Toast.MakeText(Activity, current ? Resource.String.simulation_disabled : Resource.String.simulation_enabled, ToastLength.Long).Show();
                };
            }

            // The overlay covers the collapsed schedule; tapping it expands the schedule, and
            // UpdateAdapter hides it.
            schedule_overlay.Click += (s, e) =>
            {
                IsScheduleExpanded = true;
            };


            refresh.Refresh += (s, e) =>
            {
                // The swipe spinner is stopped at once because the progress bar shows the loading
                // state while both downloads run in the background.
                RefreshDisruptions();
                ReloadDelay();
                (s as SwipeRefreshLayout).Refreshing = false;
            };

            Current = this;
            return view;
        }

        void SelectMyDestinationDialog(bool cancelable)
        {
            // A negative delay counts as zero, so an early bus never hides stops that have not
            // been reached yet.
            var delay = DelayInfo?.CurrentDelay ?? TimeSpan.Zero;
            // Keeps stops scheduled after now minus the delay: at 10:00 with a 3-minute delay, a
            // stop scheduled for 9:58 is still offered.
            var options = CurrentTrip.StopTimes.Where(sdt => sdt.ArrivalTime >= (DateTime.Now - (delay < TimeSpan.Zero ? TimeSpan.Zero : delay))).ToArray();
            // If nothing is left, or nothing was filtered out, a short list adds nothing, so the
            // full list is shown instead.
            if (options.Length == 0 || options.Length == CurrentTrip.StopTimes.Count)
            {
                SelectMyDestinationCompleteDialog(cancelable);
                return;
            }
            new AlertDialog.Builder(Activity)
                .SetCancelable(cancelable)
                .SetTitle(Resource.String.select_stop_on_trip)
                .SetItems(options.Select(sdt => (CurrentTrip.IsCityTransport ? sdt.Stop.InnerCityAltIdosName : sdt.Stop.HeadsignAltIdosName) + " (" + sdt.ArrivalTime.TimeOfDay.ToString("h\\:mm") + ")").ToArray(), (s, e) =>
                {
                    // e.Which indexes the options array, which has the same order as the labels.
                    ExitSequence = options[e.Which].StopSequence;
                })
                .SetNeutralButton(Resource.String.select_last_stop_instead, (s, e) =>
                {
                    // Opens the full list of stop times, with no time filter.
                    SelectMyDestinationCompleteDialog(cancelable);
                })
                .Show()
                .SetCanceledOnTouchOutside(cancelable);
        }
        void SelectMyDestinationCompleteDialog(bool cancelable)
        {
            // All stop times, past stops included.
            var options = CurrentTrip.StopTimes.ToArray();
            new AlertDialog.Builder(Activity)
                .SetCancelable(cancelable)
                .SetTitle(Resource.String.select_stop_on_trip)
                .SetItems(options.Select(sdt => (CurrentTrip.IsCityTransport ? sdt.Stop.InnerCityAltIdosName : sdt.Stop.HeadsignAltIdosName) + " (" + sdt.ArrivalTime.TimeOfDay.ToString("h\\:mm") + ")").ToArray(), (s, e) =>
                {
                    ExitSequence = options[e.Which].StopSequence;
                })
                .Show()
                .SetCanceledOnTouchOutside(cancelable);
        }

        void UpdateAdapter()
        {
            // Both branches build a new adapter from the current trip, exit and delay, which is
            // how exit and delay changes reach the list.
            if (IsScheduleExpanded)
            {
                var adapter = new TripScheduleAdapter(CurrentTrip, ExitSequence, DelayInfo);
                adapter.ItemClick += (s, e) =>
                {
                    StopActivity.Start(Activity, (s as TripScheduleAdapter)[e.Position].Stop.Group, progress);
                };
                // The overlay is only needed while the schedule is collapsed, where it catches the
                // tap that expands it.
                schedule_overlay.Visibility = Android.Views.ViewStates.Gone;
                schedule.SetAdapter(adapter);
            }
            else
            {
                schedule_overlay.Visibility = Android.Views.ViewStates.Visible;
                schedule.SetAdapter(new TripShortScheduleAdapter(CurrentTrip, ExitSequence, DelayInfo));
            }
        }

        /// <summary>
        /// The cast needs a non-null ExitSequence; both callers run this only after an exit is set.
        /// </summary>
        void StartDelayService() => Activity.StartForegroundServiceCompat(new Intent(Activity, typeof(DelayService)).PutExtra("trip", CurrentTrip).PutExtra("exit", (int)ExitSequence));

        /// <summary>
        /// The bar stays visible while either download is still running.
        /// </summary>
        void UpdateProgressBar() => progress.Visibility = LoadingDelay || LoadingDisruptions ? Android.Views.ViewStates.Visible : Android.Views.ViewStates.Gone;

        void DisplayMyDestination(StopDateTime exit)
        {
            // Uses the same name choice as the picker dialogs: inner-city name for city transport,
            // headsign name otherwise.
            mydestination.Text = CurrentTrip.IsCityTransport ? exit.Stop.InnerCityAltIdosName : exit.Stop.HeadsignAltIdosName;
            arrival.Text = exit.ArrivalTime.ToString24();
            mydestination_section.Visibility = ViewStates.Visible;
        }

        void ReloadDelay()
        {
            // Set on the calling thread before the task starts; the finally block clears it on the
            // UI thread even when the download throws.
            LoadingDelay = true;
            Task.Run(async () =>
            {
                try
                {
                    // DelayInfo is assigned on the background thread before the UI callback reads
                    // it.
                    DelayInfo = await OnlineDataService.DownloadDelayForTrip(CurrentTrip, OfflineDataService.GetSimulationEnabled(Activity));
                    Activity?.RunOnUiThread(() =>
                    {
                        // A delay is shown only if it was updated within the last 5 minutes: one
                        // updated 6 minutes ago hides the section.
                        if (DelayInfo != null && DateTime.Now - DelayInfo.LastUpdated < TimeSpan.FromMinutes(5))
                        {
                            delay.Text = DelayInfo.CurrentDelay.ToDelayString() + " min";
                            currentdelay_section.Visibility = Android.Views.ViewStates.Visible;
                        }
                        else
                        {
                            currentdelay_section.Visibility = Android.Views.ViewStates.Gone;
                        }
                        // Runs in both branches, so the schedule rows always get the newly
                        // downloaded DelayInfo.
                        UpdateAdapter();
                    });
                }
                finally
                {
                    Activity?.RunOnUiThread(() => LoadingDelay = false);
                }
            });
        }

        void RefreshDisruptions()
        {
            LoadingDisruptions = true;
            Task.Run(async () =>
            {
                try
                {
                    Disruptions = await OnlineDataService.DownloadDisruptionsForTripAsync(CurrentTrip, OfflineDataService.GetSimulationEnabled(Activity));
                    // The adapter and its click handler are built on the background thread; only
                    // SetAdapter runs on the UI thread.
                    var adapter = new GenericRecyclerAdapter<TransportDistruption>(Disruptions, Resource.Layout.cardview_disruption_min, DisruptionsAdapterCore.OnBindViewHolder);
                    adapter.ItemClick += (s, e) =>
                    {
                        // Opens DisruptionActivity for the tapped disruption, passed as an extra.
                        StartActivity(new Intent(Activity, typeof(DisruptionActivity)).PutExtra("disruption", adapter[e.Position]));
                    };
                    Activity?.RunOnUiThread(() =>
                    {
                        disruptions.SetAdapter(adapter);
                        if (adapter.ItemCount > 0)
                        {
                            // The plural resource picks the form for the count and also formats
                            // it: two disruptions yields the plural form with 2.
                            disruptionsHeader.Text = Activity?.Resources.GetQuantityString(Resource.Plurals.disruptions_header, adapter.ItemCount, adapter.ItemCount);
                        }
                        else
                        {
                            disruptionsHeader.Text = Activity?.GetString(Resource.String.disruptions_none);
                        }
                    });
                }
                finally
                {
                    // Clears the flag even when the download throws, so the progress bar can hide.
                    Activity?.RunOnUiThread(() => LoadingDisruptions = false);
                }
            });
        }

        public override void OnResume()
        {
            base.OnResume();
            // Without a trip there is nothing to download and no polling starts.
            if (CurrentTrip == null)
            {
                return;
            }
            ReloadDelay();
            RefreshDisruptions();
            // Polls the delay every 30 seconds while the fragment is resumed: a new resume or
            // OnPause ends the loop, and the next resume starts it again.
            polling?.Cancel();
            // The token is captured locally, so a later resume replacing polling does not change
            // what this loop checks.
            var token = (polling = new CancellationTokenSource()).Token;
            Task.Run(async () =>
            {
                while (true)
                {
                    // Waits first, so the first polled reload comes 30 seconds after the immediate
                    // ReloadDelay above.
                    await Task.Delay(TimeSpan.FromSeconds(30));
                    try
                    {
                        // Cancellation is checked only after each wait, so after OnPause the loop
                        // can run up to 30 more seconds before it exits without reloading.
                        if (Activity == null || token.IsCancellationRequested)
                        {
                            break;
                        }
                        // ReloadDelay touches views and loading state, so it is posted to the UI
                        // thread.
                        Activity.RunOnUiThread(() =>
                        {
                            ReloadDelay();
                        });
                    }
                    catch
                    {
                    }
                }
            });
        }

        public override void OnPause()
        {
            base.OnPause();
            // Ends the polling loop at its next check; a later resume starts a new one.
            polling?.Cancel();
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Called only while HasOptionsMenu is true, which OnCreateView turns off when there is
            // no trip.
            inflater.Inflate(Resource.Menu.bus_menu, menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_stop_delay_service:
                    // Sends DelayService an intent carrying a stop extra instead of calling
                    // StopService.
                    Activity.StartService(new Intent(Activity, typeof(DelayService)).PutExtra("stop", true));
                    return true;
                case Resource.Id.action_change_my_destination:
                    SelectMyDestinationDialog(true);
                    return true;
                case Resource.Id.action_open_map:
                    // DelayInfo and Disruptions may still be null if no download has finished yet.
                    StartActivity(new Intent(Activity, typeof(MapActivity)).PutExtra("trip", CurrentTrip).PutExtra("delay", DelayInfo).PutExtra("disruptions", Disruptions));
                    return true;
                case Resource.Id.action_refresh:
                    ReloadDelay();
                    RefreshDisruptions();
                    return true;
                default:
                    // Items not handled here go to the base class.
                    return base.OnOptionsItemSelected(item);
            }
        }
    }
}
