// Stand-in for Mono.Android: Android.Content (Context, Intent, shared preferences), Android.Content.PM,
// Android.Content.Res (resources from the app's Resources/values) and Android.Preferences.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.Res;
using Android.Emulator;
using Android.OS;

namespace Android.Content
{
    /// <summary>
    /// Context ties itself to the currently running Device and routes resources, activity and
    /// service starts, and preference files through it. Intent holds a target type and a Bundle of
    /// extras, which is copied by Copy and when Extras is read. SharedPreferences loads a
    /// shared_prefs XML file once. Its Editor collects changes, and Write merges them into the map
    /// under a lock, rewriting the whole file only when some value differs. Resources hands lookups
    /// to a ResourceTable and formats the results with JavaFormat.
    /// </summary>
    public abstract class Context : Java.Lang.Object
    {
        /// <summary>The phone this context lives on.</summary>
        internal readonly Device Device;

        protected Context()
        {
            Device = Device.Current ?? throw new InvalidOperationException("No phone is running (create an Android.Emulator.Phone first).");
        }

        public virtual Resources Resources => Device.Resources;

        public string GetString(int resId) => Resources.GetString(resId);
        public string GetString(int resId, params object[] formatArgs) => Resources.GetString(resId, formatArgs);

        /// <summary>
        /// This does nothing in this stub, whereas Android applies the theme to the context.
        /// </summary>
        public virtual void SetTheme(int resid)
        {
        }

        public virtual void StartActivity(Intent intent) => Device.StartActivity(intent);
        public virtual ComponentName StartService(Intent service) => Device.StartService(service);
        public virtual ComponentName StartForegroundService(Intent service) => Device.StartService(service);

        /// <summary>
        /// The mode is ignored in this stub, whereas Android uses it for the file's access mode.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => Device.GetPreferences(name);
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000
    }

    public enum FileCreationMode
    {
        Private = 0
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        /// <summary>
        /// Both names are dropped in this stub, whereas Android keeps them for getPackageName and
        /// getClassName.
        /// </summary>
        public ComponentName(string pkg, string cls)
        {
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) => Which = which;
        public int Which { get; }
    }

    /// <summary>An explicit intent: the class to start and its extras.</summary>
    public class Intent : Java.Lang.Object
    {
        internal readonly Type Component;
        private Bundle extras;

        /// <summary>
        /// The context argument is ignored in this stub, whereas Android takes the package name
        /// from it for the component.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        internal Intent Copy()
        {
            var copy = new Intent(null, Component) { Flags = Flags };
            if (extras != null)
                copy.extras = new Bundle(extras);
            return copy;
        }

        public ActivityFlags Flags { get; set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        /// <summary>A copy of the extras, or null when there are none.</summary>
        public Bundle Extras => extras == null ? null : new Bundle(extras);

        public bool HasExtra(string name) => extras != null && extras.Map.ContainsKey(name);

        private Intent Put(string name, object value)
        {
            (extras ??= new Bundle()).Map[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, double value) => Put(name, value);

        public Intent PutExtras(Bundle extras)
        {
            foreach (var pair in extras.Map)
                Put(pair.Key, pair.Value);
            return this;
        }

        public void RemoveExtra(string name) => extras?.Map.Remove(name);

        /// <summary>As Android: a missing key or a value of another type gives the default.</summary>
        private T Get<T>(string name, T defaultValue) => extras != null && extras.Map.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;

        public string GetStringExtra(string name) => Get<string>(name, null);
        public int GetIntExtra(string name, int defaultValue) => Get(name, defaultValue);
        public bool GetBooleanExtra(string name, bool defaultValue) => Get(name, defaultValue);
        public long GetLongExtra(string name, long defaultValue) => Get(name, defaultValue);
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool GetBoolean(string key, bool defValue);
        ICollection<string> GetStringSet(string key, ICollection<string> defValues);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values);
        ISharedPreferencesEditor Remove(string key);
        void Apply();
        bool Commit();
    }

    /// <summary>
    /// A preferences file in the device's data folder (shared_prefs/NAME.xml, in Android's own
    /// format), read once and written on every Apply or Commit that changes a value.
    /// </summary>
    internal sealed class SharedPreferences : ISharedPreferences
    {
        private readonly string file;
        private readonly Dictionary<string, object> map = new Dictionary<string, object>();

        internal SharedPreferences(string file)
        {
            this.file = file;
            if (!File.Exists(file))
                return;
            foreach (var e in XDocument.Load(file).Root.Elements())
            {
                string name = (string)e.Attribute("name"), value = (string)e.Attribute("value");
                map[name] = e.Name.LocalName switch
                {
                    "string" => e.Value,
                    "int" => int.Parse(value, CultureInfo.InvariantCulture),
                    "long" => long.Parse(value, CultureInfo.InvariantCulture),
                    "boolean" => value == "true",
                    "set" => new HashSet<string>(e.Elements().Select(s => s.Value)),
                    _ => throw new InvalidDataException("Unknown preference type " + e.Name.LocalName + " in " + file)
                };
            }
        }

        /// <summary>As Android: a missing key gives the default, a value of another type throws.</summary>
        private T Get<T>(string key, T defValue)
        {
            lock (map)
            {
                if (!map.TryGetValue(key, out var value))
                    return defValue;
                if (value is T typed)
                    return typed;
                throw new InvalidCastException($"java.lang.ClassCastException: preference {key} is a {value.GetType().Name}, not a {typeof(T).Name}");
            }
        }

        public string GetString(string key, string defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);

        /// <summary>As Android: the set held, which the caller must not change.</summary>
        public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get<HashSet<string>>(key, null) ?? defValues;

        public ISharedPreferencesEditor Edit() => new Editor(this);

        private void Write(Dictionary<string, object> changes)
        {
            lock (map)
            {
                bool changed = false;
                foreach (var change in changes)
                {
                    // As Android: a value equal to the one held (a set of the same strings) is no change.
                    map.TryGetValue(change.Key, out var old);
                    if (Equals(old, change.Value) || old is HashSet<string> set && change.Value is HashSet<string> values && set.SetEquals(values))
                        continue;
                    changed = true;
                    if (change.Value == null)
                        map.Remove(change.Key);
                    else
                        map[change.Key] = change.Value;
                }
                if (!changed)
                    return;
                var root = new XElement("map", map.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value switch
                {
                    string s => new XElement("string", new XAttribute("name", p.Key), s),
                    int i => new XElement("int", new XAttribute("name", p.Key), new XAttribute("value", i)),
                    long l => new XElement("long", new XAttribute("name", p.Key), new XAttribute("value", l)),
                    bool b => new XElement("boolean", new XAttribute("name", p.Key), new XAttribute("value", b ? "true" : "false")),
                    HashSet<string> set => new XElement("set", new XAttribute("name", p.Key), set.Select(s => new XElement("string", s))),
                    _ => null
                }));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var writer = System.Xml.XmlWriter.Create(file, new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true }))
                    new XDocument(new XDeclaration("1.0", "utf-8", "yes"), root).Save(writer);
            }
        }

        private sealed class Editor : ISharedPreferencesEditor
        {
            private readonly SharedPreferences prefs;
            private readonly Dictionary<string, object> changes = new Dictionary<string, object>();

            internal Editor(SharedPreferences prefs) => this.prefs = prefs;

            private ISharedPreferencesEditor Put(string key, object value)
            {
                changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Put(key, values == null ? null : new HashSet<string>(values));
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);

            /// <summary>
            /// The file is written at once on the calling thread here, whereas Android commits to
            /// memory and writes to disk in the background.
            /// </summary>
            public void Apply() => prefs.Write(changes);

            public bool Commit()
            {
                prefs.Write(changes);
                // This always returns true in this stub, since a failing write throws instead;
                // Android returns false when the write fails.
                return true;
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's resources: strings, plurals and string arrays from Resources/values.</summary>
    public class Resources : Java.Lang.Object
    {
        private readonly ResourceTable table;

        internal Resources(ResourceTable table) => this.table = table;

        /// <summary>The framework's resources; the stand-in has only the display metrics.</summary>
        public static Resources System { get; } = new Resources(null);

        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();

        /// <summary>
        /// Asking the System resources for an app resource throws KeyNotFoundException here,
        /// whereas Android throws Resources.NotFoundException.
        /// </summary>
        internal ResourceTable Table => table ?? throw new KeyNotFoundException("The system resources hold no app resources.");

        public string GetString(int id) => Table.GetString(id);
        public string GetString(int id, params object[] formatArgs) => JavaFormat.Format(Table.GetString(id), formatArgs);
        public string GetQuantityString(int id, int quantity, params object[] formatArgs) => JavaFormat.Format(Table.GetQuantityString(id, quantity), formatArgs);
        public string[] GetStringArray(int id) => Table.GetStringArray(id);
    }
}

namespace Android.Preferences
{
    using Android.Content;

    public sealed class PreferenceManager
    {
        /// <summary>The app's default preferences file, PACKAGE_preferences.</summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => context.GetSharedPreferences(context.Device.Resources.Table.PackageName + "_preferences", FileCreationMode.Private);
    }
}
