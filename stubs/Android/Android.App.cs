// Stand-in for Mono.Android: Android.App (activities, services, dialogs, notifications, pending
// intents) running on the stand-in phone's UI thread.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Emulator;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public Type ParentActivity { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    public class Application : Context
    {
        /// <summary>The running phone's application context.</summary>
        public static Context Context => Device.Current?.Application;
    }

    public class Activity : Context
    {
        private bool started, resumed;
        private DecorView decor;
        internal ActivityAttribute Attribute;
        internal int Theme;
        internal bool IsDestroyed { get; private set; }
        internal bool IsResumed => resumed;
        internal readonly IBinder Token = new WindowToken();

        public Intent Intent { get; set; }
        public string Title { get; set; }
        public View CurrentFocus { get; internal set; }
        internal LayoutInflater LayoutInflater => LayoutInflater.From(this);
        internal MenuInflater MenuInflater => new MenuInflater(this);

        internal DecorView Decor => decor ??= new DecorView(this);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        /// <summary>
        /// This stub only records the id.
        /// </summary>
        public override void SetTheme(int resid) => Theme = resid;

        public void SetContentView(int layoutResID)
        {
            Decor.RemoveAllChildren();
            LayoutInflater.Inflate(layoutResID, Decor, true);
        }

        public View FindViewById(int id) => Decor.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void RunOnUiThread(Action action) => Device.RunOnUiThread(action);

        public void Finish() => Device.Finish(this);

        public override void StartActivity(Intent intent) => Device.StartActivity(intent);

        public void RequestPermissions(string[] permissions, int requestCode) => Device.RequestPermissions(this, permissions, requestCode);

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        /// <summary>Back: as Android, the key goes to the activity first, and unhandled it finishes.</summary>
        public virtual bool OnKeyUp([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode != Keycode.Back)
                return false;
            OnBackPressed();
            return true;
        }

        /// <summary>
        /// Here this is internal and cannot be overridden, so an activity cannot change back
        /// handling. On Android, OnBackPressed is a public overridable method whose default also
        /// finishes the activity.
        /// </summary>
        internal void OnBackPressed() => Finish();

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        #region Run by the phone

        internal void PerformCreate()
        {
            if (Attribute?.Theme != null)
                Theme = Resources.Table.ResolveId(Attribute.Theme);
            // This stub always passes a null Bundle. Android instead hands back the state it saved
            // before the activity was recreated.
            OnCreate(null);
            OnCreated();
        }

        internal void PerformStart()
        {
            if (started || IsDestroyed)
                return;
            started = true;
            OnStart();
        }

        internal void PerformResume()
        {
            if (resumed || IsDestroyed)
                return;
            PerformStart();
            resumed = true;
            OnResume();
            OnResumed();
        }

        internal void PerformPause()
        {
            if (!resumed)
                return;
            resumed = false;
            OnPause();
            OnPaused();
        }

        internal void PerformStop()
        {
            if (!started)
                return;
            PerformPause();
            started = false;
        }

        internal void PerformDestroy()
        {
            if (IsDestroyed)
                return;
            PerformStop();
            IsDestroyed = true;
            OnDestroyed();
        }

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        internal virtual void OnCreated()
        {
        }

        internal virtual void OnResumed()
        {
        }

        internal virtual void OnPaused()
        {
        }

        internal virtual void OnDestroyed()
        {
        }

        /// <summary>The options menu as Android makes it: the activity's items, then (FragmentActivity) its fragments'.</summary>
        internal virtual MenuBuilder CreateOptionsMenu()
        {
            var menu = new MenuBuilder();
            return OnCreateOptionsMenu(menu) ? menu : new MenuBuilder();
        }

        internal virtual bool DispatchOptionsItemSelected(IMenuItem item) => OnOptionsItemSelected(item);

        /// <summary>Whether an Up button is shown (AppCompatActivity with DisplayHomeAsUp).</summary>
        internal virtual bool ShowsUp => false;

        internal virtual string Subtitle => null;
        internal virtual string ScreenTitle => Title;

        private sealed class WindowToken : Java.Lang.Object, IBinder
        {
        }

        #endregion
    }

    public enum StartCommandResult
    {
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3
    }

    [Flags]
    public enum StartCommandFlags
    {
    }

    public abstract class Service : Context
    {
        internal int? ForegroundId;

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }

        public void StartForeground(int id, Notification notification)
        {
            if (!Device.Notify(id, notification))
                throw new InvalidOperationException("android.app.RemoteServiceException: Bad notification for startForeground: invalid channel " + (notification.ChannelId ?? "null"));
            ForegroundId = id;
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && ForegroundId is int id)
                Device.Cancel(id);
            ForegroundId = null;
        }

        public void StopSelf() => Device.StopService(this);
    }

    #region Dialogs

    public class Dialog : Java.Lang.Object
    {
        internal readonly Context Context;
        internal Activity Owner;
        internal bool Cancelable = true;
        internal bool CanceledOnTouchOutside = true;
        internal AlertParams Alert;

        internal Dialog(Context context) => Context = context;

        /// <summary>Shows it over its activity; as Android, it needs a running activity and the UI thread.</summary>
        public void Show()
        {
            var device = Context.Device;
            if (!device.Looper.IsCurrentThread)
                throw new InvalidOperationException("java.lang.RuntimeException: Can't create handler inside thread that has not called Looper.prepare()");
            Owner = Context as Activity;
            if (Owner == null || Owner.IsDestroyed || !device.Stack.Contains(Owner))
                throw new InvalidOperationException("android.view.WindowManager$BadTokenException: Unable to add window -- token is not valid; is your activity running?");
            if (!device.Dialogs.Contains(this))
                device.Dialogs.Add(this);
        }

        /// <summary>
        /// Dismiss is internal here, so app code cannot close a dialog itself. On Android, Dismiss
        /// is public.
        /// </summary>
        internal void Dismiss() => Context.Device.Dialogs.Remove(this);
        public void SetCanceledOnTouchOutside(bool cancel) => CanceledOnTouchOutside = cancel;

        /// <summary>The lines the console shows for it.</summary>
        internal virtual IEnumerable<string> Render()
        {
            var head = string.Join(" — ", new[] { Alert?.Title, Alert?.Message }.Where(s => !string.IsNullOrEmpty(s)));
            yield return ("dialog: " + head).TrimEnd();
            for (int i = 0; Alert?.Items != null && i < Alert.Items.Length; i++)
                yield return $"  {i + 1}. {Alert.Items[i]}";
            foreach (var button in Alert?.Buttons ?? new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>())
                yield return $"  [{AlertParams.ButtonName(button.Key)}] {button.Value.Text}";
        }

        internal void ClickItem(int index)
        {
            if (Alert?.Items == null || index < 0 || index >= Alert.Items.Length)
                throw new ArgumentException("the dialog has no item " + (index + 1));
            Alert.ItemsHandler?.Invoke(this, new DialogClickEventArgs(index));
            Dismiss();
        }

        internal virtual void ClickButton(int which)
        {
            if (Alert == null || !Alert.Buttons.TryGetValue(which, out var button))
                throw new ArgumentException("the dialog has no " + AlertParams.ButtonName(which) + " button");
            button.Handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }
    }

    /// <summary>What an alert dialog builder collects (shared by Android.App and Support v7 builders).</summary>
    internal sealed class AlertParams
    {
        internal const int Positive = -1, Negative = -2, Neutral = -3;
        internal readonly Context Context;
        internal string Title, Message;
        internal string[] Items;
        internal EventHandler<DialogClickEventArgs> ItemsHandler;
        internal readonly SortedDictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons = new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
        internal bool Cancelable = true;

        internal AlertParams(Context context) => Context = context;

        internal string Text(int resId) => Context.GetString(resId);

        internal static string ButtonName(int which) => which == Positive ? "positive" : which == Negative ? "negative" : "neutral";

        internal T Apply<T>(T dialog) where T : Dialog
        {
            dialog.Alert = this;
            dialog.Cancelable = Cancelable;
            return dialog;
        }
    }

    public class AlertDialog : Dialog
    {
        internal AlertDialog(Context context) : base(context)
        {
        }

        public class Builder : Java.Lang.Object
        {
            private readonly AlertParams p;

            public Builder(Context context) => p = new AlertParams(context);

            public Builder SetTitle(int titleId) => SetTitle(p.Text(titleId));
            public Builder SetTitle(string title) { p.Title = title; return this; }
            public Builder SetMessage(int messageId) => SetMessage(p.Text(messageId));
            public Builder SetMessage(string message) { p.Message = message; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { p.Items = items; p.ItemsHandler = handler; return this; }
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(p.Text(textId), handler);
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { p.Buttons[AlertParams.Positive] = (text, handler); return this; }
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNegativeButton(p.Text(textId), handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { p.Buttons[AlertParams.Negative] = (text, handler); return this; }
            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNeutralButton(p.Text(textId), handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { p.Buttons[AlertParams.Neutral] = (text, handler); return this; }
            public Builder SetCancelable(bool cancelable) { p.Cancelable = cancelable; return this; }
            public AlertDialog Show()
            {
                var dialog = p.Apply(new AlertDialog(p.Context));
                dialog.Show();
                return dialog;
            }
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        private readonly EventHandler<DateSetEventArgs> callBack;
        internal DateTime Date;

        public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            this.callBack = callBack;
            Date = new DateTime(year, monthOfYear + 1, dayOfMonth);
            Alert = new AlertParams(context);
            // The buttons get fixed English labels. Android's labels follow the device's language.
            Alert.Buttons[AlertParams.Positive] = ("OK", null);
            Alert.Buttons[AlertParams.Negative] = ("Cancel", null);
        }

        internal override IEnumerable<string> Render() => base.Render().Skip(1).Prepend("dialog: date " + Date.ToString("yyyy-MM-dd"));

        internal override void ClickButton(int which)
        {
            if (which == AlertParams.Positive)
                callBack?.Invoke(this, new DateSetEventArgs(Date.Year, Date.Month - 1, Date.Day));
            base.ClickButton(which);
        }

        public class DateSetEventArgs : EventArgs
        {
            internal DateSetEventArgs(int year, int monthOfYear, int dayOfMonth) => Date = new DateTime(year, monthOfYear + 1, dayOfMonth);
            public DateTime Date { get; }
        }
    }

    public class TimePickerDialog : AlertDialog
    {
        private readonly EventHandler<TimeSetEventArgs> callBack;
        internal int HourOfDay, Minute;

        public TimePickerDialog(Context context, EventHandler<TimeSetEventArgs> callBack, int hourOfDay, int minute, bool is24HourView) : base(context)
        {
            this.callBack = callBack;
            HourOfDay = hourOfDay;
            Minute = minute;
            Alert = new AlertParams(context);
            Alert.Buttons[AlertParams.Positive] = ("OK", null);
            Alert.Buttons[AlertParams.Negative] = ("Cancel", null);
        }

        internal override IEnumerable<string> Render() => base.Render().Skip(1).Prepend($"dialog: time {HourOfDay:00}:{Minute:00}");

        internal override void ClickButton(int which)
        {
            if (which == AlertParams.Positive)
                callBack?.Invoke(this, new TimeSetEventArgs(HourOfDay, Minute));
            base.ClickButton(which);
        }

        public class TimeSetEventArgs : EventArgs
        {
            internal TimeSetEventArgs(int hourOfDay, int minute)
            {
                HourOfDay = hourOfDay;
                Minute = minute;
            }

            public int HourOfDay { get; }
            public int Minute { get; }
        }
    }

    #endregion

    #region Notifications

    public sealed class Notification : Java.Lang.Object
    {
        internal string Title, Text, BigText, ChannelId;
        internal int SmallIcon;
        internal PendingIntent ContentIntent;
        internal readonly List<(int Icon, string Title, PendingIntent Intent)> Actions = new List<(int, string, PendingIntent)>();
        internal bool OnlyAlertOnce, Ongoing, AutoCancel;
    }

    public enum NotificationImportance
    {
        Default = 3
    }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        internal readonly string Id;

        /// <summary>
        /// The name and importance are dropped and only the id is kept, and
        /// CreateNotificationChannel records just that id. Android stores the name, importance and
        /// description and shows them in the system settings.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) => Id = id;

        public string Description { get; set; }
    }

    public sealed class NotificationManager : Java.Lang.Object
    {
        private readonly Device device;
        private NotificationManager(Device device) => this.device = device;

        public static NotificationManager FromContext(Context context) => new NotificationManager(context.Device);

        public void CreateNotificationChannel(NotificationChannel channel) => device.Channels.Add(channel.Id);
    }

    [Flags]
    public enum PendingIntentFlags
    {
        CancelCurrent = 0x10000000
    }

    /// <summary>
    /// A kept Intent sent later by the phone (a notification touch). As Android: one per kind,
    /// request code and class; CancelCurrent cancels the old one, without it the old one is given
    /// back unchanged.
    /// </summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        private enum Kind { Activity, Service, ForegroundService }

        private readonly Device device;
        private readonly Kind kind;
        private readonly int requestCode;
        private readonly Intent intent;
        private bool cancelled;

        private PendingIntent(Device device, Kind kind, int requestCode, Intent intent)
        {
            this.device = device;
            this.kind = kind;
            this.requestCode = requestCode;
            this.intent = intent;
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(context, Kind.Activity, requestCode, intent, flags);
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(context, Kind.Service, requestCode, intent, flags);
        public static PendingIntent GetForegroundService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(context, Kind.ForegroundService, requestCode, intent, flags);

        private static PendingIntent Get(Context context, Kind kind, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            var device = context.Device;
            // A match needs only the same kind, request code and component. On Android the intents
            // must also agree in action, data, type and categories, so two intents for one class
            // that differ only in action share one PendingIntent here but not on Android.
            var existing = device.PendingIntents.FirstOrDefault(p => p.kind == kind && p.requestCode == requestCode && p.intent.Component == intent.Component);
            if (existing != null)
            {
                if (!flags.HasFlag(PendingIntentFlags.CancelCurrent))
                    return existing;
                existing.cancelled = true;
                device.PendingIntents.Remove(existing);
            }
            var created = new PendingIntent(device, kind, requestCode, intent.Copy());
            device.PendingIntents.Add(created);
            return created;
        }

        internal void Send()
        {
            if (cancelled)
                throw new InvalidOperationException("android.app.PendingIntent$CanceledException: the pending intent was cancelled");
            if (kind == Kind.Activity)
                device.StartActivity(intent.Copy().AddFlags(ActivityFlags.NewTask));
            else
                device.StartService(intent);
        }
    }

    #endregion
}
