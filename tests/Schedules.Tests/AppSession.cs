using Android.Emulator;
using System;
using System.IO;
using System.Linq;

namespace Schedules.Tests
{
    /// <summary>
    /// The app on a fresh stand-in phone: a new data folder, MainActivity launched as the launcher
    /// does, and the onboarding skipped unless a test wants it. Use inside the "server" collection.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        public Phone Phone { get; private set; }
        public string Folder { get; }

        public AppSession(bool skipOnboarding = true)
        {
            Folder = Path.Combine(Path.GetTempPath(), "schedules-test-" + Guid.NewGuid().ToString("N"));
            Start();
            if (skipOnboarding)
            {
                Phone.WaitFor("skip: Skip");
                Run("tap skip");
            }
        }

        /// <summary>Launches the app as the launcher does, on a new phone that keeps this data folder.</summary>
        public string Start()
        {
            Phone = new Phone(Folder);
            Phone.Launch(typeof(Activities.MainActivity));
            return Phone.Screen();
        }

        /// <summary>Ends the phone, as when it is turned off; the data folder stays.</summary>
        public void Stop() => Phone.Dispose();

        /// <summary>The indented lines under the first line of the screen that starts with the heading: a list's rows, a dialog's items.</summary>
        public static string[] Lines(string screen, string heading)
            => screen.Split('\n').SkipWhile(l => !l.StartsWith(heading)).Skip(1).TakeWhile(l => l.StartsWith("  ")).ToArray();

        public string Run(string command) => Phone.Run(command);
        public string WaitFor(string text) => Phone.WaitFor(text);

        public void Dispose()
        {
            Phone.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
