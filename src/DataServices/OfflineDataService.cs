/*
 * Keeps app state in Android shared preferences: three recent-item histories (trips, stop groups,
 * routes), the trip the user is currently on with its exit stop and save time, and a few user
 * settings. Each history has its own preferences file, which holds every object as JSON under its
 * key plus a string set "keys" whose entries read "ticks:key" and record when that key was last
 * added. UpdateHistory writes that set and GetHistory reads it back, newest first. Every write
 * ends with Apply, which commits to disk in the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Preferences;
using Newtonsoft.Json;
using Schedules.Helpers;
using Schedules.Models;

namespace Schedules.DataServices
{
    internal static class OfflineDataService
    {
        /// <summary>
        /// Largest number of entries in a history's "keys" set; adding a new key to a full set
        /// first drops the entry with the smallest ticks.
        /// </summary>
        const int size = 5;

        #region History

        public static void UpdateHistory(Context context, DateTrip bus) => UpdateHistory(context, bus, "bushistory", b => b.Id);
        public static void UpdateHistory(Context context, StopGroup stop) => UpdateHistory(context, stop, "stophistory", s => s.CIS.ToString());
        public static void UpdateHistory(Context context, Route route) => UpdateHistory(context, route, "routehistory", r => r.Id);
        /// <summary>
        /// A repeated key only moves its entry to the newest position, and its stored JSON is left
        /// as first written. Example with keys "100:a" and "200:b": updating "a" gives "200:b" and
        /// "&lt;now&gt;:a".
        /// </summary>
        static void UpdateHistory<T>(Context context, T obj, string preferencesName, Func<T, string> keySelector)
        {
            // Null input writes nothing, not even a timestamp.
            if (obj == null) return;
            var prefs = context.GetSharedPreferences(preferencesName, FileCreationMode.Private);
            var editor = prefs.Edit();
            // A copy: the set that the preferences return is their own, and one changed in place
            // would be seen as no change and never written.
            var keys = new List<string>(prefs.GetStringSet("keys", new List<string>()));

            string key = keySelector(obj);
            // Entries are matched by the ":" + key suffix, so "100:abc" matches key "abc".
            string oldKey = keys.Where(s => s.EndsWith(":" + key)).FirstOrDefault();
            if (oldKey == null)
            {
                editor.PutString(key, JsonConvert.SerializeObject(obj));
                // The tick value is parsed from the text before the first colon. Only the entry is
                // dropped from the set; the evicted object's JSON is not removed.
                if (keys.Count >= size) keys.Remove(keys.OrderBy(k => long.Parse(k.Substring(0, k.IndexOf(':')))).First());
            }
            else
            {
                keys.Remove(oldKey);
            }
            // Local-time ticks set the order of the entries, so a later update always sorts as
            // newer while the clock moves forward.
            keys.Add($"{DateTime.Now.Ticks}:{key}");
            editor.PutStringSet("keys", keys);
            editor.Apply();
        }


        public static List<DateTrip> GetTripsHistory(Context context) => GetHistory<DateTrip>(context, "bushistory");
        public static List<StopGroup> GetStopGroupsHistory(Context context) => GetHistory<StopGroup>(context, "stophistory");
        public static List<Route> GetRoutesHistory(Context context) => GetHistory<Route>(context, "routehistory");
        static List<T> GetHistory<T>(Context context, string preferencesName)
        {
            var prefs = context.GetSharedPreferences(preferencesName, FileCreationMode.Private);
            var keys = prefs.GetStringSet("keys", new List<string>());
            var list = new List<T>(keys.Count);
            // Split with a count of 2 cuts at the first colon only, so a key containing colons
            // stays whole; then sorts by ticks, largest first.
            var keysWithTicks = keys.Select(k => k.Split(':', 2)).Select(k => (long.Parse(k[0]), k[1])).OrderByDescending(k => k.Item1);
            foreach (var (ticks, key) in keysWithTicks)
            {
                // Looks up each object by the key part; the ticks only set the order.
                string json = prefs.GetString(key, null);
                var obj = JsonConvert.DeserializeObject<T>(json);
                list.AddIfNotNull(obj);
            }
            return list;
        }

        #endregion

        /// <summary>
        /// The "bus" file holds the current trip under "current", the chosen exit under "exit" and
        /// the time of saving as ticks under "savedat".
        /// </summary>
        public static DateTrip GetCurrentTrip(Context context) => context.GetSharedPreferences("bus", FileCreationMode.Private).GetObject<DateTrip>("current");
        public static int? GetCurrentTripExit(Context context) => context.GetSharedPreferences("bus", FileCreationMode.Private).GetInt("exit");
        /// <summary>
        /// With nothing saved, the default of 0 ticks gives DateTime.MinValue.
        /// </summary>
        public static DateTime GetCurrentTripSavedTime(Context context) => new DateTime(context.GetSharedPreferences("bus", FileCreationMode.Private).GetLong("savedat", default));
        /// <summary>
        /// Saving a new trip also removes "exit", so the previous trip's exit is not carried over,
        /// and stamps "savedat" with the current ticks.
        /// </summary>
        public static void SetCurrentTrip(Context context, DateTrip trip) => context.GetSharedPreferences("bus", FileCreationMode.Private).Edit().PutObject("current", trip).Remove("exit").PutLong("savedat", DateTime.Now.Ticks).Apply();
        public static void SetCurrentTripExit(Context context, int? exit)
        {
            var editor = context.GetSharedPreferences("bus", FileCreationMode.Private).Edit();
            // A null exit removes the key instead of storing a value.
            if (exit != null) editor.PutInt("exit", (int)exit);
            else editor.Remove("exit");
            editor.Apply();
        }




        public static string GetUserName(Context context) => PreferenceManager.GetDefaultSharedPreferences(context).GetString("name", null);
        public static void SetUserName(Context context, string name) => PreferenceManager.GetDefaultSharedPreferences(context).Edit().PutString("name", name).Apply();

        /// <summary>
        /// If nothing is stored, the default 0 reads back as NotLaunched.
        /// </summary>
        public static OnboardingResult GetOnboardingResult(Context context) => (OnboardingResult)PreferenceManager.GetDefaultSharedPreferences(context).GetInt("onboarding", (int)default);
        public static void SetOnboardingResult(Context context, OnboardingResult result) => PreferenceManager.GetDefaultSharedPreferences(context).Edit().PutInt("onboarding", (int)result).Apply();

        public static bool GetSimulationEnabled(Context context) => PreferenceManager.GetDefaultSharedPreferences(context).GetBoolean("simulation", false);
        public static void SetSimulationEnabled(Context context, bool enabled) => PreferenceManager.GetDefaultSharedPreferences(context).Edit().PutBoolean("simulation", enabled).Apply();

        /// <summary>
        /// Stored as plain ints under "onboarding", so these numeric values must stay stable.
        /// </summary>
        public enum OnboardingResult
        {
            Skipped = -1,
            NotLaunched = default,
            Finished = 1
        }
    }
}
