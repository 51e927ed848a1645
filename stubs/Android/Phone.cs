// Stand-in harness (not part of Android): the phone the app runs on, with its data folder, its UI
// thread, GPS and the console that shows the screen and takes touches. Used by example/ and tests.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Android.Emulator
{
    public sealed class Phone : IDisposable
    {
        private readonly Device device;

        /// <summary>A device with its data folder (created if missing); its UI thread starts.</summary>
        public Phone(string dataFolder)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            device = new Device(dataFolder);
            Current = this;
        }

        public static Phone Current { get; private set; }

        public Android.App.Activity TopActivity => Invoke(() => device.Top);

        /// <summary>The device user's answer to permission requests.</summary>
        public bool GrantPermissions
        {
            get => device.GrantPermissions;
            set => device.GrantPermissions = value;
        }

        /// <summary>Starts the activity as the launcher does (a new task, or the running one brought to the front).</summary>
        public void Launch(Type activityType)
        {
            Invoke(() =>
            {
                MarkShown();
                device.LaunchFromLauncher(activityType);
            });
            device.Looper.Settle(30, 2000);
        }

        /// <summary>What the console prints for the current screen.</summary>
        public string Screen() => Invoke(() => PhoneConsole.Render(device));

        /// <summary>Runs one console command, lets posted work settle briefly and returns the screen (after a one-line error if the command failed).</summary>
        public string Run(string command)
        {
            var parts = (command ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string error = null;
            if (parts.Length == 0 || parts[0] == "show" || parts[0] == "quit")
                return Screen();
            switch (parts[0])
            {
                case "help":
                    return PhoneConsole.Help + "\n" + Screen();
                case "wait":
                    double seconds = parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 1;
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    break;
                default:
                    try
                    {
                        Invoke(() =>
                        {
                            MarkShown();
                            PhoneConsole.Execute(device, parts[0], parts.Skip(1).ToArray());
                        });
                    }
                    catch (RefusedException e)
                    {
                        error = "error: " + e.Message;
                    }
                    catch (Exception e)
                    {
                        // The app threw while handling the touch: on a phone it would stop.
                        device.Crash(e);
                    }
                    break;
            }
            device.Looper.Settle(30, 1000);
            var screen = Screen();
            return error == null ? screen : error + "\n" + screen;
        }

        public string WaitFor(string text, int timeoutMs = 20000) => WaitFor(screen => screen.Contains(text), timeoutMs, "\"" + text + "\"");

        public string WaitFor(Func<string, bool> condition, int timeoutMs = 20000) => WaitFor(condition, timeoutMs, "the condition");

        private string WaitFor(Func<string, bool> condition, int timeoutMs, string what)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                var screen = Screen();
                if (condition(screen))
                    return screen;
                if (DateTime.UtcNow > end)
                    throw new TimeoutException($"Waited {timeoutMs} ms for {what}; the screen was:\n{screen}");
                Thread.Sleep(50);
            }
        }

        public void Invoke(Action action) => device.Looper.Invoke(() => { action(); return 0; });
        public T Invoke<T>(Func<T> func) => device.Looper.Invoke(func);

        /// <summary>A GPS fix: the last known location and every location listener, on the UI thread.</summary>
        public void Fix(double latitude, double longitude) => Invoke(() => device.LocationManager.Fix(latitude, longitude));

        /// <summary>Prints the screen, then runs commands line by line until "quit" or the end of input.</summary>
        public void RunConsole(TextReader input, TextWriter output)
        {
            output.WriteLine(Screen());
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0)
                    continue;
                output.WriteLine();
                output.WriteLine(Run(line.Trim()));
            }
        }

        /// <summary>Stops the UI thread; the device's singletons go with it.</summary>
        public void Dispose()
        {
            device.Looper.Quit();
            if (Device.Current == device)
                Device.Current = null;
            if (Current == this)
                Current = null;
        }

        /// <summary>Toasts and crashes are shown from the next command on only once.</summary>
        private void MarkShown()
        {
            lock (device.Toasts)
                device.ToastMark = device.Toasts.Count;
            lock (device.Crashes)
                device.CrashMark = device.Crashes.Count;
        }
    }
}
