/*
 * Tests the settings, context, localisation and licence services, each against a fresh real
 * SettingsService from TestSettings whose settings file sits in its own temporary folder, so no
 * test reads another's saved state. The licence tests never touch the network: the service gets an
 * HttpClient built on a stub handler that returns a fixed status and body and counts the requests
 * it is sent. Most tests save settings first and then check what a service reads back, returns or
 * leaves on disk.
 */
using System.Globalization;
using System.Net;
using AmbientFlow.Core.Enums;
using AmbientFlow.Core.Models;
using AmbientFlow.Infrastructure.Services;
using Microsoft.Extensions.Logging.Abstractions;
using static AmbientFlow.Tests.TestSettings;

namespace AmbientFlow.Tests;

public sealed class InfrastructureTests
{
    /// <summary>Answers every request of the licence service with one status and body.</summary>
    private sealed class LicenseServerAnswer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Counts every request the stub answers, so a test can prove that a key was turned down
        /// before any request was sent.
        /// </summary>
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// The slot runs from 22:00 to 06:00, so its end lies before its start; the test checks that
    /// such a slot survives a save and load unchanged.
    /// </summary>
    [Fact]
    public async Task SettingsService_SaveThenLoad_RoundTrips()
    {
        var settings = Create(out _);
        await settings.SaveAsync(new UserSettings
        {
            RelaxIntensity = 0.3f,
            BlacklistedProcessNames = ["game"],
            CurrentDaySlots = [new TimeSlot { StartTime = new(22, 0), EndTime = new(6, 0), Phase = AmbientPhase.EveningBalance }],
        });

        var loaded = await settings.LoadAsync();

        Assert.Equal(0.3f, loaded.RelaxIntensity);
        Assert.Equal(["game"], loaded.BlacklistedProcessNames);
        var slot = Assert.Single(loaded.CurrentDaySlots);
        Assert.Equal((new TimeOnly(22, 0), new TimeOnly(6, 0), AmbientPhase.EveningBalance), (slot.StartTime, slot.EndTime, slot.Phase));
    }

    [Fact]
    public async Task SettingsService_CorruptFile_FallsBackToDefaults()
    {
        // The file path is captured so the valid file written by the save can be overwritten with
        // truncated JSON before it is loaded again.
        var settings = Create(out string settingsFile);
        await settings.SaveAsync(new UserSettings { IsAmbientFlowActive = false, RelaxIntensity = 0.9f });
        await File.WriteAllTextAsync(settingsFile, "{ \"RelaxIntensity\": ");

        var loaded = await settings.LoadAsync();

        // The loaded values are the defaults (active, intensity 0.5), not the saved ones
        // (inactive, 0.9), and Assert.Same checks that this fallback object became
        // CurrentSettings.
        Assert.True(loaded.IsAmbientFlowActive);
        Assert.Equal(0.5f, loaded.RelaxIntensity);
        Assert.Same(loaded, settings.CurrentSettings);
    }

    [Fact]
    public async Task ContextAnalysisEngine_IsProcessBlacklisted_IgnoresCase_AndEmptyName()
    {
        // The blacklist stores "Game" and is checked with "GAME": a match that ignores case is
        // expected, while an empty name must not match.
        var engine = CreateContextEngine(await CreateAsync(new UserSettings { BlacklistedProcessNames = ["Game"] }));

        Assert.True(engine.IsProcessBlacklisted("GAME"));
        Assert.False(engine.IsProcessBlacklisted("notepad"));
        Assert.False(engine.IsProcessBlacklisted(""));
    }

    [Fact]
    public async Task ContextAnalysisEngine_WithoutWindows_PollsOnWithUnknownContext()
    {
        // Returns early on Windows, so the expectations below hold only on other systems.
        if (OperatingSystem.IsWindows())
            return;

        var engine = CreateContextEngine(Create(out _));
        await engine.StartAsync();

        Assert.Equal(WindowContextType.Unknown, await engine.GetCurrentWindowContextAsync());
        Assert.False(engine.IsThrottled);
        await engine.StopAsync();
    }

    [Theory]
    [InlineData("de-AT", SupportedLanguage.German)]
    [InlineData("fr-FR", SupportedLanguage.English)]
    public void LocalizationService_GermanForDeCulture_EnglishOtherwise(string culture, SupportedLanguage expected)
    {
        // The UI culture is saved so the finally block can restore it; the process-wide default
        // cultures are cleared as well, so nothing the call set there carries into other tests.
        var uiCulture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            LocalizationService.InitializeSystemCulture();

            Assert.Equal(expected, LocalizationService.CurrentLanguage);
        }
        finally
        {
            CultureInfo.CurrentUICulture = uiCulture;
            CultureInfo.DefaultThreadCurrentCulture = null;
            CultureInfo.DefaultThreadCurrentUICulture = null;
        }
    }

    /// <summary>
    /// A whitespace key is refused without any request; a 404 answer with valid false gives false;
    /// a 500 with an empty body gives null, meaning undecided; none of the calls store a key in the
    /// settings.
    /// </summary>
    [Fact]
    public async Task LicenseValidation_EmptyKeyWithoutRequest_NotFoundFalse_ServerErrorNull()
    {
        var notFound = new LicenseServerAnswer(HttpStatusCode.NotFound, """{"valid":false,"error":"license_key not found","license_key":null}""");
        var serverError = new LicenseServerAnswer(HttpStatusCode.InternalServerError, "");
        var settings = Create(out _);

        var withNotFound = new LemonSqueezyLicensingService(new HttpClient(notFound), NullLogger<LemonSqueezyLicensingService>.Instance, settings);
        var withServerError = new LemonSqueezyLicensingService(new HttpClient(serverError), NullLogger<LemonSqueezyLicensingService>.Instance, settings);

        Assert.False(await withNotFound.ValidateLicenseAsync(" "));
        Assert.Equal(0, notFound.Requests);
        Assert.False(await withNotFound.ValidateLicenseAsync("SOME-KEY"));
        Assert.Null(await withServerError.ValidateLicenseAsync("SOME-KEY"));
        Assert.Null(settings.CurrentSettings.LicenseKey);
    }

    /// <summary>
    /// A refused activation sends exactly one request, returns false, sets neither key nor type and
    /// leaves the settings file byte-for-byte as the earlier save wrote it.
    /// </summary>
    [Fact]
    public async Task LicenseActivation_Refused_ReturnsFalse_AndLeavesSettings()
    {
        var refused = new LicenseServerAnswer(HttpStatusCode.NotFound, """{"activated":false,"error":"license_key not found"}""");
        var settings = Create(out string settingsFile);
        // Saving first makes sure the file exists, so its text can be compared after the
        // activation attempt.
        await settings.SaveAsync(new UserSettings());
        string before = await File.ReadAllTextAsync(settingsFile);
        var licensing = new LemonSqueezyLicensingService(new HttpClient(refused), NullLogger<LemonSqueezyLicensingService>.Instance, settings);

        Assert.False(await licensing.ActivateLicenseAsync("SOME-KEY"));

        Assert.Equal(1, refused.Requests);
        Assert.Null(settings.CurrentSettings.LicenseKey);
        Assert.Null(settings.CurrentSettings.LicenseType);
        Assert.Equal(before, await File.ReadAllTextAsync(settingsFile));
    }
}
