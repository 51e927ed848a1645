/*
 * Extension helpers that carry whole objects through intents and shared preferences as JSON
 * strings, read missing ints as null via an int.MinValue sentinel, start services as foreground
 * services on O and later, and do small activity, fragment and pixel tasks.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Support.V4.App;
using Newtonsoft.Json;
using System;

namespace Schedules.Helpers
{
    static class AndroidExtensions
    {
        #region Intent

        /// <summary>
        /// Instance methods win over extensions, so an int or bool goes to Android's own PutExtra;
        /// only values no Intent overload accepts, such as a trip, become JSON.
        /// </summary>
        public static Intent PutExtra<T>(this Intent i, string key, T obj)       => i.PutExtra(key, JsonConvert.SerializeObject(obj));
        /// <summary>
        /// A missing key reads as "null", which gives null for reference types.
        /// </summary>
        public static T GetExtra<T>     (this Intent i, string key)              => JsonConvert.DeserializeObject<T>(i.GetStringExtra(key) ?? "null");
        /// <summary>
        /// A stored int.MinValue cannot be told from absence and also reads as null.
        /// </summary>
        public static int? GetIntExtra  (this Intent i, string key)              { int val = i.GetIntExtra(key, int.MinValue); return val == int.MinValue ? (int?)null : val; }
        public static T TakeJavaExtra<T>(this Intent i, string key, T defaultValue = default)  where T : Java.Lang.Object
        {
            // The extra is removed only when it has the requested type, so a second call returns
            // the default; a value of another type is left in place.
            if (!i.HasExtra(key) || (!(i.Extras.Get(key) is T value))) return defaultValue;
            i.RemoveExtra(key); return value;
        }

        #endregion

        #region ISharedPreference

        public static ISharedPreferencesEditor PutObject<T>(this ISharedPreferencesEditor e, string key, T obj) => e.PutString(key, JsonConvert.SerializeObject(obj));
        public static T GetObject<T>(this ISharedPreferences p, string key) => JsonConvert.DeserializeObject<T>(p.GetString(key, "null"));
        public static int? GetInt(this ISharedPreferences p, string key)    { int val = p.GetInt(key, int.MinValue); return val == int.MinValue ? (int?)null : val; }

        #endregion

        public static void StartForegroundServiceCompat<T>(this Context context, Bundle args = null) where T : Service
        {
            Intent i = new Intent(context, typeof(T));
            if (args != null) 
                i.PutExtras(args);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O) context.StartForegroundService(i);
            else context.StartService(i);
        }

        public static ComponentName StartForegroundServiceCompat(this Context context, Intent intent)
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
                return context.StartService(intent);
            return context.StartForegroundService(intent);
        }

        public static void GoToMainAndResume(this Activity activity)
        {
            activity.StartActivity(new Intent(activity, typeof(Activities.MainActivity)).AddFlags(ActivityFlags.ClearTop).PutExtra("resume", true));
            activity.Finish();
        }

        /// <summary>
        /// Scales by density over 160 dpi: at 480 dpi, 8 dp gives 24 px. The result is truncated,
        /// so 1.5 dp at 240 dpi gives 2.
        /// </summary>
        public static int DpToPx(this float dp) => (int)(dp * ((int)Resources.System.DisplayMetrics.DensityDpi / 160f));

        /// <summary>
        /// Detaching and reattaching recreates the fragment's view; a null fragment or manager does
        /// nothing.
        /// </summary>
        public static void Reload(this Android.Support.V4.App.Fragment fragment) => fragment?.FragmentManager?.BeginTransaction().Detach(fragment).Attach(fragment).CommitAllowingStateLoss();
    }
}
