// Starts the cloud sync and sharing server stand-in on a loopback address (first argument), with the
// refusing sign-in routes beside it: the program reaches both under one base URL (AppSettings.AuthApiBaseUrl).
var app = SoundBoard.Stubs.CloudServer.CloudServerApp.Create(args.FirstOrDefault() ?? "http://127.0.0.1:5080");
SoundBoard.Stubs.AuthServer.RefusingAuthServer.MapRefusals(app);
app.Run();
