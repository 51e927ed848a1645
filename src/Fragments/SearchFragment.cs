/*
 * Builds the search screen, where the user picks a stop (optionally with a destination stop) or a
 * line plus a connection number, then downloads JSON from OnlineDataService and opens another
 * activity with it. Typing in the stop, direction or line fields starts a background suggestion
 * search; each request first cancels the previous one through the shared suggestionsCancel source,
 * and results reach the UI only if no later keystroke has arrived. Picking a suggestion stores the
 * matching model object in a local captured by the button handlers; any later text edit clears it
 * again. The Date and Time setters update their labels only after OnCreateView has found the
 * views.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Schedules.Activities;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Schedules.Fragments
{
    public class SearchFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Hides the base property with a cast, so it is null when the host is not a MainActivity
        /// or the fragment is detached.
        /// </summary>
        public MainActivity Activity => base.Activity as MainActivity;
        public DateTime Date
        {
            get => _date;
            // The backing field is set before the null check, so a value set before the view
            // exists is kept but not shown on the label.
            private set
            {
                _date = value;

                if (date == null)
                    return;

                // A value equal to today shows the localized "today" text; any other date, e.g.
                // the day after, shows its short date string.
                if (value == DateTime.Today)
                    date.SetText(Resource.String.today);
                else
                    date.Text = value.ToShortDateString();
            }
        }
        private DateTime _date = DateTime.Today;
        public TimeSpan? Time
        {
            get => _time;
            // Null means "now": the label shows the timenow text, and the search handlers turn
            // null into DateTime.Now.TimeOfDay only when a button is pressed. A set value such as
            // 9 h 5 min is shown as "9:05".
            private set
            {
                _time = value;

                if (time == null)
                    return;

                if (value == null)
                    time.SetText(Resource.String.timenow);
                else
                    time.Text = value.Value.ToString(@"h\:mm");
            }
        }
        private TimeSpan? _time;

        private readonly CancellationTokenSource locationChangedToken = new CancellationTokenSource();
        /// <summary>
        /// One source serves both the stop and line handlers, so a keystroke in any field cancels a
        /// pending suggestion result from any other field.
        /// </summary>
        private CancellationTokenSource suggestionsCancel = new CancellationTokenSource();

        private FrameLayout progress;
        private EditText connection;
        private TextView date, time, adddirection, directionlabel;
        private AutoCompleteTextView line, stop, direction;
        /// <summary>
        /// Set by ShowDirection and cleared by HideDirection; it decides whether the timetable
        /// button searches connections or departures.
        /// </summary>
        public bool IsDirectionActive { get; private set; }

        public static SearchFragment NewInstance() => new SearchFragment
        {
            Arguments = new Bundle()
        };

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            // Inflated with no parent, so the returned root is attached by the caller.
            var root = inflater.Inflate(Resource.Layout.fragment_search, null);
            Activity.SetSupportActionBar(root.FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));

            line = root.FindViewById<AutoCompleteTextView>(Resource.Id.line);
            stop = root.FindViewById<AutoCompleteTextView>(Resource.Id.from);
            direction = root.FindViewById<AutoCompleteTextView>(Resource.Id.direction);
            adddirection = root.FindViewById<TextView>(Resource.Id.adddirection);
            directionlabel = root.FindViewById<TextView>(Resource.Id.direction_label);
            progress = root.FindViewById<FrameLayout>(Resource.Id.progress);
            connection = root.FindViewById<EditText>(Resource.Id.connection);
            date = root.FindViewById<TextView>(Resource.Id.date);
            time = root.FindViewById<TextView>(Resource.Id.time);

            // These locals hold the item the user picked from a dropdown and are shared by the
            // click and text handlers below; a null value means nothing valid is selected, and the
            // buttons then do nothing.
            StopGroup clickedFrom = null, clickedTo = null;
            Route clickedRoute = null;

            // The position indexes suggestedStops, which works because the adapter lists the names
            // in the same order as the results. Stop and direction share that list, so the index
            // refers to the most recent stop search from either field.
            stop.ItemClick += (s, e) => clickedFrom = suggestedStops[e.Position];
            stop.TextChanged += (s, e) => clickedFrom = null;
            direction.ItemClick += (s, e) => clickedTo = suggestedStops[e.Position];
            direction.TextChanged += (s, e) => clickedTo = null;
            line.ItemClick += (s, e) => clickedRoute = suggestedLines[e.Position];
            line.TextChanged += (s, e) => clickedRoute = null;

            stop.TextChanged += GetStopSuggestionsAsync;
            direction.TextChanged += GetStopSuggestionsAsync;
            line.TextChanged += GetLineSuggestionsAsync;

            // Needs a picked start stop, and also a picked destination stop while direction mode
            // is on.
            root.FindViewById<Button>(Resource.Id.timetable).Click += async (a, b) =>
            {
                if (clickedFrom == null || (IsDirectionActive && clickedTo == null))
                    return;

                progress.Visibility = ViewStates.Visible;

                try
                {
                    // Clears focus from both fields and hides the soft keyboard for whatever view
                    // still has focus, so the results screen is not covered.
                    stop.ClearFocus();
                    direction.ClearFocus();
                    var view = Activity.CurrentFocus;
                    if (view != null)
                    {
                        var inputMethodManager = InputMethodManager.FromContext(Activity);
                        inputMethodManager.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
                    }

                    string json;
                    if (IsDirectionActive)
                    {
                        // Requests up to 10 connections for the chosen date and time.
                        json = await OnlineDataService.DownloadConnectionsJsonAsync(
                            clickedFrom, clickedTo, Time ?? DateTime.Now.TimeOfDay, Date, 10);

                        // An empty response is shown as the service being unavailable, and no
                        // activity is started.
                        if (string.IsNullOrEmpty(json))
                        {
                            new AlertDialog.Builder(Activity)
                                .SetMessage(Resource.String.api_is_down)
                                .SetPositiveButton(Resource.String.ok, delegate { })
                                .SetCancelable(true)
                                .Show();
                            return;
                        }
                        else if (json.Trim() == "[]")
                        {
                            new AlertDialog.Builder(Activity)
                                .SetMessage(GetString(Resource.String.direct_found_not, clickedFrom.Name, clickedTo.Name))
                                .SetPositiveButton(Resource.String.ok, delegate { })
                                .SetCancelable(true)
                                .Show();
                            return;
                        }

                        // The raw JSON is passed on unparsed; ConnectionsActivity reads it from
                        // the "connections" extra.
                        StartActivity(new Intent(Activity, typeof(ConnectionsActivity)).PutExtra("connections", json));
                    }
                    else
                    {
                        // Departures mode asks for up to 15 departures from the start stop.
                        json = await OnlineDataService.DownloadDeparturesJsonAsync(clickedFrom, Time ?? DateTime.Now.TimeOfDay, Date, 15);

                        if (string.IsNullOrEmpty(json))
                        {
                            new AlertDialog.Builder(Activity)
                                .SetMessage(Resource.String.api_is_down)
                                .SetPositiveButton(Resource.String.ok, delegate { })
                                .SetCancelable(true)
                                .Show();
                            return;
                        }

                        StartActivity(new Intent(Activity, typeof(StopActivity))
                            .PutExtra("stop", clickedFrom)
                            .PutExtra("stoptimes", json));
                    }
                }
                catch { }
                finally
                {
                    // Runs on every exit, including the early returns after a dialog and any
                    // exception the empty catch swallows, so the progress overlay never stays
                    // visible.
                    progress.Visibility = ViewStates.Gone;
                }
            };

            // Needs a picked line and non-blank connection text. The trip is looked up for today,
            // not for the Date chosen in the picker, and an empty response opens nothing.
            root.FindViewById<Button>(Resource.Id.route).Click += async (a, b) =>
            {
                if (clickedRoute == null || string.IsNullOrWhiteSpace(connection.Text))
                    return;

                progress.Visibility = ViewStates.Visible;

                try
                {
                    var json = await OnlineDataService.DownloadTripJsonAsync(clickedRoute, connection.Text, DateTime.Today);

                    if (!string.IsNullOrEmpty(json))
                    {
                        StartActivity(new Intent(Activity, typeof(BusActivity)).PutExtra("trip", json));
                    }
                }
                catch { }
                finally
                {
                    progress.Visibility = ViewStates.Gone;
                }
            };

            // Android's date picker counts months from zero, so March (Month 3) is passed as 2;
            // e.Date comes back as a normal DateTime.
            date.Click += (a, aa) => new DatePickerDialog(Activity, delegate (object s, DatePickerDialog.DateSetEventArgs e) { Date = e.Date; },
                Date.Year, Date.Month - 1, Date.Day).Show();

            // Opens in 24-hour mode at the chosen Time, or at the current hour and minute when
            // none is set. Once a time is picked, searches stop following the current clock.
            time.Click += (a, aa) => new TimePickerDialog(Activity, delegate (object s, TimePickerDialog.TimeSetEventArgs e)
            {
                Time = new TimeSpan(e.HourOfDay, e.Minute, 0);
            }, Time?.Hours ?? DateTime.Now.Hour, Time?.Minutes ?? DateTime.Now.Minute, true).Show();

            adddirection.Click += delegate { ShowDirection(true); };
            // Leaving the direction field while it is blank hides it again and switches back to
            // departures mode.
            direction.FocusChange += delegate (object s, View.FocusChangeEventArgs e)
            {
                if (!e.HasFocus && string.IsNullOrWhiteSpace(direction.Text))
                    HideDirection();
            };

            return root;
        }

        private IList<StopGroup> suggestedStops;
        private IList<Models.Route> suggestedLines;
        /// <summary>
        /// Each call cancels the previous request before anything else, even if it then returns
        /// early. Text written by picking a suggestion (IsPerformingCompletion) starts no new
        /// search. Text under 2 characters, e.g. "a", removes the adapter and the list; "ab" starts
        /// a search.
        /// </summary>
        private void GetStopSuggestionsAsync(object sender, Android.Text.TextChangedEventArgs e)
        {
            var s = sender as AutoCompleteTextView;

            suggestionsCancel.Cancel();
            suggestionsCancel = new CancellationTokenSource();

            if (s.IsPerformingCompletion)
                return;

            if (s.Text.Length < 2)
            {
                s.Adapter = null;
                suggestedStops = null;
                return;
            }

            // Taken before the task starts, so a later keystroke's new source cannot stand in for
            // this request's.
            var ts = suggestionsCancel;
            Task.Run(async () =>
            {
                var results = await OnlineDataService.DownloadStopSearchResultsAsync(s.Text);

                // Built on the worker thread; only the names are shown, in result order, so
                // dropdown positions match suggestedStops.
                var adapter = new ArrayAdapter<string>(Activity, Resource.Layout.item_autocomplete, results.Select(sg => sg.Name).ToArray());

                // The null-conditional skips the UI update when the fragment has lost its activity
                // by the time results arrive.
                Activity?.RunOnUiThread(() =>
                {
                    // A newer keystroke has cancelled this source, so these older results are
                    // dropped instead of overwriting newer ones.
                    if (ts.IsCancellationRequested)
                        return;

                    s.Adapter = adapter;
                    suggestedStops = results;

                    OpenPopup(s);
                });
            }, suggestionsCancel.Token);
        }
        /// <summary>
        /// Follows the same cancel, length and staleness rules as the stop search, but queries with
        /// the event's new text and shows each line as short name plus long name.
        /// </summary>
        private void GetLineSuggestionsAsync(object sender, Android.Text.TextChangedEventArgs e)
        {
            var s = sender as AutoCompleteTextView;

            suggestionsCancel.Cancel();
            suggestionsCancel = new CancellationTokenSource();

            if (s.IsPerformingCompletion)
                return;

            if (s.Text.Length < 2)
            {
                s.Adapter = null;
                suggestedLines = null;
                return;
            }

            var ts = suggestionsCancel;
            Task.Run(async () =>
            {
                var results = await OnlineDataService.DownloadLineSearchResultsAsync(new string(e.Text.ToArray()));

                var adapter = new ArrayAdapter<string>(Activity, Resource.Layout.item_autocomplete, results.Select(r => r.ShortName + " " + r.LongName).ToArray());

                Activity?.RunOnUiThread(() =>
                {
                    if (ts.IsCancellationRequested)
                        return;

                    s.Adapter = adapter;
                    suggestedLines = results;

                    OpenPopup(s);
                });
            }, suggestionsCancel.Token);
        }

        /// <summary>
        /// Opens the dropdown only when it is not already open and the field has text, so clearing
        /// the field in the meantime keeps it closed.
        /// </summary>
        private void OpenPopup(AutoCompleteTextView view)
        {
            if (!view.IsPopupShowing && view.Text.Length > 0)
                view.ShowDropDown();
        }

        /// <summary>
        /// Swaps the "add direction" link for the label and field and turns on connection mode;
        /// focus is requested only when the user tapped the link.
        /// </summary>
        private void ShowDirection(bool focus = false)
        {
            adddirection.Visibility = ViewStates.Gone;
            directionlabel.Visibility = ViewStates.Visible;
            direction.Visibility = ViewStates.Visible;
            IsDirectionActive = true;

            if (focus)
                direction.RequestFocus();
        }

        /// <summary>
        /// Reverses ShowDirection. clickedTo is left as it is, but it is ignored while
        /// IsDirectionActive is false.
        /// </summary>
        private void HideDirection()
        {
            direction.Visibility = ViewStates.Gone;
            directionlabel.Visibility = ViewStates.Gone;
            adddirection.Visibility = ViewStates.Visible;
            IsDirectionActive = false;
        }
    }
}
