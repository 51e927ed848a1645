using System.Linq;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Schedules.Adapters;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models.Responses;

namespace Schedules.Activities
{
    /// <summary>
    /// Lists the direct connections found by the search ("connections" extra, the JSON of a list
    /// of Connection); a row opens its trip.
    /// </summary>
    [Android.App.Activity(Label = "@string/connections_title", ParentActivity = typeof(MainActivity))]
    public class ConnectionsActivity : AppCompatActivity
    {
        private RecyclerView recycler;
        private View progress;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_connections);
            recycler = FindViewById<RecyclerView>(Resource.Id.recycler);
            progress = FindViewById(Resource.Id.progress);

            SetSupportActionBar(FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var connections = Intent.GetExtra<Connection[]>("connections") ?? new Connection[0];

            if (connections.Length > 0)
                SupportActionBar.Subtitle = $"{connections[0].From.Stop.AltIdosName} → {connections[0].To.Stop.AltIdosName}";

            var adapter = new ConnectionsAdapter(connections);
            adapter.ItemClick += async (s, e) =>
            {
                try
                {
                    progress.Visibility = ViewStates.Visible;

                    // As a departure row does: the row holds only part of the trip, so the whole
                    // trip is downloaded and bound to the row's service day.
                    var conn = adapter[e.Position];
                    var trip = await OnlineDataService.DownloadTripAsync(conn.IncompleteTrip.Id);

                    trip = trip.ToDateTrip(conn.IncompleteTrip.ServiceDay);

                    StartActivity(new Intent(this, typeof(BusActivity)).PutExtra("trip", trip));
                }
                catch { }
                finally
                {
                    progress.Visibility = ViewStates.Gone;
                }
            };
            recycler.SetAdapter(adapter);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Up closes this screen and returns to the search.
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
