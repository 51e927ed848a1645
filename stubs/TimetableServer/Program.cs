// Stands in for the app's timetable server: run with --urls http://127.0.0.1:5005 (see README).
TimetableServer.Server.Create(args).Run();
