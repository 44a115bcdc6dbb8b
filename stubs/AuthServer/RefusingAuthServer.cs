// Stands in for the program's sign-in and licence server (the auth/* routes AuthApiClient calls under
// AppSettings.AuthApiBaseUrl), which cannot be had here. It signs nobody in: every call is refused
// with 401 and a JSON message.
namespace SoundBoard.Stubs.AuthServer;

public static class RefusingAuthServer
{
    public const string RefusalMessage = "The sign-in server is not available.";

    public static WebApplication Create(string url)
    {
        var app = WebApplication.CreateSlimBuilder().Build();
        app.Urls.Add(url);
        app.MapMethods("auth/{**route}", ["GET", "POST"], () => Results.Json(new { message = RefusalMessage }, statusCode: StatusCodes.Status401Unauthorized));
        return app;
    }
}
