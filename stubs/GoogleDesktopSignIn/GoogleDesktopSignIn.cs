// Stands in for Google's desktop sign-in (system browser, OAuth client id, returns a Google ID token),
// which cannot be had here. Compiled into the app; every sign-in fails, and LoginWindow shows that.
namespace SoundBoard.App.Services.Auth;

public sealed class GoogleDesktopSignIn
{
    public Task<string> SignInAsync(CancellationToken cancellationToken)
        => Task.FromException<string>(new InvalidOperationException("Google sign-in is not available."));
}
