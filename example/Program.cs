// The start: launches the app's MainActivity on the stand-in phone (stubs/Android) and hands stdin
// and stdout to the phone's console. The one argument is the device's data folder.
using System;
using System.IO;
using Android.Emulator;

var dataFolder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "schedules-phone");
using var phone = new Phone(dataFolder);
phone.Launch(typeof(Schedules.Activities.MainActivity));
phone.RunConsole(Console.In, Console.Out);
