using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Schedules.Tests
{
    /// <summary>
    /// The timetable server stand-in, started in-process on a free loopback port, with the app's
    /// server setting (SCHEDULES_API_URL) pointing at it and the app's JSON defaults (as
    /// MainActivity sets them) until the collection ends.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        WebApplication app;
        string oldUrl;
        Func<JsonSerializerSettings> oldSettings;

        public string ApiUrl { get; private set; }

        public async Task InitializeAsync()
        {
            app = TimetableServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0" });
            await app.StartAsync();
            ApiUrl = app.Urls.First() + "/api/";
            oldUrl = Environment.GetEnvironmentVariable("SCHEDULES_API_URL");
            Environment.SetEnvironmentVariable("SCHEDULES_API_URL", ApiUrl);
            oldSettings = JsonConvert.DefaultSettings;
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.All };
        }

        public async Task DisposeAsync()
        {
            Environment.SetEnvironmentVariable("SCHEDULES_API_URL", oldUrl);
            JsonConvert.DefaultSettings = oldSettings;
            await app.DisposeAsync();
        }
    }

    /// <summary>Every test that sets SCHEDULES_API_URL belongs here; none runs beside another collection.</summary>
    [CollectionDefinition("server", DisableParallelization = true)]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
