// Stand-in for Mono.Android: small namespaces (Android, Android.OS, Android.Util, Android.Graphics,
// Android.Text, Android.Runtime, Android.Webkit) with the members the app uses.
using System;
using System.Collections.Generic;

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }

    /// <summary>The framework's resource ids.</summary>
    public sealed class Resource
    {
        public sealed class Id
        {
            /// <summary>The Up button of the action bar.</summary>
            public const int Home = 16908332;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        O = 26,
        P = 28
    }

    public sealed class Build
    {
        public sealed class VERSION
        {
            /// <summary>The stand-in phone runs Android 9.</summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
        }
    }

    public interface IBinder
    {
    }

    /// <summary>A key-value map of extras and arguments.</summary>
    public sealed class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();

        public Bundle()
        {
        }

        internal Bundle(Bundle other)
        {
            foreach (var pair in other.Map)
                Map[pair.Key] = pair.Value;
        }

        public void PutInt(string key, int value) => Map[key] = value;

        /// <summary>As Android: 0 when the key is missing or holds another type.</summary>
        public int GetInt(string key) => Map.TryGetValue(key, out var value) && value is int i ? i : 0;

        /// <summary>The value as a Java object: a bool comes back as Java.Lang.Boolean.</summary>
        public Java.Lang.Object Get(string key) => Map.TryGetValue(key, out var value) ? Java.Lang.Object.Wrap(value) : null;
    }
}

namespace Android.Util
{
    public enum DisplayMetricsDensity
    {
        Xxhigh = 480
    }

    public sealed class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>The stand-in's screen is a 480 dpi (xxhdpi) one.</summary>
        public DisplayMetricsDensity DensityDpi { get; } = DisplayMetricsDensity.Xxhigh;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        internal readonly int Argb;
        private Color(int argb) => Argb = argb;
        public static Color Black => new Color(unchecked((int)0xff000000));
    }

    public sealed class Typeface : Java.Lang.Object
    {
        internal readonly bool Bold;
        private Typeface(bool bold) => Bold = bold;
        public static Typeface Default { get; } = new Typeface(false);
        public static Typeface DefaultBold { get; } = new Typeface(true);
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        internal TextChangedEventArgs(IEnumerable<char> text) => Text = text;

        public IEnumerable<char> Text { get; }
    }
}

namespace Android.Webkit
{
    /// <summary>Imported by the app's NearestFragment; nothing in it is used.</summary>
    public class WebView : Android.Views.View
    {
        public WebView(Android.Content.Context context) : base(context)
        {
        }
    }
}
