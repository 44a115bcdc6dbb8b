// Starts the cloud sync and sharing server stand-in on a loopback address (first argument).
SoundBoard.Stubs.CloudServer.CloudServerApp.Create(args.FirstOrDefault() ?? "http://127.0.0.1:5081").Run();
