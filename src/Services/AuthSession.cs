namespace ScreenAssist.Services;

/// <summary>Holds the signed-in user's tokens.</summary>
/// <param name="SessionToken">The backend's own session token; empty when none.</param>
internal sealed record AuthSession(
    string Email,
    string IdToken,
    string RefreshToken,
    string LocalId,
    string SessionToken = "");
