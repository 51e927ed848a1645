/*
 * Runs a foreground service that follows one trip by GPS until the rider's chosen exit stop.
 * OnStartCommand reads the trip and exit from the intent, shows the ongoing notification under id
 * 1604 and subscribes this object to GPS fixes. OnLocationChanged geocodes each fix, checks it
 * against the route, posts it online, turns it into a DelayInfo and shows the result by replacing
 * that notification. Reaching the exit, straying over 1 km from the route, a missing location
 * manager or the notification's stop action all end in StopSelf(string), which removes the
 * notification and location updates and tells the bus fragment before the service stops.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Schedules.Activities;
using Schedules.DataServices;
using Schedules.Helpers;
using Schedules.Models;
using Schedules.Models.Requests;
using Schedules.Models.Responses;
using System;
using System.Numerics;
using AndroidLocation = Android.Locations.Location;

namespace Schedules.ForegroundServices
{
    [Service]
    public class DelayService : Service, ILocationListener
    {
        /// <summary>
        /// Id of the ongoing notification. Every update reuses it, so the shade shows one entry;
        /// the final notices use random ids instead.
        /// </summary>
        public const int id = 1604;
        /// <summary>
        /// Base request code for the pending intents; the stop and change-exit actions add 1 and 2
        /// to it.
        /// </summary>
        public const int intent = 2689;
        public const string channel = "delayService";

        /// <summary>
        /// Each access builds a new PendingIntent with CancelCurrent. Android matches pending
        /// intents by request code and target but ignores extras, so ChangeExitIntent, which also
        /// targets MainActivity, needs its own code intent + 2 to avoid cancelling this one.
        /// </summary>
        private PendingIntent OpenIntent => PendingIntent.GetActivity(this, intent, new Intent(this, typeof(MainActivity)).PutExtra("fragment", Resource.Id.it_departures).PutExtra("resume", true), PendingIntentFlags.CancelCurrent);
        private PendingIntent OpenActivityIntent => PendingIntent.GetActivity(this, intent, new Intent(this, typeof(Activities.BusActivity)).PutExtra("trip", CurrentTrip), PendingIntentFlags.CancelCurrent);
        /// <summary>
        /// On O and later the stop action is delivered through GetForegroundService; the service
        /// then finds the "stop" extra in OnStartCommand and stops at once.
        /// </summary>
        private PendingIntent StopIntent => Build.VERSION.SdkInt >= BuildVersionCodes.O ? PendingIntent.GetForegroundService(this, requestCode: intent + 1, new Intent(this, GetType()).PutExtra("stop", true), PendingIntentFlags.CancelCurrent)
                                                                                        : PendingIntent.GetService(this, requestCode: intent + 1, new Intent(this, GetType()).PutExtra("stop", true), PendingIntentFlags.CancelCurrent);
        private PendingIntent ChangeExitIntent => PendingIntent.GetActivity(this, requestCode: intent + 2, new Intent(this, typeof(MainActivity)).PutExtra("fragment", Resource.Id.it_departures).PutExtra("resume", true).PutExtra("changeexit", true), PendingIntentFlags.CancelCurrent);

        public DateTrip CurrentTrip    { get; private set; }
        public Models.StopDateTime CurrentExit { get; private set; }
        public DelayInfo LocalDelay    { get; private set; }

        private LocationManager locationManager;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            base.OnStartCommand(intent, flags, startId);
            if (intent.GetBooleanExtra("stop", false))
            {
                StopSelf();
                return StartCommandResult.NotSticky;
            }

            CurrentTrip = intent.GetExtra<DateTrip>("trip");
            // The "exit" extra is one-based: exit 3 selects StopTimes[2]. This is Android's
            // two-argument GetIntExtra, not the nullable helper.
            CurrentExit = CurrentTrip.StopTimes[intent.GetIntExtra("exit", CurrentTrip.StopTimes.Count - 1) - 1];

            // StartForeground comes first, before the location setup, because a service started
            // with StartForegroundService has to call it promptly.
            StartForeground(id, GetOngoingNotification(GetString(Resource.String.notification_alighting_long, CurrentExit.Stop.AltIdosName)));
            locationManager = LocationManager.FromContext(this);
            if (locationManager == null)
            {
                StopSelf(GetString(Resource.String.notification_error));
                return StartCommandResult.NotSticky;
            }
            // GPS fixes every 15 s with no minimum distance, delivered to this object's
            // OnLocationChanged.
            locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 15000, 0, this);
            // Asks the system to restart the service after it is killed with this intent again, so
            // the restarted service has its trip and exit (a sticky restart would give no intent).
            return StartCommandResult.RedeliverIntent;
        }

        public override IBinder OnBind(Intent intent) => null;

        public void StopSelf() => StopSelf(null);
        /// <summary>
        /// Shared shutdown path. StopForeground(true) removes notification 1604, and RemoveUpdates
        /// is null-conditional because a stop intent can reach a fresh instance that never obtained
        /// the manager. The message, null from the stop action, is handed to
        /// BusFragment.RemoveTrip.
        /// </summary>
        public void StopSelf(string customUImessage)
        {
            StopForeground(true);
            locationManager?.RemoveUpdates(this);
            Fragments.BusFragment.Current?.RemoveTrip(this, customUImessage);
            base.StopSelf();
        }

        /// <summary>
        /// Being async void, nothing awaits it; each stage has its own catch, so a failing
        /// geocoder, upload or delay computation only skips that stage's effect.
        /// </summary>
        public async void OnLocationChanged(AndroidLocation location)
        {
            Address address = null;
            try
            {
                // Reverse geocoding is best effort: an empty result list makes [0] throw, the
                // catch leaves address null and CurrentLocation becomes null.
                address = new Geocoder(this).GetFromLocation(location.Latitude, location.Longitude, 1)[0];
            }
            catch { }

            // CurrentLocation joins the sublocality (or locality) with the street and trims stray
            // separators: a null street turns "Centre, " into "Centre", and a null sublocality and
            // locality turn ", High St" into "High St".
            DelayRecord delay = new DelayRecord
            {
                CurrentLocation = address == null ? null : ((address.SubLocality ?? address.Locality) + ", " + address.Thoroughfare).Trim(',', ' '),
                InstanceId      = MainActivity.InstanceID,
                Latitude        = (float)location.Latitude,
                Longitude       = (float)location.Longitude,
                ServiceDay      = CurrentTrip.ServiceDay,
                TripId          = CurrentTrip.Id
            };

            try
            {
                // Geo.Distance returns metres, so the limit is 1 km from the position the trip
                // estimates on its route. An exception here is swallowed and the fix is still
                // posted.
                if (Geo.Distance(new Vector2(delay.Latitude, delay.Longitude), CurrentTrip.EstimatePositionOnRoute(delay.Latitude, delay.Longitude)) > 1000)
                {
                    // StopSelf runs first because StopForeground(true) removes notification 1604.
                    // The error notice then gets a random id from 10000 to 99998, which can never
                    // be 1604, so it stays after the service stops.
                    StopSelf(GetString(Resource.String.notification_error_distance));
                    NotificationCompat.Builder n = new NotificationCompat.Builder(this, null)
                                                             .SetContentTitle(GetString(Resource.String.notification_delay, CurrentTrip.Route.ShortName, CurrentTrip.Headsign))
                                                             .SetContentText (GetString(Resource.String.notification_error_short))
                                                             .SetStyle       (new NotificationCompat.BigTextStyle().BigText(GetString(Resource.String.notification_error_long, delay.CurrentLocation)))
                                                             .SetSmallIcon   (Resource.Drawable.notification)
                                                             .SetContentIntent(OpenActivityIntent)
                                                             .SetAutoCancel  (true);

                    if (Build.VERSION.SdkInt >= BuildVersionCodes.O) n.SetChannelId(channel);
                    NotificationManagerCompat.From(this).Notify(new Random().Next(10000, 99999), n.Build());
                    return;
                }
            }
            catch { }

            // A failed upload is ignored and the local computation below still runs.
            try { await OnlineDataService.PostDelayAsync(delay); } catch { }

            // After possible updating of the data, there may be now a chance to provide the precise information about the alighting

            try
            {
                LocalDelay = new DelayInfo(delay, CurrentTrip);
                // Arrival means being at the exit or having passed it; CurrentStop is nullable, so
                // null never matches. With exit sequence 7: LastStop 7 or 8 ends tracking,
                // CurrentStop 4 shows stop 4 and its successor, and otherwise stop LastStop + 1 is
                // shown as next.
                if (LocalDelay.CurrentStop == CurrentExit.StopSequence || LocalDelay.LastStop >= CurrentExit.StopSequence)
                {
                    // "+0;-0" shows whole minutes with a sign: 2.6 gives "+3", -1.2 gives "-1",
                    // and zero gives "+0".
                    StopSelf(GetString(Resource.String.notification_stop_message, CurrentExit.Stop.Group.Name, LocalDelay.CurrentDelay.TotalMinutes.ToString("+0;-0")));
                    NotificationCompat.Builder n = new NotificationCompat.Builder(this, null)
                                                             .SetContentTitle(GetString(Resource.String.notification_stop_delay, CurrentTrip.Route.ShortName))
                                                             .SetContentText (GetString(Resource.String.notification_stop_short, CurrentExit.Stop.Group.Name, LocalDelay.CurrentDelay.TotalMinutes.ToString("+0;-0")))
                                                             .SetStyle       (new NotificationCompat.BigTextStyle().BigText(GetString(Resource.String.notification_stop_long, DateTime.Now.ToString24(),
                                                                              CurrentExit.Stop.AltIdosName, LocalDelay.CurrentDelay.TotalMinutes.ToString("+0;-0"), CurrentExit.ArrivalTime.ToString24())))
                                                             .SetSmallIcon   (Resource.Drawable.notification)
                                                             .SetContentIntent(OpenActivityIntent)
                                                             .SetOnlyAlertOnce(true);

                    if (Build.VERSION.SdkInt >= BuildVersionCodes.O) n.SetChannelId(channel);
                    NotificationManagerCompat.From(this).Notify(new Random().Next(10000, 99999), n.Build());
                    return;
                }

                // At a stop: the short text names it and the long text adds the following stop; ?.
                // turns a missing following stop into a null argument rather than an exception.
                if (LocalDelay.CurrentStop != null)
                {
                    NotificationManagerCompat.From(this).Notify(id, GetOngoingNotification(GetString(Resource.String.notification_delay_previous,
                                                                                                           CurrentTrip.GetStopTimeBySequence(LocalDelay.CurrentStop.Value).Stop.Group.Name,
                                                                                                           LocalDelay.CurrentDelay.TotalMinutes.ToString("+0;-0")),
                                                                                       GetString(Resource.String.notification_delay_previous_long,
                                                                                                           CurrentTrip.GetStopTimeBySequence(LocalDelay.CurrentStop.Value).Stop.AltIdosName,
                                                                                                           CurrentTrip.GetStopTimeBySequence(LocalDelay.CurrentStop.Value + 1)?.Stop?.AltIdosName,
                                                                                                           LocalDelay.CurrentDelay.TotalMinutes.ToString("+0;-0"), CurrentExit.Stop.AltIdosName)));
                    return;
                }

                // Between stops, the next stop is taken as LastStop + 1.
                NotificationManagerCompat.From(this).Notify(id,
                    GetOngoingNotification(GetString(Resource.String.notification_delay_long,
                                                    LocalDelay.CurrentDelay.TotalMinutes.ToString("+0;-0"), CurrentTrip.GetStopTimeBySequence(LocalDelay.LastStop + 1)?.Stop?.Group?.Name),
                                          GetString(Resource.String.notification_delay_next_long,
                                                    CurrentTrip.GetStopTimeBySequence(LocalDelay.LastStop + 1)?.Stop?.AltIdosName,
                                                    LocalDelay.CurrentDelay.TotalMinutes.ToString("+0;-0"), CurrentExit.Stop.AltIdosName)));
            }
            catch { }
        }

        private Notification GetOngoingNotification(string content) => GetOngoingNotification(content, content);
        /// <summary>
        /// Both actions and the tap target hang off this notification. SetOnlyAlertOnce keeps
        /// repeated updates under id 1604 silent, and SetOngoing keeps the user from swiping it
        /// away.
        /// </summary>
        private Notification GetOngoingNotification(string content, string bigcontent)
        {
            NotificationCompat.Builder n = new NotificationCompat.Builder(this, null)
                                                     .SetContentTitle  (GetString(Resource.String.notification_alighting, CurrentTrip.Route.ShortName, CurrentTrip.Headsign))
                                                     .SetContentText   (content)
                                                     .SetStyle         (new NotificationCompat.BigTextStyle().BigText(bigcontent))
                                                     .SetSmallIcon     (Resource.Drawable.notification)
                                                     .SetContentIntent (OpenIntent)
                                                     .AddAction        (Resource.Drawable.ic_stop_light, GetString(Resource.String.button_delay_remove), StopIntent)
                                                     .AddAction        (Resource.Drawable.ic_refresh_light, GetString(Resource.String.button_delay_change), ChangeExitIntent)
                                                     .SetOnlyAlertOnce (true)
                                                     .SetOngoing       (true);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O) n.SetChannelId(channel);
            return n.Build();
        }

        /// <summary>
        /// ILocationListener requires these; provider and status changes are not acted on.
        /// </summary>
        public void OnProviderDisabled(string provider) { }
        public void OnProviderEnabled(string provider) { }
        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras) { }
    }
}
