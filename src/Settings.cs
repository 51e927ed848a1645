namespace Schedules
{
    static class Settings
    {
        public const string GtfsDataUrl = "http://data.pid.cz/PID_GTFS.zip";

        public const string StopsDataUrl = "http://data.pid.cz/stops/json/stops.json";

        /// <summary>
        /// The environment variable SCHEDULES_API_URL (from the AndroidEnvironment file) points the app at another server.
        /// </summary>
        public static string RestApiUrl => System.Environment.GetEnvironmentVariable("SCHEDULES_API_URL") ?? "https://timetable-server.example/api/";

        /// <summary>
        /// Tolerance for city transport stops, kept smaller than the one used for other stops.
        /// </summary>
        public const double CityStopTolerance = 0.1;

        public const double OtherStopTolerance = 0.15;

        /// <summary>
        /// Timeout value for server communication.
        /// </summary>
        public const int CommunicationTimeout = 30;
    }
}
