/*
 * Runs the app's entry screen. On creation it swaps the splash theme for the app theme, sets
 * process-wide JSON defaults, stores the device instance ID, registers the notification channel
 * and may open onboarding. The bottom navigation then drives every screen change: each selection
 * goes through LoadFragment, which builds the matching fragment and replaces the content frame
 * with it. An incoming "fragment" extra picks the starting tab. With single-top launching, later
 * intents reach OnNewIntent, which can refresh or reselect a tab. Location permission is requested
 * when the departures or nearest tabs load, and a grant rebuilds the current fragment.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Iid;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Newtonsoft.Json;
using Schedules.DataServices;
using Schedules.Fragments;
using Schedules.Helpers;
using static Android.Support.Design.Widget.BottomNavigationView;

namespace Schedules.Activities
{
    /// <summary>
    /// Because of SingleTop, an intent aimed at an instance already on top goes to OnNewIntent
    /// instead of creating a second activity.
    /// </summary>
    [Android.App.Activity(Label = "@string/app_name", Icon = "@mipmap/ic_launcher", Theme = "@style/Splash", MainLauncher = true, LaunchMode = LaunchMode.SingleTop)]
    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// Static and set in OnCreate, so other code can read it only after this activity has been
        /// created once in the process.
        /// </summary>
        public static string InstanceID { get; private set; }

        private BottomNavigationView bottomNavigation;

        /// <summary>
        /// The fragment most recently committed by LoadFragment; the permission callback detaches
        /// and reattaches it.
        /// </summary>
        public Fragment CurrentFragment { get; private set; }

        /// <summary>
        /// Request code that OnRequestPermissionsResult matches to recognise the location request.
        /// </summary>
        private const int LocationRequestCode = 10;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Must run before SetContentView so the layout inflates with the app theme rather than
            // the Splash theme set on the attribute.
            SetTheme(Resource.Style.AppTheme);

            // Applies to every JsonConvert call made without explicit settings;
            // PreserveReferencesHandling.All writes $id/$ref metadata so shared or cyclic object
            // graphs survive a round trip.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                PreserveReferencesHandling = PreserveReferencesHandling.All
            };

            InstanceID = Android.Gms.Iid.InstanceID.GetInstance(this).Id;

            CreateNotificationChannel();

            // A launch that names a fragment skips onboarding; only an ordinary start with an
            // NotLaunched onboarding result opens it on top.
            if (!Intent.HasExtra("fragment") && OfflineDataService.GetOnboardingResult(this) == OfflineDataService.OnboardingResult.NotLaunched)
                StartActivity(new Intent(this, typeof(OnboardingActivity)));


            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.activity_main);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            if (toolbar != null)
            {
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayHomeAsUpEnabled(false);
                SupportActionBar.SetHomeButtonEnabled(false);
            }

            bottomNavigation = FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation);
            bottomNavigation.NavigationItemSelected += (s, e) =>
            {
                LoadFragment(e.Item.ItemId);
            };


            // With no "fragment" extra, the departures tab is the default.
            var selectedId = Intent.GetIntExtra("fragment", Resource.Id.it_departures);

            // Setting the selected item raises NavigationItemSelected, so the first fragment is
            // loaded by the same LoadFragment path as a tap.
            bottomNavigation.SelectedItemId = selectedId;
        }

        /// <summary>
        /// Maps a navigation item ID to a new fragment instance and commits it into content_frame,
        /// replacing whatever was there.
        /// </summary>
        void LoadFragment(int id)
        {
            Fragment fragment = null;
            switch (id)
            {
                case Resource.Id.it_departures:


                    // The request is asynchronous, so the fragment is still created without
                    // permission; a later grant rebuilds it in OnRequestPermissionsResult.
                    if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != (int)Permission.Granted)
                        RequestPermissions(new string[] { Android.Manifest.Permission.AccessFineLocation }, LocationRequestCode);

                    fragment = new BusFragment();
                    break;
                case Resource.Id.it_disruptions:
                    fragment = new DisruptionsFragment();
                    break;
                case Resource.Id.it_nearest:

                    if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != (int)Permission.Granted)
                        RequestPermissions(new string[] { Android.Manifest.Permission.AccessFineLocation }, LocationRequestCode);

                    fragment = new NearestFragment();
                    break;
                case Resource.Id.it_recent:
                    fragment = new RecentFragment();
                    break;
                case Resource.Id.it_search:
                    fragment = SearchFragment.NewInstance();
                    break;
            }

            // An unknown ID leaves both the shown fragment and CurrentFragment unchanged.
            if (fragment == null)
                return;

            SupportFragmentManager.BeginTransaction()
                .Replace(Resource.Id.content_frame, fragment)
                .Commit();

            this.CurrentFragment = fragment;
        }

        void CreateNotificationChannel()
        {
            // Notification channels exist only from Android O (API 26); earlier versions need
            // none.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
                return;

            // Re-creating a channel with an existing ID on every launch is allowed; Android keeps
            // the channel and updates its name and description.
            var channel = new Android.App.NotificationChannel(
                "delayService",
                GetString(Resource.String.notification_channel_service),
                Android.App.NotificationImportance.Default)
            { Description = GetString(Resource.String.notification_channel_service_description) };

            var manager = Android.App.NotificationManager.FromContext(this);
            manager.CreateNotificationChannel(channel);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // The "resume" flag of this launch refreshes the fragment shown.
            if (intent.TakeJavaExtra("resume", new Java.Lang.Boolean(false)).BooleanValue())
                SupportFragmentManager.Fragments.Last().OnResume();

            // Replacing Intent makes later reads of Intent see this launch's extras rather than
            // the original ones.
            Intent = intent;
            if (Intent.HasExtra("fragment"))
            {
                // Falls back to the current selection; the assignment triggers LoadFragment
                // through the navigation listener.
                bottomNavigation.SelectedItemId = Intent.GetIntExtra("fragment", bottomNavigation.SelectedItemId);
            }
        }

        public override bool OnKeyUp([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // Back is consumed only when the top fragment is a BusFragment with its schedule
            // expanded; that first press collapses it, and any other case gets the default
            // handling.
            if (e.KeyCode == Keycode.Back && SupportFragmentManager.Fragments.Last() is BusFragment expandable && expandable.IsScheduleExpanded)
            {
                expandable.IsScheduleExpanded = false;
                return true;
            }

            return base.OnKeyUp(keyCode, e);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Only one permission is ever requested, so grantResults[0] is the location result;
            // detaching and reattaching recreates the fragment's view so it can start using
            // location.
            if (requestCode == LocationRequestCode && grantResults.Length > 0 && grantResults[0] == Permission.Granted)
            {
                SupportFragmentManager.BeginTransaction()
                    .Detach(CurrentFragment)
                    .Attach(CurrentFragment)
                    .Commit();
            }
        }
    }
}
