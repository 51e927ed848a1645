/*
 * Drives the app through AppSession's text commands against the shared server fixture, and checks
 * what the disruption screens show against what the server holds. Disruptions are posted, listed
 * and deleted directly through OnlineDataService's static calls, so a test can set up or inspect
 * server state without going through the UI. The server's disruptions outlive each test, so
 * descriptions get a random suffix and rows are found by their text. The exception is the first
 * test, which empties the server before it starts. Each test removes what it posted, through the
 * app or through the API.
 */
using Schedules.Activities;
using Schedules.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static Schedules.DataServices.OnlineDataService;

namespace Schedules.Tests
{
    /// <summary>Disruptions on the phone: the list, the detail, adding one.</summary>
    [Collection("server")]
    public class DisruptionTests
    {
        /// <summary>
        /// The collection fixture that xUnit hands in; only its ApiUrl is read, to restore the
        /// address after the server-down check.
        /// </summary>
        readonly ServerFixture server;

        public DisruptionTests(ServerFixture server) => this.server = server;

        /// <summary>
        /// Appends eight hex digits of a new GUID, e.g. "Objížďka Zbraslav " plus eight digits, so
        /// a test can find its own row among disruptions that other tests left on the server.
        /// </summary>
        static string Unique(string what) => what + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>The number of the first row of the list that contains the text.</summary>
        static int Row(string screen, string list, string text)
        {
            var row = AppSession.Lines(screen, $"list {list}:").First(l => l.Contains(text));
            // Rows read like "  2. Road works | 0 | ...": trimming and cutting at the first dot
            // gives 2. First throws if no row holds the text, which fails the test.
            return int.Parse(row.Trim().Split('.')[0]);
        }

        /// <summary>
        /// The Carrier type shows as "Stop or carrier problem" and the one route as "Lines: 321" in
        /// the checks below; the author decides whether the app treats the disruption as its own.
        /// </summary>
        static Task<TransportDistruption> Post(string description, string author) => PostDisruptionAsync(new TransportDistruption
        {
            Type = DisruptionType.Carrier, Location = "Zbraslav", Description = description, Author = author,
            AffectedRoutes = { new Route { Id = "L321", ShortName = "321" } }
        });

        [Fact]
        public async Task ListShowsTheServersAndTheSimulatedOneAndDeletesOnesOwn()
        {
            using var app = new AppSession();
            // The server's disruptions live for the whole run; this test starts from none.
            foreach (var d in await DownloadAllDisruptionsAsync())
                await DeleteDisruptionAsync(d);
            app.Run("nav it_disruptions");
            app.WaitFor("empty: No disruptions are reported.");

            var description = Unique("Zastávka zrušena");
            // The author is the phone's InstanceID, so the app counts this disruption as its own
            // and offers to delete it further on.
            await Post(description, MainActivity.InstanceID);
            app.Run("refresh refresh");
            Assert.DoesNotContain("empty:", app.WaitFor("1. Stop or carrier problem | 0 | Place: Zbraslav | " + description));

            app.Run("row disruptions 1");
            Assert.Contains(description, app.WaitFor("activity: DisruptionActivity"));
            app.Run("back");
            app.Run("tap fab");
            app.WaitFor("title: Report a disruption");
            app.Run("back");

            // OnResume reloads the list; the old one shows until the reload ends.
            app.Phone.WaitFor(s => s.Contains(description) && !s.Split('\n').Contains("progress"));
            // Row 1 is certain to be this disruption because the list was emptied first and only
            // this one was posted.
            Assert.Contains("popup: disruption_edit (Delete)", app.Run("longrow disruptions 1"));
            app.Run("popup disruption_edit");
            app.Phone.WaitFor(s => s.Contains("list disruptions: (empty)"));
            // The deletion must reach the server, not just remove the row on the phone.
            Assert.DoesNotContain(await DownloadAllDisruptionsAsync(), d => d.Description == description);

            // Simulation mode (a long press on the departures tab's waiting screen) adds its sample.
            app.Run("nav it_departures");
            Assert.Contains("toast: Simulation mode is on", app.Run("longtap refresh_layout"));
            app.Run("nav it_disruptions");
            app.WaitFor("1. Accident | +2 | Place: Praha-Zbraslav | Průjezd směr Praha uzavřen, kolona 2 km.");
            // Not one's own: a long press offers nothing.
            Assert.DoesNotContain("popup:", app.Run("longrow disruptions 1"));

            // With the server down a refresh ends its spinners and says so.
            Environment.SetEnvironmentVariable("SCHEDULES_API_URL", "http://127.0.0.1:9/api/");
            try
            {
                app.Run("refresh refresh");
                Assert.DoesNotContain(app.WaitFor("toast: The timetable server cannot be reached").Split('\n'), l => l.StartsWith("progress"));
            }
            finally
            {
                // This is in finally so that later tests in the collection, which share this
                // process's environment, reach the fixture's server even when the assertion above
                // failed.
                Environment.SetEnvironmentVariable("SCHEDULES_API_URL", server.ApiUrl);
            }
        }

        [Fact]
        public async Task DetailVotesAndCommentsShowWhatTheServerReturns()
        {
            using var app = new AppSession();
            var description = Unique("Nástupiště uzavřeno");
            // This one has another author, so it is not the phone's own, and since the list is not
            // emptied here its row is looked up by text.
            var posted = await Post(description, "someone else");
            app.Run("nav it_disruptions");
            var screen = app.WaitFor(description);
            app.Run("row disruptions " + Row(screen, "disruptions", description));
            screen = app.WaitFor("activity: DisruptionActivity");
            Assert.Contains("1. Stop or carrier problem | 0 | Place: Zbraslav | " + description, screen);
            Assert.Contains("affected_lines: Lines: 321", screen);
            Assert.Contains("nocomments: No comments yet.", screen);

            app.Run("tap like");
            Assert.Contains("dislike: Dislike (0)", app.WaitFor("like: Like (1)"));
            // The disruption's summary row on the detail screen takes the new vote too, going from
            // 0 to +1.
            app.WaitFor("| +1 | Place: Zbraslav");
            app.Run("tap dislike");
            // A dislike after a like replaces it: the like count drops back to 0 and the summary
            // row goes to -1.
            Assert.Contains("like: Like (0)", app.WaitFor("dislike: Dislike (1)"));
            app.WaitFor("| -1 | Place: Zbraslav");

            app.Run("type name Jana");
            app.Run("type comment Pořád zavřeno");
            app.Run("tap send");
            screen = app.WaitFor("+0 / -0 | Pořád zavřeno");
            Assert.Contains("1. Jana | ", screen);
            // An exact "comment: " line means the comment box was emptied after sending.
            Assert.Contains("comment: ", screen.Split('\n'));
            app.Run("row comments 1");
            // Item 1 adds a like to the comment and item 2 a dislike that takes the like away, as
            // the counts waited for show.
            app.Run("item 1");
            app.WaitFor("+1 / -0 | Pořád zavřeno");
            app.Run("row comments 1");
            app.Run("item 2");
            app.WaitFor("+0 / -1 | Pořád zavřeno");
            app.Run("row comments 1");
            Assert.Contains("3. Delete", app.WaitFor("dialog: Comment"));
            app.Run("item 3");
            app.WaitFor("nocomments: No comments yet.");

            // The name typed is offered the next time.
            app.Run("back");
            screen = app.WaitFor(description);
            app.Run("row disruptions " + Row(screen, "disruptions", description));
            app.WaitFor("name: Jana");
            // Removed directly through the API, since the server keeps disruptions for the whole
            // run.
            await DeleteDisruptionAsync(posted);
        }

        [Fact]
        public async Task AddedDisruptionShowsInTheListOnItsLinesTripAndOnTheTripsMap()
        {
            using var app = new AppSession();
            var description = Unique("Objížďka Zbraslav");
            // This sets the phone's position, which the report should carry; it is checked against
            // the server's copy below.
            app.Run("gps 49.97417 14.37877");
            app.Run("nav it_disruptions");
            app.Run("tap fab");
            app.WaitFor("title: Report a disruption");
            app.Run("tap type");
            // Item 3 of the type list is Road works, the type the rows below expect.
            app.Run("item 3");
            app.Run("type location Praha-Zbraslav");
            app.Run("type description " + description);
            app.Run("type line 317");
            app.WaitFor("1. 317 Praha,Smíchovské nádraží");
            app.Run("choose line 1");
            app.WaitFor("affected_lines: 317");
            app.Run("tap send");
            app.WaitFor("Road works | 0 | Place: Praha-Zbraslav | " + description);
            var posted = (await DownloadAllDisruptionsAsync()).Single(d => d.Description == description);
            // Latitude and longitude are floats, so the literals are floats too, for the tuple
            // comparison to hold.
            Assert.Equal((49.97417f, 14.37877f, MainActivity.InstanceID), (posted.Latitude, posted.Longitude, posted.Author));

            // A trip of line 317 that is going now: the first one leaving Smíchov after an hour ago.
            var hourAgo = DateTime.Now.AddHours(-1);
            app.Run("nav it_search");
            StartAndSearchTests.Choose(app, "from", "Smíchovské", "Smíchovské nádraží");
            StartAndSearchTests.SetTime(app, hourAgo);
            app.Run("tap timetable");
            var screen = app.Phone.WaitFor(s => s.Contains("activity: StopActivity") && s.Contains(" | 317 | "));
            // Opens the first row with a 317 departure; the dialog then asks where to get off, and
            // item 1 takes the first stop offered.
            app.Run("row recycler " + Row(screen, "recycler", " | 317 | "));
            app.WaitFor("dialog: Where do you get off?");
            app.Run("item 1");
            screen = app.WaitFor("Road works | 0 | Place: Praha-Zbraslav | " + description);
            Assert.Contains("line: 317", screen);
            // The pattern accepts any count and either "disruption" or "disruptions", so the check
            // does not depend on how many other disruptions affect the trip.
            Assert.Matches(new Regex(@"disruptionsHeader: \d+ disruptions? on this trip"), screen);

            app.Run("menu action_open_map");
            app.WaitFor("marker: Road works — " + description);
            await DeleteDisruptionAsync(posted);
        }
    }
}
