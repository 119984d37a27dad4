/*
 * STAND-IN BACKEND. The real backend of ScreenAssist, with its sign-in provider, its billing and
 * its AI model, is not part of this project; this small ASP.NET Core app answers the calls in
 * ../shared/backend-api.md so that the app and its tests can run on this machine. It keeps
 * accounts, sessions, trial and usage in memory and does that bookkeeping for real. What it does
 * not rebuild it answers plainly from the request: the Google page is a form that takes an email,
 * a password-reset mail is written to the console, no account is ever paid, generate streams an
 * answer built from the prompt, transcription describes the WAV it got, and intent goes by the
 * utterance's form.
 *
 * Settings come from the command line (--AppKey key) or the environment (AppKey=key): urls (the
 * loopback address to listen on), AppKey, MinimumVersion, LatestVersion, DownloadUrl and
 * TrialSeconds.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

StandInBackend.Build(args).Run();

public static class StandInBackend
{
    private const int TrialDaysLimit = 3;
    private const string InvalidEmail = "Please enter a valid email address.";
    private const string TrialUsedUp = "Your free trial is used up. Please upgrade your plan.";
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    private static readonly string[] QuestionWords =
        ["what", "why", "how", "when", "where", "who", "which", "can", "could", "would", "should",
         "is", "are", "do", "does", "did", "will"];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Keeps the console for the listening address and the password-reset mails.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var config = app.Configuration;
        var appKey = config["AppKey"] ?? "screenassist-desktop";
        var minimumVersion = Version.Parse(config["MinimumVersion"] ?? "1.0.0");
        var latestVersion = config["LatestVersion"] ?? minimumVersion.ToString();
        var downloadUrl = config["DownloadUrl"] ?? "";
        var trialSeconds = long.Parse(config["TrialSeconds"] ?? "600");

        // One lock guards all of the state below; every request holds it only briefly.
        var gate = new object();
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var sessions = new Dictionary<string, Account>();
        var googleDone = new Dictionary<string, object>();

        bool IsOutdated(HttpRequest request) =>
            !Version.TryParse(request.Headers["X-Client-Version"], out var v) || v < minimumVersion;

        // A sign-in gives the account a new session token and revokes the one before it.
        object SignIn(Account account)
        {
            lock (gate)
            {
                if (account.SessionToken != null) sessions.Remove(account.SessionToken);
                account.SessionToken = NewToken();
                sessions[account.SessionToken] = account;
                return new
                {
                    email = account.Email, idToken = NewToken(), refreshToken = NewToken(),
                    localId = account.LocalId, sessionToken = account.SessionToken
                };
            }
        }

        long Remaining(Account account) => Math.Max(0, trialSeconds - account.UsedSeconds);

        bool CanStartToday(Account account) => Remaining(account) > 0
            && (account.TrialDays.Contains(DateOnly.FromDateTime(DateTime.Now)) || account.TrialDays.Count < TrialDaysLimit);

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api"))
            {
                if (context.Request.Headers["X-App-Key"] != appKey)
                {
                    await Fail(HttpStatusCode.Forbidden, "Unknown app key.").ExecuteAsync(context);
                    return;
                }
                if (!path.StartsWithSegments("/api/app/version") && !path.StartsWithSegments("/api/auth"))
                {
                    var header = context.Request.Headers.Authorization.ToString();
                    Account? account = null;
                    lock (gate)
                    {
                        if (header.StartsWith("Bearer ")) sessions.TryGetValue(header["Bearer ".Length..], out account);
                    }
                    if (account == null)
                    {
                        await Fail(HttpStatusCode.Unauthorized, "Session expired. Please sign in again.").ExecuteAsync(context);
                        return;
                    }
                    context.Items[nameof(Account)] = account;
                }
            }
            await next(context);
        });

        static Account Caller(HttpContext context) => (Account)context.Items[nameof(Account)]!;

        app.MapGet("/health", () => Results.Ok());

        app.MapGet("/api/app/version", (HttpRequest request) => Results.Json(new
        {
            latestVersion, minimumVersion = minimumVersion.ToString(), downloadUrl,
            releaseNotes = $"Version {latestVersion} is available.", updateRequired = IsOutdated(request)
        }));

        app.MapPost("/api/auth/signup", (Credentials body) =>
        {
            if (!EmailPattern.IsMatch(body.Email ?? "")) return Fail(HttpStatusCode.BadRequest, InvalidEmail);
            if ((body.Password ?? "").Length < 6) return Fail(HttpStatusCode.BadRequest, "The password must be at least 6 characters.");
            var account = new Account(body.Email!, body.Password);
            lock (gate)
            {
                if (!accounts.TryAdd(account.Email, account)) return Fail(HttpStatusCode.Conflict, "An account with this email already exists.");
            }
            return Results.Json(SignIn(account));
        });

        app.MapPost("/api/auth/signin", (Credentials body) =>
        {
            Account? account;
            lock (gate) accounts.TryGetValue(body.Email ?? "", out account);
            if (account?.Password == null || account.Password != body.Password)
                return Fail(HttpStatusCode.BadRequest, "Incorrect email or password.");
            return Results.Json(SignIn(account));
        });

        app.MapPost("/api/auth/password-reset", (Credentials body) =>
        {
            if (!EmailPattern.IsMatch(body.Email ?? "")) return Fail(HttpStatusCode.BadRequest, InvalidEmail);
            Console.WriteLine($"Password reset mail to {body.Email}: follow the link in this mail to choose a new password.");
            return Results.Ok();
        });

        app.MapGet("/auth/google", (string state) => Results.Content(
            $"""
            <!DOCTYPE html><html><body><h1>Sign in with Google (stand-in)</h1>
            <form method="post" action="/auth/google"><input type="hidden" name="state" value="{WebUtility.HtmlEncode(state)}">
            <input type="email" name="email" placeholder="Email"> <button type="submit">Continue</button></form></body></html>
            """, "text/html"));

        // Finishes the state that the app polls: the account is made on first use, with no password.
        app.MapPost("/auth/google", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string email = form["email"].ToString(), state = form["state"].ToString();
            if (!EmailPattern.IsMatch(email) || state.Length == 0) return Results.Content(InvalidEmail, "text/html", statusCode: 400);
            Account account;
            lock (gate)
            {
                if (!accounts.TryGetValue(email, out account!)) accounts[email] = account = new Account(email, null);
            }
            var reply = SignIn(account);
            lock (gate) googleDone[state] = reply;
            return Results.Content($"Signed in as {WebUtility.HtmlEncode(email)}. You can close this window.", "text/html");
        });

        app.MapGet("/api/auth/google/{state}", (string state) =>
        {
            lock (gate)
            {
                return googleDone.Remove(state, out var reply) ? Results.Json(reply) : Results.StatusCode(202);
            }
        });

        app.MapGet("/api/trial/status", (HttpContext context) =>
        {
            var account = Caller(context);
            lock (gate)
            {
                return Results.Json(new
                {
                    isPaid = false, active = account.TrialDays.Count > 0 && Remaining(account) > 0,
                    remainingSeconds = Remaining(account), trialDaysUsed = account.TrialDays.Count,
                    trialDaysLimit = TrialDaysLimit, canStartToday = CanStartToday(account), tier = "free"
                });
            }
        });

        app.MapPost("/api/trial/start", (HttpContext context) =>
        {
            var account = Caller(context);
            lock (gate)
            {
                if (!CanStartToday(account)) return Fail(HttpStatusCode.PaymentRequired, TrialUsedUp);
                account.TrialDays.Add(DateOnly.FromDateTime(DateTime.Now));
                return Results.Ok();
            }
        });

        app.MapGet("/api/usage/status", (HttpContext context) =>
        {
            var account = Caller(context);
            lock (gate)
            {
                return Results.Json(new
                {
                    isPaid = false, usedSeconds = account.UsedSeconds, remainingSeconds = Remaining(account),
                    limitSeconds = trialSeconds, tier = "free"
                });
            }
        });

        app.MapPost("/api/usage/record", (HttpContext context, UsageBody body) =>
        {
            if (body.Seconds <= 0) return Fail(HttpStatusCode.BadRequest, "Seconds must be positive.");
            var account = Caller(context);
            lock (gate)
            {
                account.UsedSeconds += body.Seconds;
                return Results.Json(new
                {
                    recordedSeconds = body.Seconds, usedSeconds = account.UsedSeconds,
                    remainingSeconds = Remaining(account), limitReached = Remaining(account) == 0
                });
            }
        });

        // Generate and transcription answer only an up-to-date client with time left.
        IResult? Refusal(HttpContext context)
        {
            if (IsOutdated(context.Request)) return Fail(HttpStatusCode.UpgradeRequired, "This version is no longer supported. Please update.");
            lock (gate)
            {
                return Remaining(Caller(context)) > 0 ? null : Fail(HttpStatusCode.PaymentRequired, TrialUsedUp);
            }
        }

        app.MapPost("/api/ai/generate", async (HttpContext context, GenerateBody body) =>
        {
            if (Refusal(context) is { } refusal) { await refusal.ExecuteAsync(context); return; }
            var answer = $"You asked: {body.Prompt}";
            if (!string.IsNullOrWhiteSpace(body.JobDescription)) answer += $" For the role: {body.JobDescription}";
            context.Response.ContentType = "text/event-stream";
            foreach (var chunk in answer.Split(' ').Chunk(3))
            {
                var text = string.Join(' ', chunk) + " ";
                await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(new { text })}\n\n");
                await context.Response.Body.FlushAsync();
            }
            await context.Response.WriteAsync("data: [DONE]\n\n");
        });

        app.MapPost("/api/transcription", async (HttpContext context) =>
        {
            if (Refusal(context) is { } refusal) return refusal;
            var file = (await context.Request.ReadFormAsync()).Files["audio"];
            using var buffer = new MemoryStream();
            if (file != null) await file.CopyToAsync(buffer);
            var seconds = WavSeconds(buffer.ToArray());
            return seconds == null
                ? Fail(HttpStatusCode.BadRequest, "The audio must be a WAV file.")
                : Results.Json(new { transcript = $"[{seconds:0.0} seconds of audio]" });
        });

        app.MapPost("/api/ai/intent", (IntentBody body) =>
        {
            var utterance = (body.Utterance ?? "").Trim();
            var firstWord = utterance.Split(' ')[0].ToLowerInvariant();
            return Results.Json(new { isQuestion = utterance.EndsWith('?') || QuestionWords.Contains(firstWord) });
        });

        return app;
    }

    private static IResult Fail(HttpStatusCode status, string detail) => Results.Json(new { detail }, statusCode: (int)status);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// The length of a RIFF/WAVE file from its fmt chunk's byte rate and its data chunk's size;
    /// null when the bytes are no WAV.
    /// </summary>
    private static double? WavSeconds(byte[] wav)
    {
        if (wav.Length < 12 || BitConverter.ToInt32(wav, 0) != 0x46464952 || BitConverter.ToInt32(wav, 8) != 0x45564157) return null;
        uint byteRate = 0;
        for (long at = 12; at + 8 <= wav.Length; at += 8 + BitConverter.ToUInt32(wav, (int)at + 4))
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, (int)at, 4);
            if (id == "fmt " && at + 16 <= wav.Length) byteRate = BitConverter.ToUInt32(wav, (int)at + 16);
            if (id == "data" && byteRate > 0) return (double)BitConverter.ToUInt32(wav, (int)at + 4) / byteRate;
        }
        return null;
    }

    private sealed class Account(string email, string? password)
    {
        public string Email { get; } = email;
        /// <summary>Null for an account made through Google, which signs in with no password.</summary>
        public string? Password { get; } = password;
        public string LocalId { get; } = NewToken()[..16];
        public string? SessionToken { get; set; }
        public long UsedSeconds { get; set; }
        /// <summary>The days on which the trial was started.</summary>
        public HashSet<DateOnly> TrialDays { get; } = [];
    }

    private sealed record Credentials(string? Email, string? Password);
    private sealed record UsageBody(long Seconds);
    private sealed record GenerateBody(string? Prompt, string? JobDescription);
    private sealed record IntentBody(string? Utterance);
}
