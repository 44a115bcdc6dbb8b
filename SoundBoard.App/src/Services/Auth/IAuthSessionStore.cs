/*
 * Loads, saves and clears persisted auth session data; Load may return null.
 */
namespace SoundBoard.App.Services.Auth;

public interface IAuthSessionStore
{
    string MachineId { get; }

    AuthSessionData? Load();
    void Save(AuthSessionData session);
    void Clear();
}
