/*
 * Drives AuthSessionService against the StandIn backend: account creation and sign-in, the detail
 * messages of failures, password reset, and the Google flow. xUnit builds a new instance for each
 * test, so the constructor runs before every test. For Google, the sign-in task is started without
 * awaiting so the test can fetch the opened page and post its form. The sign-in's polling loop
 * then picks up the session.
 */
using System.Net.Http;
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

[Collection(nameof(StandIn))]
public sealed class AuthSessionServiceTests
{
    private readonly StandIn _backend;

    public AuthSessionServiceTests(StandIn backend)
    {
        StandIn.Use(backend.CurrentUrl);
        _backend = backend;
        // Without the delete, OpenedUrlAsync could return the URL that an earlier test opened.
        File.Delete(backend.OpenedUrlFile);
    }

    [Fact]
    public async Task CreateAccountThenSignIn_FillsCurrentWithTheBackendsSession()
    {
        var email = await StandIn.SignUpAsync();
        var created = AuthSessionService.Current!;

        await AuthSessionService.SignInAsync(email, "secret-password");

        var session = AuthSessionService.Current!;
        Assert.Equal(email, session.Email);
        Assert.All([session.IdToken, session.RefreshToken, session.LocalId, session.SessionToken], Assert.NotEmpty);
        // Signing in again keeps the account's LocalId but issues a new session token.
        Assert.Equal(created.LocalId, session.LocalId);
        Assert.NotEqual(created.SessionToken, session.SessionToken);
    }

    [Fact]
    public async Task Failures_CarryTheBackendsDetailAsTheMessage()
    {
        var email = await StandIn.SignUpAsync();

        var wrong = await Assert.ThrowsAsync<HttpRequestException>(() => AuthSessionService.SignInAsync(email, "not-the-password"));
        Assert.Equal("Incorrect email or password.", wrong.Message);
        var taken = await Assert.ThrowsAsync<HttpRequestException>(() => AuthSessionService.CreateAccountAsync(email, "secret-password"));
        Assert.Equal("An account with this email already exists.", taken.Message);
        // An empty address and one without @ and a dot both get the same detail.
        foreach (var bad in new[] { "", "not-an-email" })
        {
            var malformed = await Assert.ThrowsAsync<HttpRequestException>(() => AuthSessionService.CreateAccountAsync(bad, "secret-password"));
            Assert.Equal("Please enter a valid email address.", malformed.Message);
        }
    }

    [Fact]
    public async Task SendPasswordResetEmail_AcceptsAnAddressAndRefusesAMalformedOne()
    {
        await AuthSessionService.SendPasswordResetEmailAsync("someone@example.com");

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => AuthSessionService.SendPasswordResetEmailAsync("someone"));
        Assert.Equal("Please enter a valid email address.", ex.Message);
    }

    [Fact]
    public async Task SignInWithGoogle_FinishesOnceTheBrowserPagePostsItsForm()
    {
        var signIn = AuthSessionService.SignInWithGoogleAsync(CancellationToken.None);
        var page = new Uri(await OpenedUrlAsync());
        // Query starts with "?", so cutting off "?state=" leaves the state value, as long as it is
        // the only parameter.
        var state = page.Query["?state=".Length..];

        using var http = new HttpClient();
        Assert.Contains("name=\"email\"", await http.GetStringAsync(page));
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["state"] = state, ["email"] = "google.user@example.com" });
        (await http.PostAsync(new Uri(page, "/auth/google"), form)).EnsureSuccessStatusCode();
        // WaitAsync fails the test after 10 seconds instead of hanging if the polling loop never
        // sees the finished state.
        await signIn.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("google.user@example.com", AuthSessionService.Current!.Email);
        Assert.NotEmpty(AuthSessionService.Current.SessionToken);
    }

    [Fact]
    public async Task SignInWithGoogle_EndsWhenItsTokenIsCancelled()
    {
        using var cts = new CancellationTokenSource();
        var signIn = AuthSessionService.SignInWithGoogleAsync(cts.Token);
        // Waiting for the opened URL makes sure the cancel lands once the sign-in has started
        // waiting.
        await OpenedUrlAsync();

        cts.Cancel();

        // ThrowsAnyAsync also accepts TaskCanceledException, which Task.Delay throws when its
        // token is cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signIn.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private async Task<string> OpenedUrlAsync()
    {
        // Polls every 50 ms for about 10 seconds. An empty file counts as not yet written, so a
        // half-written URL is not read.
        for (var waited = 0; !File.Exists(_backend.OpenedUrlFile) || new FileInfo(_backend.OpenedUrlFile).Length == 0; waited += 50)
        {
            Assert.True(waited < 10_000, "The browser was never opened.");
            await Task.Delay(50);
        }
        return File.ReadAllText(_backend.OpenedUrlFile).Trim();
    }
}
