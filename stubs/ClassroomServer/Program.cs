// Runs the stand-in for the classroom's Firebase services (FirebaseStandIn.cs) on a loopback port:
//   dotnet run --project stubs/ClassroomServer -- --port 9000
// then start the app with MELREVAN_FIREBASE_HOST=127.0.0.1:9000.
var port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 9000;
var server = ClassroomServer.FirebaseStandIn.Start(port);
Console.WriteLine($"Firebase stand-in on http://127.0.0.1:{server.Port}/ (MELREVAN_FIREBASE_HOST=127.0.0.1:{server.Port})");
await Task.Delay(Timeout.Infinite);
