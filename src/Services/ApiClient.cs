/*
 * Wraps every call to the backend service in static methods that share one HttpClient and one
 * session-revoked flag. Each request gets the same app-key, client-version, device-id and bearer
 * headers. Most calls set their own timeout with a linked token source. Any 401 reply goes through
 * HandleUnauthorized, which sets the flag and raises SessionRevoked. The flag stays set until
 * ClearSessionRevoked is called. The status and usage calls turn every failure into null,
 * StartTrialIfNeededAsync turns most failures into success, and the generate and transcribe calls
 * throw.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ScreenAssist.Services;

/// <summary>
/// Holds no per-call state beyond the shared client and the revoked flag, so the methods can be
/// called concurrently from any thread.
/// </summary>
internal static class ScreenAssistApiClient
{
    /// <summary>
    /// Becomes true on the first 401 from any method except CheckSemanticIntentAsync. Only
    /// ClearSessionRevoked resets it.
    /// </summary>
    public static bool IsSessionRevoked { get; private set; } = false;

    /// <summary>
    /// Raised on every 401, not just the first, so a handler can run more than once for one revoked
    /// session.
    /// </summary>
    public static event Action? SessionRevoked;

    /// <summary>
    /// Sets the flag before invoking the event, so a handler already sees IsSessionRevoked as true.
    /// TranscribeAsync's catch filter also relies on this order.
    /// </summary>
    private static void HandleUnauthorized()
    {
        IsSessionRevoked = true;
        SessionRevoked?.Invoke();
    }

    /// <summary>
    /// Clears only the flag; nothing is unsubscribed from SessionRevoked.
    /// </summary>
    public static void ClearSessionRevoked()
    {
        IsSessionRevoked = false;
    }

    /// <summary>
    /// The client-wide timeout is disabled so a streamed answer is never cut off by a default
    /// limit. Every time limit therefore comes from a cancellation token passed to each call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Fires a request to /health and returns at once without waiting for it. The reply is
    /// discarded as soon as it arrives.
    /// </summary>
    public static void Prewarm()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Caps the warm-up at 10 seconds. Any failure, including this timeout, is only
                // written to the trace log.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var request = new HttpRequestMessage(HttpMethod.Get, BackendOptions.ApiBaseUrl.TrimEnd('/') + "/health");
                using var _ = await Http.SendAsync(request, cts.Token);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[ScreenAssistApiClient] Prewarm request failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Throws when there is no current session or its token is empty or whitespace. Callers that
    /// wrap their body in a catch-all therefore convert a signed-out state into their normal
    /// failure result.
    /// </summary>
    private static string RequireSessionToken()
    {
        var token = AuthSessionService.Current?.SessionToken;
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Please sign in again.");
        }
        return token;
    }

    /// <summary>
    /// Has no timeout of its own and relies only on the caller's token. A 401, a non-success
    /// status, a missing token, cancellation and a bad body all come back as null.
    /// </summary>
    public static async Task<TrialStatus?> GetTrialStatusAsync(CancellationToken token = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BackendOptions.ApiBaseUrl.TrimEnd('/') + "/api/trial/status");
            request.Headers.Add("X-App-Key", BackendOptions.AppKey);
            request.Headers.Add("X-Client-Version", AppVersionCheck.CurrentVersion);
            request.Headers.Add("X-Device-Id", DeviceFingerprint.GetId());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireSessionToken());

            using var response = await Http.SendAsync(request, token);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                HandleUnauthorized();
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<TrialStatus>(cancellationToken: token);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each streamed chunk's text is passed to onText in arrival order, on whatever thread the read
    /// continues on. The method returns when the stream ends or a [DONE] marker arrives. There is
    /// no built-in timeout, so only the caller's token stops a stalled stream.
    /// </summary>
    public static async Task GenerateAsync(string prompt, string? imageBase64, Action<string> onText, CancellationToken token, string? jobDescription = null, bool reasoning = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BackendOptions.ApiBaseUrl.TrimEnd('/') + "/api/ai/generate");
        // A null imageBase64 or jobDescription is still sent, as a JSON null.
        request.Content = JsonContent.Create(new { prompt, imageBase64, jobDescription, reasoning });
        request.Headers.Add("X-App-Key", BackendOptions.AppKey);
        request.Headers.Add("X-Client-Version", AppVersionCheck.CurrentVersion);
        request.Headers.Add("X-Device-Id", DeviceFingerprint.GetId());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireSessionToken());
        request.Headers.Accept.ParseAdd("text/event-stream");

        // ResponseHeadersRead lets the status be checked and the body read line by line as it
        // arrives, instead of buffering the whole answer first.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // 426 is checked before 401, and neither reply body is read.
        if (response.StatusCode == HttpStatusCode.UpgradeRequired)
        {
            throw new InvalidOperationException("This version of Torvezo AI is no longer supported. Please update.");
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            HandleUnauthorized();
            // Surfaces revocation as a cancellation, so callers that already treat cancellation
            // quietly need no separate path for it.
            throw new OperationCanceledException("Session revoked");
        }

        if (!response.IsSuccessStatusCode)
        {
            await ThrowRequestFailedAsync(response, token);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var reader = new StreamReader(stream);
        
        // Reads server-sent events: only lines starting with "data: " are used, and blank lines
        // and other fields are ignored.
        while (true)
        {
            var line = await reader.ReadLineAsync(token);
            if (line == null) break;

            if (line.StartsWith("data: "))
            {
                // Removes the six characters of the "data: " prefix, leaving the JSON payload or
                // the [DONE] marker.
                var dataStr = line.Substring(6);
                if (dataStr == "[DONE]") break;

                // A chunk that is not JSON or has no text property is logged and skipped, and the
                // stream keeps going. A null text is passed on as an empty string.
                try
                {
                    using var doc = JsonDocument.Parse(dataStr);
                    var textElem = doc.RootElement.GetProperty("text");
                    onText(textElem.GetString() ?? "");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"[ScreenAssistApiClient] Failed to parse stream chunk: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Always throws, for a failed response. AuthSessionService shares it, so sign-in failures
    /// carry the backend's detail in the same way.
    /// </summary>
    internal static async Task ThrowRequestFailedAsync(HttpResponseMessage response, CancellationToken token)
    {
        var error = await response.Content.ReadAsStringAsync(token);
        string? detail = null;
        // Uses the body's detail string as the exception message when it parses. For example,
        // a 500 with a body that is not JSON gives "Request failed (500).".
        try 
        {
            using var doc = JsonDocument.Parse(error);
            var root = doc.RootElement;
            if (root.TryGetProperty("detail", out var d))
            {
                detail = d.GetString();
            }
        }
        catch (JsonException) { }

        throw new HttpRequestException(detail ?? $"Request failed ({(int)response.StatusCode}).");
    }

    /// <summary>
    /// The whole exchange is limited to 20 seconds on top of the caller's token. A missing session
    /// token throws before any request is sent.
    /// </summary>
    public static async Task<string> TranscribeAsync(byte[] wavBytes, CancellationToken token = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BackendOptions.ApiBaseUrl.TrimEnd('/') + "/api/transcription");
        request.Headers.Add("X-App-Key", BackendOptions.AppKey);
        request.Headers.Add("X-Client-Version", AppVersionCheck.CurrentVersion);
        request.Headers.Add("X-Device-Id", DeviceFingerprint.GetId());
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireSessionToken());

        // The GUID in the boundary keeps it from colliding with bytes inside the audio.
        using var content = new MultipartFormDataContent("----ScreenAssistAudioBoundary" + Guid.NewGuid().ToString("N"));
        var bytePart = new ByteArrayContent(wavBytes);
        bytePart.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        content.Add(bytePart, "audio", "speech.wav");
        request.Content = content;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(20));

        // Both are declared outside the try so that they can be used after the timeout translation
        // below. The response is released in the finally on every outcome; by then its body has
        // been read, and its status stays readable.
        HttpResponseMessage? response = null;
        string body;
        // An OperationCanceledException becomes a TimeoutException only when neither the caller
        // cancelled nor the session was revoked. The revocation exception thrown here passes
        // through unchanged because HandleUnauthorized has already set the flag.
        try
        {
            response = await Http.SendAsync(request, cts.Token);
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                throw new InvalidOperationException("This version of Torvezo AI is no longer supported. Please update.");
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                HandleUnauthorized();
                throw new OperationCanceledException("Session revoked");
            }

            body = await response.Content.ReadAsStringAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && !IsSessionRevoked)
        {
            throw new TimeoutException("Transcription timed out - the server may still be starting up.");
        }
        finally
        {
            response?.Dispose();
        }

        // For a failed status, the raw body is put into the message. For example, a 500 gives
        // "Transcription failed (500): " followed by the body.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Transcription failed ({(int)response.StatusCode}): {body}");
        }

        // A success body with no transcript property yields an empty string. A body that is not
        // JSON throws.
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.TryGetProperty("transcript", out var transcriptElem))
        {
            return transcriptElem.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Starts the trial for the current account via /api/trial/start.
    ///
    /// Returns a tuple so callers can distinguish failures from success,
    /// and carries the message to show when the trial is blocked.
    /// </summary>
    public static async Task<(bool Ok, string? HardBlockMessage)> StartTrialIfNeededAsync(CancellationToken token = default)
    {
        // The catch below also covers a missing session token, which therefore yields (true, null)
        // instead of a block. Cancellation, including the 10-second limit, is the only exception
        // that escapes.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BackendOptions.ApiBaseUrl.TrimEnd('/') + "/api/trial/start");
            request.Headers.Add("X-App-Key", BackendOptions.AppKey);
            request.Headers.Add("X-Client-Version", AppVersionCheck.CurrentVersion);
            request.Headers.Add("X-Device-Id", DeviceFingerprint.GetId());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireSessionToken());

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var response = await Http.SendAsync(request, cts.Token);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                HandleUnauthorized();
                return (false, "Session expired. Please sign in again.");
            }
            // Only 402 yields a hard-block message. When the body has no detail string or is not
            // JSON, the fixed upgrade text is used.
            if (response.StatusCode == HttpStatusCode.PaymentRequired)
            {
                // Pull the detail string off the body so the UI
                // can show the exact message the backend sends.
                var body = await response.Content.ReadAsStringAsync(cts.Token);
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    var msg = root.TryGetProperty("detail", out var d) ? d.GetString() : null;
                    return (false, msg ?? "Free trial exhausted. Please upgrade your plan.");
                }
                catch
                {
                    return (false, "Free trial exhausted. Please upgrade your plan.");
                }
            }
            // Any other status returns Ok equal to its success flag, with no message. A 500, for
            // example, gives (false, null).
            return (response.IsSuccessStatusCode, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Don't block on a soft failure.
            return (true, null);
        }
    }

    /// <summary>
    /// Reads the usage + allowance status for the current
    /// account via /api/usage/status. Returns null on failure.
    /// </summary>
    public static async Task<UsageStatus?> GetUsageStatusAsync(CancellationToken token = default)
    {
        // Same null-on-any-failure pattern as GetTrialStatusAsync, but bounded to 10 seconds here.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, BackendOptions.ApiBaseUrl.TrimEnd('/') + "/api/usage/status");
            request.Headers.Add("X-App-Key", BackendOptions.AppKey);
            request.Headers.Add("X-Client-Version", AppVersionCheck.CurrentVersion);
            request.Headers.Add("X-Device-Id", DeviceFingerprint.GetId());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireSessionToken());

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var response = await Http.SendAsync(request, cts.Token);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                HandleUnauthorized();
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content.ReadFromJsonAsync<UsageStatus>(cancellationToken: cts.Token);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Posts the elapsed seconds to the server's usage record.
    /// Returns null on failure or when there is nothing to record.
    /// </summary>
    public static async Task<UsageRecordResult?> RecordUsageAsync(long seconds, CancellationToken token = default)
    {
        try
        {
            // Zero or negative seconds return null before any header or token work. A signed-out
            // user with nothing to record therefore sees no error either.
            if (seconds <= 0) return null;
            using var request = new HttpRequestMessage(HttpMethod.Post, BackendOptions.ApiBaseUrl.TrimEnd('/') + "/api/usage/record")
            {
                Content = JsonContent.Create(new { seconds })
            };
            request.Headers.Add("X-App-Key", BackendOptions.AppKey);
            request.Headers.Add("X-Client-Version", AppVersionCheck.CurrentVersion);
            request.Headers.Add("X-Device-Id", DeviceFingerprint.GetId());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireSessionToken());

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            using var response = await Http.SendAsync(request, cts.Token);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                HandleUnauthorized();
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // The deserialised reply is read under the same 10-second token as the request.
            return await response.Content.ReadFromJsonAsync<UsageRecordResult>(cancellationToken: cts.Token);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Semantic intent fallback. Returns true if the backend
    /// determines the utterance is a question. Fails closed (returns false) on any
    /// network error, timeout, or non-success HTTP status.
    /// Has a 250ms hard timeout.
    /// </summary>
    public static async Task<bool> CheckSemanticIntentAsync(string utterance, CancellationToken token = default)
    {
        // Rejects empty, whitespace-only and one- or two-character utterances without a network
        // call. For example, "ok" returns false.
        if (string.IsNullOrWhiteSpace(utterance) || utterance.Length < 3)
        {
            return false;
        }

        try
        {
            // Reads the token directly instead of calling RequireSessionToken, so a signed-out
            // user gets false rather than an exception.
            var authToken = AuthSessionService.Current?.SessionToken;
            if (string.IsNullOrWhiteSpace(authToken))
            {
                return false;
            }

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 250 ms limit covers sending, reading and parsing; anything slower counts as "not
            // a question".
            cts.CancelAfter(TimeSpan.FromMilliseconds(250));

            using var request = new HttpRequestMessage(HttpMethod.Post, BackendOptions.ApiBaseUrl.TrimEnd('/') + "/api/ai/intent");
            request.Content = JsonContent.Create(new { utterance });
            request.Headers.Add("X-App-Key", BackendOptions.AppKey);
            request.Headers.Add("X-Client-Version", AppVersionCheck.CurrentVersion);
            request.Headers.Add("X-Device-Id", DeviceFingerprint.GetId());
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);

            using var response = await Http.SendAsync(request, cts.Token);
            // A 401 here just returns false; it neither sets IsSessionRevoked nor raises
            // SessionRevoked.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var json = await response.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(json);
            // A missing isQuestion property falls through to false. A value that is not a boolean
            // throws inside the try and also ends as false.
            if (doc.RootElement.TryGetProperty("isQuestion", out var isQuestionElem))
            {
                return isQuestionElem.GetBoolean();
            }
        }
        catch
        {
            // Timeout, network error, cancellation — all fail closed.
        }

        return false;
    }
}

/// <summary>
/// Snapshot of a user's trial/usage state, fetched from
/// /api/trial/status.
/// </summary>
internal sealed record TrialStatus(
    bool IsPaid,
    bool Active,
    long RemainingSeconds,
    long TrialDaysUsed,
    long TrialDaysLimit,
    bool CanStartToday = false,
    string Tier = "free");

/// <summary>
/// The account's recorded usage against its allowance, fetched from
/// /api/usage/status.
/// </summary>
internal sealed record UsageStatus(
    bool IsPaid,
    long UsedSeconds,
    long RemainingSeconds,
    long LimitSeconds,
    string Tier = "free");

/// <summary>
/// The server's totals after /api/usage/record has taken the posted
/// seconds off what remains.
/// </summary>
internal sealed record UsageRecordResult(
    long RecordedSeconds,
    long UsedSeconds,
    long RemainingSeconds,
    bool LimitReached);
