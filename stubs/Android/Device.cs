// Stand-in for the phone itself: the main looper (UI thread), the activity stack, running
// services, notifications, toasts, dialogs, runtime permissions and the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Locations;
using Android.OS;
using Android.Views;

namespace Android.OS
{
    /// <summary>
    /// The main looper: one UI thread running posted messages in order, with a
    /// SynchronizationContext so that await continuations come back to it.
    /// </summary>
    public sealed class Looper
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private readonly Thread thread;
        private readonly Action<Exception> crash;
        private bool stopped;
        private int pending;
        internal long Executed { get; private set; }

        internal Looper(Action<Exception> crash)
        {
            this.crash = crash;
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.CurrentCulture = thread.CurrentUICulture = CultureInfo.DefaultThreadCurrentCulture;
            thread.Start();
        }

        internal bool IsCurrentThread => Thread.CurrentThread == thread;

        internal void Post(Action action)
        {
            lock (queue)
            {
                if (stopped)
                    return;
                queue.Enqueue(action);
                pending++;
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>Runs on the UI thread and waits; exceptions come back to the caller.</summary>
        internal T Invoke<T>(Func<T> func)
        {
            if (IsCurrentThread)
                return func();
            T result = default;
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                lock (queue)
                {
                    if (stopped)
                        throw new ObjectDisposedException("Phone", "The phone is switched off.");
                    queue.Enqueue(() =>
                    {
                        try { result = func(); }
                        catch (Exception e) { error = ExceptionDispatchInfo.Capture(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e); }
                        finally { done.Set(); }
                    });
                    pending++;
                    Monitor.PulseAll(queue);
                }
                while (!done.Wait(100))
                    lock (queue)
                        if (stopped)
                            throw new ObjectDisposedException("Phone", "The phone was switched off.");
            }
            error?.Throw();
            return result;
        }

        /// <summary>Waits until no message is queued or running and none has run for quietMs (at most maxMs).</summary>
        internal void Settle(int quietMs, int maxMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(maxMs);
            while (DateTime.UtcNow < end)
            {
                long before;
                lock (queue)
                {
                    while (pending > 0 && !stopped && DateTime.UtcNow < end)
                        Monitor.Wait(queue, 20);
                    before = Executed;
                }
                Thread.Sleep(quietMs);
                lock (queue)
                    if (pending == 0 && Executed == before)
                        return;
            }
        }

        internal void Quit()
        {
            lock (queue)
            {
                stopped = true;
                queue.Clear();
                Monitor.PulseAll(queue);
            }
            if (!IsCurrentThread)
                thread.Join(2000);
        }

        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this));
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopped)
                        Monitor.Wait(queue);
                    if (stopped)
                        return;
                    action = queue.Dequeue();
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // A message that throws is recorded through crash and the loop goes on with
                    // the next one, whereas on Android an exception left uncaught on the main
                    // thread ends the app's process.
                    crash(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e);
                }
                finally
                {
                    lock (queue)
                    {
                        pending--;
                        Executed++;
                        Monitor.PulseAll(queue);
                    }
                }
            }
        }

        private sealed class UiContext : SynchronizationContext
        {
            private readonly Looper looper;
            internal UiContext(Looper looper) => this.looper = looper;
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => looper.Invoke(() => { d(state); return 0; });
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}

namespace Android.Emulator
{
    internal sealed class Device
    {
        internal static Device Current;

        internal readonly string DataFolder;
        internal readonly Looper Looper;
        internal readonly Application Application;
        internal readonly List<Activity> Stack = new List<Activity>();
        internal readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
        internal readonly List<(int Id, Notification Notification)> Notifications = new List<(int, Notification)>();
        internal readonly HashSet<string> Channels = new HashSet<string>();
        internal readonly List<PendingIntent> PendingIntents = new List<PendingIntent>();
        internal readonly List<Dialog> Dialogs = new List<Dialog>();
        internal readonly List<string> Toasts = new List<string>();
        internal readonly List<string> Crashes = new List<string>();
        internal Support.V7.Widget.PopupMenu Popup;
        internal int ToastMark, CrashMark;
        internal bool GrantPermissions = true;
        private readonly Dictionary<string, SharedPreferences> preferences = new Dictionary<string, SharedPreferences>();
        private readonly HashSet<string> granted;
        private Resources resources;
        private LocationManager locationManager;
        private int startId;

        internal Device(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            Current = this;
            Looper = new Looper(Crash);
            Application = new Application();
            granted = new HashSet<string>(File.Exists(PermissionsFile) ? File.ReadAllLines(PermissionsFile) : new string[0]);
        }

        internal Resources Resources => resources ??= new Resources(ResourceTable.Load());
        internal LocationManager LocationManager => locationManager ??= new LocationManager(this);
        internal Activity Top => Stack.Count > 0 ? Stack[Stack.Count - 1] : null;

        /// <summary>An exception that reached the looper: on a phone the app would stop; here it is reported.</summary>
        internal void Crash(Exception e)
        {
            var site = e.TargetSite == null ? "" : $" (in {e.TargetSite.DeclaringType?.Name}.{e.TargetSite.Name})";
            lock (Crashes)
                Crashes.Add($"{e.GetType().Name}: {e.Message}{site}");
        }

        internal void RunOnUiThread(Action action)
        {
            if (Looper.IsCurrentThread)
                action();
            else
                Looper.Post(action);
        }

        internal void Toast(string text)
        {
            lock (Toasts)
                Toasts.Add(text);
        }

        #region Preferences and permissions

        internal ISharedPreferences GetPreferences(string name)
        {
            lock (preferences)
            {
                if (!preferences.TryGetValue(name, out var prefs))
                    preferences[name] = prefs = new SharedPreferences(Path.Combine(DataFolder, "shared_prefs", name + ".xml"));
                return prefs;
            }
        }

        private string PermissionsFile => Path.Combine(DataFolder, "runtime-permissions.txt");

        internal Permission CheckPermission(string permission)
        {
            lock (granted)
                return granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        /// <summary>The device's user answers as GrantPermissions says; the answer is posted back to the activity.</summary>
        internal void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Looper.Post(() =>
            {
                var results = permissions.Select(p =>
                {
                    lock (granted)
                    {
                        // Any permission name is granted while GrantPermissions is set, whereas
                        // Android at once denies a permission that the app's manifest does not
                        // declare, and shows a dialog for the others.
                        if (!granted.Contains(p) && GrantPermissions)
                        {
                            granted.Add(p);
                            File.WriteAllLines(PermissionsFile, granted);
                        }
                        return granted.Contains(p) ? Permission.Granted : Permission.Denied;
                    }
                }).ToArray();
                // The result comes with no pause or resume of the activity, while on Android the
                // permission dialog pauses it and it resumes once the user answers.
                if (!activity.IsDestroyed)
                    activity.OnRequestPermissionsResult(requestCode, permissions, results);
            });
        }

        #endregion

        #region Activities

        internal void StartActivity(Intent intent)
        {
            var copy = intent.Copy();
            // Launch runs later on the looper, so a missing or wrong class ends in Crash instead
            // of reaching the caller, whereas Android's startActivity throws
            // ActivityNotFoundException to the caller at once.
            Looper.Post(() => Launch(copy));
        }

        private void Launch(Intent intent)
        {
            var type = intent.Component ?? throw new InvalidOperationException("android.content.ActivityNotFoundException: the Intent names no class");
            if (!typeof(Activity).IsAssignableFrom(type))
                throw new InvalidOperationException($"android.content.ActivityNotFoundException: {type.FullName} is not an activity");
            var attribute = type.GetCustomAttribute<ActivityAttribute>(false);
            bool singleTop = attribute?.LaunchMode == LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop);
            var top = Top;

            if (intent.Flags.HasFlag(ActivityFlags.ClearTop) && Stack.FindLastIndex(a => a.GetType() == type) is int index && index >= 0)
            {
                // Those above the existing instance are finished; a standard one is recreated, a
                // single-top one takes the Intent in OnNewIntent.
                var existing = Stack[index];
                top.PerformPause();
                for (int i = Stack.Count - 1; i > index; i--)
                    Destroy(Stack[i]);
                if (singleTop)
                {
                    existing.PerformNewIntent(intent);
                    existing.PerformStart();
                    existing.PerformResume();
                    return;
                }
                Destroy(existing);
                top = Top;
            }
            else if (singleTop && top?.GetType() == type)
            {
                top.PerformPause();
                top.PerformNewIntent(intent);
                top.PerformResume();
                return;
            }

            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            activity.Attribute = attribute;
            activity.Title = attribute?.Label == null ? null : Resources.Table.Resolve(attribute.Label);
            top?.PerformPause();
            Stack.Add(activity);
            try
            {
                activity.PerformCreate();
                activity.PerformStart();
                activity.PerformResume();
            }
            catch
            {
                // The activity failed to start: it is gone and the one below comes back.
                Stack.Remove(activity);
                top?.PerformStart();
                top?.PerformResume();
                throw;
            }
            top?.PerformStop();
        }

        /// <summary>The launcher's start: a new task, or the running task brought to the front.</summary>
        internal void LaunchFromLauncher(Type type)
        {
            if (Stack.Count > 0 && Stack[0].GetType() == type)
                return;
            // Launch reads only the SingleTop and ClearTop flags, so NewTask makes no new task
            // here: the activity is pushed onto the one stack above whatever is running.
            StartActivity(new Intent(Application, type) { Flags = ActivityFlags.NewTask });
        }

        internal void Finish(Activity activity) => Looper.Post(() =>
        {
            if (!Stack.Contains(activity))
                return;
            bool wasTop = activity == Top;
            activity.PerformPause();
            Stack.Remove(activity);
            if (wasTop && Top != null)
            {
                Top.PerformStart();
                Top.PerformResume();
            }
            Destroy(activity);
        });

        private void Destroy(Activity activity)
        {
            Stack.Remove(activity);
            activity.PerformPause();
            activity.PerformStop();
            Dialogs.RemoveAll(d => d.Owner == activity);
            if (Popup?.Owner == activity)
                Popup = null;
            activity.PerformDestroy();
        }

        #endregion

        #region Services and notifications

        internal ComponentName StartService(Intent intent)
        {
            var copy = intent.Copy();
            var type = copy.Component;
            if (type == null || !typeof(Service).IsAssignableFrom(type))
                throw new InvalidOperationException("java.lang.IllegalArgumentException: Service Intent must be explicit and name a service");
            Looper.Post(() =>
            {
                if (!Services.TryGetValue(type, out var service))
                {
                    Services[type] = service = (Service)Activator.CreateInstance(type);
                    service.OnCreate();
                }
                service.OnStartCommand(copy, 0, ++startId);
            });
            return new ComponentName(Resources.Table.PackageName, type.FullName);
        }

        internal void StopService(Service service) => Looper.Post(() =>
        {
            if (!Services.TryGetValue(service.GetType(), out var running) || running != service)
                return;
            Services.Remove(service.GetType());
            if (service.ForegroundId is int id)
                Cancel(id);
            service.OnDestroy();
        });

        /// <summary>Posts a notification, replacing the one with the same id; one with no known channel is dropped, as Android 8+ does.</summary>
        internal bool Notify(int id, Notification notification)
        {
            if (notification.ChannelId == null || !Channels.Contains(notification.ChannelId))
                return false;
            int index = Notifications.FindIndex(n => n.Id == id);
            if (index >= 0)
                Notifications[index] = (id, notification);
            else
                Notifications.Add((id, notification));
            return true;
        }

        internal void Cancel(int id) => Notifications.RemoveAll(n => n.Id == id);

        #endregion
    }
}
