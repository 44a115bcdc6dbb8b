// Starts the refusing sign-in server stand-in on the loopback address the program's settings name.
SoundBoard.Stubs.AuthServer.RefusingAuthServer.Create(args.FirstOrDefault() ?? "http://127.0.0.1:5080").Run();
