/*
 * Reports a disruption to the server. A chooser sets the type, and the line field offers server
 * suggestions; a chosen suggestion joins affectedRoutes, whose short names are listed below the
 * field. Send checks that a place or a description is filled in. It then builds the disruption,
 * adds the last known GPS fix when one can be read, and posts it. A non-null answer closes the
 * screen; otherwise a dialog says the server is down, and the form stays filled in so the user can
 * send again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Locations;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models;
using AlertDialog = Android.App.AlertDialog;

namespace Schedules.Activities
{
    /// <summary>
    /// Reports a new disruption: type, place, description, affected lines and the device's last
    /// known position, by this app instance. Once the server has it, the screen closes and the
    /// list, which reloads on resume, shows it.
    /// </summary>
    [Android.App.Activity(Label = "@string/disruption_add_title", ParentActivity = typeof(MainActivity))]
    public class DisruptionAddActivity : AppCompatActivity
    {
        /// <summary>
        /// The types in the order the chooser lists them, with their names.
        /// </summary>
        private static readonly DisruptionType[] types = { DisruptionType.Accident, DisruptionType.Carrier, DisruptionType.Construction, DisruptionType.Other };
        /// <summary>
        /// This array runs parallel to types: the same index gives a type and its name, so the
        /// chooser's position picks both.
        /// </summary>
        private static readonly int[] typeNames = { Resource.String.disruption_type_crash, Resource.String.disruption_type_bus_stop, Resource.String.disruption_type_road_work, Resource.String.disruption_type_other };

        /// <summary>
        /// The starting type must be one of the entries in types, because the name shown at start
        /// is found with Array.IndexOf, and a result of -1 would throw.
        /// </summary>
        private DisruptionType type = DisruptionType.Other;
        /// <summary>
        /// The list only grows on this screen. Send copies it with ToList, so a later change does
        /// not alter a disruption already built.
        /// </summary>
        private readonly List<Route> affectedRoutes = new List<Route>();

        /// <summary>
        /// The lines the suggestion list shows; a chosen suggestion's position indexes it.
        /// </summary>
        private List<Route> suggestedLines;
        /// <summary>
        /// Each text change increments this counter. For example, if request 1 answers after
        /// request 2 has started, 1 does not equal 2, and its late list is dropped.
        /// </summary>
        private int suggestionsRequest;

        private TextView typeView, affectedLines;
        private EditText location, description;
        private AutoCompleteTextView line;
        private View progress;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_disruption_add);

            SetSupportActionBar(FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            typeView = FindViewById<TextView>(Resource.Id.type);
            location = FindViewById<EditText>(Resource.Id.location);
            description = FindViewById<EditText>(Resource.Id.description);
            line = FindViewById<AutoCompleteTextView>(Resource.Id.line);
            affectedLines = FindViewById<TextView>(Resource.Id.affected_lines);
            progress = FindViewById(Resource.Id.progress);

            typeView.SetText(typeNames[Array.IndexOf(types, type)]);
            typeView.Click += (s, e) =>
            {
                new AlertDialog.Builder(this)
                    .SetTitle(Resource.String.disruption_type)
                    .SetItems(typeNames.Select(n => GetString(n)).ToArray(), (s2, e2) =>
                    {
                        type = types[e2.Which];
                        typeView.SetText(typeNames[e2.Which]);
                    })
                    .Show();
            };

            line.TextChanged += async (s, e) =>
            {
                // Choosing a suggestion sets the text too; that must not start a new search.
                if (line.IsPerformingCompletion)
                    return;

                // Only the newest request's list is kept, as only its suggestions are shown.
                var request = ++suggestionsRequest;
                try
                {
                    // The helper gets the field, the server's line search and the caption each
                    // route shows, such as its short name, a space and its long name.
                    var results = await SuggestionsHelper.GetSuggestionsAsync(this, line, OnlineDataService.DownloadLineSearchResultsAsync, r => r.ShortName + " " + r.LongName);
                    if (request == suggestionsRequest)
                        suggestedLines = results;
                }
                catch
                {
                    // No answer from the server: no suggestions.
                }
            };

            line.ItemClick += (s, e) =>
            {
                // Before any search has answered, suggestedLines is null, so nothing is added,
                // though the field is still cleared.
                var route = suggestedLines?[e.Position];
                if (route != null && !affectedRoutes.Contains(route))
                    affectedRoutes.Add(route);

                // The text is rebuilt from the whole list, so it always shows every chosen line in
                // the order chosen.
                affectedLines.Text = string.Join(", ", affectedRoutes.Select(r => r.ShortName));
                // The field is emptied for the next line.
                line.Text = "";
            };

            FindViewById<Button>(Resource.Id.send).Click += async (s, e) =>
            {
                // The affected lines are optional, but at least one of place and description must
                // contain more than whitespace.
                if (string.IsNullOrWhiteSpace(location.Text) && string.IsNullOrWhiteSpace(description.Text))
                {
                    Toast.MakeText(this, Resource.String.disruption_fill_in, ToastLength.Long).Show();
                    return;
                }

                // Author ties the report to this app instance, and AnnounceTime uses the device's
                // local clock.
                var disruption = new TransportDistruption
                {
                    Type = type,
                    Location = location.Text?.Trim(),
                    Description = description.Text?.Trim(),
                    AffectedRoutes = affectedRoutes.ToList(),
                    Author = MainActivity.InstanceID,
                    AnnounceTime = DateTime.Now
                };

                try
                {
                    // Throws without the location permission; the disruption is then sent
                    // without a position.
                    var position = LocationManager.FromContext(this).GetLastKnownLocation(LocationManager.GpsProvider);
                    if (position != null)
                    {
                        // The coordinates are narrowed from double to float for the disruption's
                        // fields.
                        disruption.Latitude = (float)position.Latitude;
                        disruption.Longitude = (float)position.Longitude;
                    }
                }
                catch { }

                // The progress view covers the whole post. The finally block hides it on every
                // path, including the return after Finish.
                progress.Visibility = ViewStates.Visible;
                try
                {
                    // A null answer from the post is treated as the server being unreachable.
                    if (await OnlineDataService.PostDisruptionAsync(disruption) != null)
                    {
                        Finish();
                        return;
                    }

                    new AlertDialog.Builder(this)
                        .SetMessage(Resource.String.api_is_down)
                        .SetPositiveButton(Resource.String.ok, delegate { })
                        .SetCancelable(true)
                        .Show();
                }
                finally
                {
                    progress.Visibility = ViewStates.Gone;
                }
            };
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Up only closes this screen, so nothing typed into the form is sent.
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
