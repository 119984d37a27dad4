/*
 * Integration tests that run ScreenAssistApiClient against in-process StandIn backends. Each test
 * first calls StandIn.Use to pick a backend and then SignUpAsync, which makes a fresh signed-in
 * account. The client then reaches that backend for streaming, version checks, session revocation,
 * trial usage, transcription and intent checks. The backend URL and the session are process-wide,
 * so every test sets both itself.
 */
using System.Net.Http;
using System.Net.Http.Json;
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

/// <summary>
/// The collection shares one StandIn fixture, started once, and xUnit runs tests in one collection
/// one after another.
/// </summary>
[Collection(nameof(StandIn))]
public sealed class ScreenAssistApiClientTests(StandIn backend)
{
    [Fact]
    public async Task GenerateAsync_StreamsTheAnswerInOrder()
    {
        StandIn.Use(backend.CurrentUrl);
        await StandIn.SignUpAsync();
        var chunks = new List<string>();

        // The null argument and the role are passed through. The backend echoes the question and
        // role over several chunks, so joining them in order must rebuild the full text, trailing
        // space included.
        await ScreenAssistApiClient.GenerateAsync("What is a deadlock in threads", null, chunks.Add, CancellationToken.None, "Backend developer");

        Assert.True(chunks.Count > 1);
        Assert.Equal("You asked: What is a deadlock in threads For the role: Backend developer ", string.Concat(chunks));
    }

    [Fact]
    public async Task GenerateAsync_RefusesAClientBelowTheMinimumVersion()
    {
        // This backend requires version 2.0.0, so the client refuses to generate and throws
        // InvalidOperationException.
        StandIn.Use(backend.OutdatedUrl);
        await StandIn.SignUpAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ScreenAssistApiClient.GenerateAsync("hello there", null, _ => { }, CancellationToken.None));
        Assert.Contains("no longer supported", ex.Message);
    }

    [Fact]
    public async Task ASessionRevokedBySigningInElsewhere_IsReportedUntilTheNextSignIn()
    {
        StandIn.Use(backend.CurrentUrl);
        var email = await StandIn.SignUpAsync();
        using (var elsewhere = new HttpClient())
        {
            // Signing the same account in from a separate HttpClient, with the X-App-Key header
            // set, starts a new session. That revokes the session AuthSessionService holds.
            var request = new HttpRequestMessage(HttpMethod.Post, backend.CurrentUrl + "/api/auth/signin")
            {
                Content = JsonContent.Create(new { email, password = "secret-password" })
            };
            request.Headers.Add("X-App-Key", BackendOptions.AppKey);
            (await elsewhere.SendAsync(request)).EnsureSuccessStatusCode();
        }
        var raised = 0;
        void OnRevoked() => raised++;
        ScreenAssistApiClient.SessionRevoked += OnRevoked;
        try
        {
            // The revoked session shows up as cancellation, not an HTTP error. The flag then stays
            // set and the event has fired exactly once, until a fresh SignInAsync clears the flag.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => ScreenAssistApiClient.GenerateAsync("hello there", null, _ => { }, CancellationToken.None));
            Assert.True(ScreenAssistApiClient.IsSessionRevoked);
            Assert.Equal(1, raised);

            await AuthSessionService.SignInAsync(email, "secret-password");
            Assert.False(ScreenAssistApiClient.IsSessionRevoked);
        }
        finally
        {
            // SessionRevoked is static, so the handler is removed even when an assertion fails;
            // otherwise it would keep counting in later tests.
            ScreenAssistApiClient.SessionRevoked -= OnRevoked;
        }
    }

    [Fact]
    public async Task RecordedUsage_RunsTheTrialDownUntilItIsBlocked()
    {
        StandIn.Use(backend.CurrentUrl);
        await StandIn.SignUpAsync();

        // The first call starts a 600-second trial and returns (true, null).
        Assert.Equal((true, (string?)null), await ScreenAssistApiClient.StartTrialIfNeededAsync());
        var trial = await ScreenAssistApiClient.GetTrialStatusAsync();
        Assert.True(trial!.Active);
        Assert.False(trial.IsPaid);
        Assert.Equal(600, trial.RemainingSeconds);

        // Recording zero seconds returns null. After 250 seconds, 350 of the 600 remain, so the
        // next 400 seconds pass the limit.
        Assert.Null(await ScreenAssistApiClient.RecordUsageAsync(0));
        var recorded = await ScreenAssistApiClient.RecordUsageAsync(250);
        Assert.Equal(new UsageRecordResult(250, 250, 350, false), recorded);
        Assert.Equal(new UsageStatus(false, 250, 350, 600), await ScreenAssistApiClient.GetUsageStatusAsync());
        Assert.True((await ScreenAssistApiClient.RecordUsageAsync(400))!.LimitReached);

        // Once the limit is reached, the trial cannot start again, 0 seconds remain, and
        // GenerateAsync fails with the server's message.
        Assert.Equal((false, "Your free trial is used up. Please upgrade your plan."), await ScreenAssistApiClient.StartTrialIfNeededAsync());
        Assert.Equal(0, (await ScreenAssistApiClient.GetTrialStatusAsync())!.RemainingSeconds);
        var blocked = await Assert.ThrowsAsync<HttpRequestException>(
            () => ScreenAssistApiClient.GenerateAsync("hello there", null, _ => { }, CancellationToken.None));
        Assert.Equal("Your free trial is used up. Please upgrade your plan.", blocked.Message);
    }

    [Fact]
    public async Task TranscribeAsync_ReturnsTheTranscriptOfAWavAndRefusesOtherBytes()
    {
        StandIn.Use(backend.CurrentUrl);
        await StandIn.SignUpAsync();

        // 24000 samples at 16000 Hz are 1.5 seconds, which the backend reports back. Bytes that
        // are not audio get a 400 error.
        Assert.Equal("[1.5 seconds of audio]", await ScreenAssistApiClient.TranscribeAsync(Wav(16000, 24000)));
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => ScreenAssistApiClient.TranscribeAsync("not audio"u8.ToArray()));
        Assert.StartsWith("Transcription failed (400):", ex.Message);
    }

    [Fact]
    public async Task CheckSemanticIntentAsync_TellsQuestionsFromStatements()
    {
        StandIn.Use(backend.CurrentUrl);
        await StandIn.SignUpAsync();
        // The first calls warm the connection and the endpoint, so the 250 ms limit measures only
        // the exchange itself.
        for (var i = 0; i < 3; i++) await ScreenAssistApiClient.CheckSemanticIntentAsync("warm up please");

        // A question gives true, while a statement and a one-word reply give false.
        Assert.True(await ScreenAssistApiClient.CheckSemanticIntentAsync("how does garbage collection work"));
        Assert.False(await ScreenAssistApiClient.CheckSemanticIntentAsync("I worked on the billing service"));
        Assert.False(await ScreenAssistApiClient.CheckSemanticIntentAsync("ok"));
    }

    /// <summary>A mono 16-bit PCM WAV of silence: a 44-byte header, then the samples.</summary>
    private static byte[] Wav(int sampleRate, int samples)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // The RIFF size counts everything after it: "WAVE" (4 bytes), the fmt chunk (8 + 16) and
        // the data header (8), which is 36, plus 2 bytes per sample. For 24000 samples that is
        // 48036.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        // The fmt chunk is 16 bytes long, with format 1 (PCM) and 1 channel.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Mono 16-bit gives a byte rate of rate × 2 (32000 at 16000 Hz), a block align of 2 and 16
        // bits per sample.
        w.Write(sampleRate); w.Write(sampleRate * 2); w.Write((short)2); w.Write((short)16);
        // The data chunk is all zero samples, 48000 bytes for 24000 samples.
        w.Write("data"u8); w.Write(samples * 2); w.Write(new byte[samples * 2]);
        // BinaryWriter may still hold bytes, so the writer is flushed before the stream is copied
        // out.
        w.Flush();
        return stream.ToArray();
    }
}
