/*
 * Signs the user in through the backend's sign-in calls and keeps the result in Current, where
 * ScreenAssistApiClient reads the session token. Every call sends the same app-key and
 * client-version headers as ScreenAssistApiClient. A failure throws an exception whose Message is
 * the backend's detail, because LoginWindow shows ex.Message as it is. A success replaces Current
 * and clears a revoked flag left by the previous session. Google sign-in opens the backend's page
 * in the default browser and asks about once a second whether the browser side is done, until it
 * is or the caller's token is cancelled.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace ScreenAssist.Services;

internal static class AuthSessionService
{
    /// <summary>The signed-in user; null until a sign-in succeeds.</summary>
    public static AuthSession? Current { get; private set; }

    /// <summary>
    /// A server that stalls past 20 seconds ends the call with a TaskCanceledException, which
    /// LoginWindow reports as an unreachable server.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task SignInAsync(string email, string password)
    {
        using var response = await SendAsync(HttpMethod.Post, "/api/auth/signin", new { email, password });
        await SetSessionAsync(response);
    }

    public static async Task CreateAccountAsync(string email, string password)
    {
        using var response = await SendAsync(HttpMethod.Post, "/api/auth/signup", new { email, password });
        await SetSessionAsync(response);
    }

    public static async Task SendPasswordResetEmailAsync(string email)
    {
        using var _ = await SendAsync(HttpMethod.Post, "/api/auth/password-reset", new { email });
    }

    /// <summary>
    /// The random state ties this app's polling to the browser page that finishes the sign-in.
    /// Cancelling the token ends the wait with an OperationCanceledException.
    /// </summary>
    public static async Task SignInWithGoogleAsync(CancellationToken token)
    {
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Process.Start(new ProcessStartInfo($"{BackendOptions.ApiBaseUrl.TrimEnd('/')}/auth/google?state={state}")
        {
            UseShellExecute = true
        })?.Dispose();

        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), token);
            // 202 means the browser side is still pending; any other success carries the session.
            using var response = await SendAsync(HttpMethod.Get, $"/api/auth/google/{state}", null, token);
            if (response.StatusCode != HttpStatusCode.Accepted)
            {
                await SetSessionAsync(response, token);
                return;
            }
        }
    }

    /// <summary>
    /// Returns only a successful response; any other status throws with the body's detail string,
    /// or with the status code when the body has none.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken token = default)
    {
        using var request = new HttpRequestMessage(method, BackendOptions.ApiBaseUrl.TrimEnd('/') + path);
        if (body != null) request.Content = JsonContent.Create(body);
        request.Headers.Add("X-App-Key", BackendOptions.AppKey);
        request.Headers.Add("X-Client-Version", AppVersionCheck.CurrentVersion);

        var response = await Http.SendAsync(request, token);
        if (!response.IsSuccessStatusCode)
        {
            using (response) await ScreenAssistApiClient.ThrowRequestFailedAsync(response, token);
        }
        return response;
    }

    private static async Task SetSessionAsync(HttpResponseMessage response, CancellationToken token = default)
    {
        Current = await response.Content.ReadFromJsonAsync<AuthSession>(token)
            ?? throw new HttpRequestException("The server sent no session.");
        ScreenAssistApiClient.ClearSessionRevoked();
    }
}
