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
        MapRefusals(app);
        return app;
    }

    /// <summary>The auth/* routes, for a host that also serves the program's other routes on the same base URL.</summary>
    public static void MapRefusals(WebApplication app) =>
        app.MapMethods("auth/{**route}", ["GET", "POST"], () => Results.Json(new { message = RefusalMessage }, statusCode: StatusCodes.Status401Unauthorized));
}
