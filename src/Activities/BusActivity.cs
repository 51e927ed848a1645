using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models;

namespace Schedules.Activities
{
    /// <summary>
    /// Opens a trip: hands the "trip" extra (a DateTrip as JSON) to the departures tab of
    /// MainActivity, which BusFragment reads from MainActivity's Intent, and keeps the trip in the
    /// recent trips. It shows nothing itself.
    /// </summary>
    [Android.App.Activity(Label = "@string/app_name", ParentActivity = typeof(MainActivity))]
    public class BusActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var json = Intent.GetStringExtra("trip");
            var trip = Intent.GetExtra<DateTrip>("trip");

            OfflineDataService.UpdateHistory(this, trip);

            // ClearTop with MainActivity's SingleTop mode brings the existing MainActivity back,
            // which takes this Intent in OnNewIntent and selects the departures tab.
            StartActivity(new Intent(this, typeof(MainActivity))
                .AddFlags(ActivityFlags.ClearTop)
                .PutExtra("fragment", Resource.Id.it_departures)
                .PutExtra("trip", json));
            Finish();
        }
    }
}
