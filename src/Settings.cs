namespace Schedules
{
    static class Settings
    {
        public const string GtfsDataUrl = "http://data.pid.cz/PID_GTFS.zip";

        public const string StopsDataUrl = "http://data.pid.cz/stops/json/stops.json";

        public const string RestApiUrl = "https://timetable-server.example/api/";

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
