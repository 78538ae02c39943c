/*
 * Activates and validates a license key against a remote license API and records the result in the
 * shared settings. The API base address comes from an environment variable when set, otherwise a
 * built-in default, and both endpoints are built from it. Activation first derives a machine
 * fingerprint by hashing processor and board identifiers, sends it as the instance name and id,
 * and on success stores the key, an Enterprise license type and any returned instance id.
 * Validation posts only the key and returns a three-state result that separates a refused key from
 * a check that could not complete.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using AmbientFlow.Core.Interfaces;

namespace AmbientFlow.Infrastructure.Services;

public class LemonSqueezyLicensingService : ILicensingService
{
    /// <summary>
    /// Read once when the type is initialized, so changing the environment variable later has no
    /// effect in a running process.
    /// </summary>
    private static readonly string LicenseApiBase = Environment.GetEnvironmentVariable("AMBIENTFLOW_LICENSE_API") ?? "https://api.lemonsqueezy.com/v1/licenses";
    private static readonly string LemonSqueezyApiUrl = LicenseApiBase + "/activate";
    /// <summary>
    /// ValidateLicenseAsync changes this client's default Accept header, which then applies to
    /// every later request sent through the same instance.
    /// </summary>
    private readonly System.Net.Http.HttpClient _httpClient;
    private readonly ILogger<LemonSqueezyLicensingService> _logger;
    private readonly ISettingsService _settingsService;

    public LemonSqueezyLicensingService(System.Net.Http.HttpClient httpClient, ILogger<LemonSqueezyLicensingService> logger, ISettingsService settingsService)
    {
        _httpClient = httpClient;
        _logger = logger;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Activation request body; the JsonPropertyName attributes give the snake_case names used on
    /// the wire, and required forces all three values to be set at construction.
    /// </summary>
    private class LicenseActivationRequest
    {
        [JsonPropertyName("license_key")]
        public required string LicenseKey { get; set; }

        [JsonPropertyName("instance_name")]
        public required string InstanceName { get; set; }

        [JsonPropertyName("instance_id")]
        public required string InstanceId { get; set; }
    }

    /// <summary>
    /// Fields absent from the reply keep their defaults, so Activated is false and the rest are
    /// null, and a reply without an activated field counts as a failure.
    /// </summary>
    private class LicenseActivationResponse
    {
        [JsonPropertyName("activated")]
        public bool Activated { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("license_key")]
        public LicenseKeyData? LicenseKey { get; set; }

        [JsonPropertyName("instance")]
        public ActivatedInstanceData? Instance { get; set; }
    }

    private class ActivatedInstanceData
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }
    }

    private class LicenseKeyData
    {
        [JsonPropertyName("status")]
        public string? Status { get; set; }
    }

    /// <summary>
    /// Returns a 64-character lowercase hex string: SHA-256 yields 32 bytes and each byte is
    /// written as two hex digits by the x2 format, so the same identifiers always give the same
    /// value.
    /// </summary>
    private string GetHardwareIdHash()
    {
        try
        {
            // 1. Prozessor-ID ermitteln (WMI)
            string cpuId = string.Empty;
            using (var searcher = new System.Management.ManagementObjectSearcher("Select ProcessorId From Win32_Processor"))
            {
                foreach (var obj in searcher.Get())
                {
                    // A null property value becomes an empty string, so the joined string below
                    // never contains null.
                    cpuId = obj["ProcessorId"]?.ToString() ?? "";
                    break; // Nur den ersten Prozessor nehmen
                }
            }

            // 2. Mainboard-Seriennummer ermitteln (WMI)
            string boardSerial = string.Empty;
            using (var searcher = new System.Management.ManagementObjectSearcher("Select SerialNumber From Win32_BaseBoard"))
            {
                foreach (var obj in searcher.Get())
                {
                    boardSerial = obj["SerialNumber"]?.ToString() ?? "";
                    break;
                }
            }

            // 3. Einzigartigen Hardware-String generieren
            string hardwareString = $"{cpuId}_{boardSerial}";

            // Falls kein WMI verfügbar ist (z.B. in VMs ohne Zugriff), Fallback auf MachineName nutzen
            if (string.IsNullOrWhiteSpace(hardwareString) || hardwareString == "_")
            {
                // With both lookups empty, for example cpuId "" and boardSerial "", the joined
                // string is just "_", so the machine name is hashed instead.
                hardwareString = Environment.MachineName;
            }

            // 4. SHA256-Hash berechnen
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(hardwareString));
            var sb = new StringBuilder();
            foreach (var b in hashBytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            // Any failure in the WMI queries lands here and hashes only the machine name, giving
            // the same result as the empty-identifiers case above.
            _logger.LogWarning(ex, "Konnte Hardware-ID nicht ermitteln, verwende MachineName als Fallback.");
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }

    public async Task<bool> ActivateLicenseAsync(string licenseKey)
    {
        // Blank keys are refused without a network call.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return false;

        try
        {
            // Hardware-spezifische Instance-ID generieren
            var hardwareHash = GetHardwareIdHash();
            _logger.LogInformation("Starte Aktivierung. Hardware-Hash: {Hash}", hardwareHash);

            // The hardware hash serves as both the instance name and the instance id.
            var request = new LicenseActivationRequest
            {
                LicenseKey = licenseKey,
                InstanceName = hardwareHash,
                InstanceId = hardwareHash
            };

            _logger.LogInformation("Sende POST /licenses/activate. InstanceId={Id}", request.InstanceId);
            // Exceptions from this request, including network failures, are caught below and
            // become false.
            var response = await _httpClient.PostAsJsonAsync(LemonSqueezyApiUrl, request);

            if (!response.IsSuccessStatusCode)
            {
                // The error body is read only so it can be logged.
                var errorBody = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("Aktivierung fehlgeschlagen. HTTP {Status}: {Body}", response.StatusCode, errorBody);
                return false;
            }

            var result = await response.Content.ReadFromJsonAsync<LicenseActivationResponse>();

            // A null body or activated being false both skip the settings update.
            if (result != null && result.Activated)
            {
                var instanceId = result.Instance?.Id ?? "(keine)";
                _logger.LogInformation("Aktivierung erfolgreich. Server-Instance-ID: {Id}", instanceId);

                // Einstellungen aktualisieren und speichern
                var settings = _settingsService.CurrentSettings;
                // With no settings loaded, activation still returns true but nothing is persisted.
                if (settings != null)
                {
                    settings.LicenseType = "Enterprise";
                    settings.LicenseKey = licenseKey;

                    // Falls der Server eine instance_id zurückgibt, verwenden
                    if (!string.IsNullOrWhiteSpace(result.Instance?.Id))
                    {
                        // The server id replaces the stored one only when it is non-blank;
                        // otherwise any earlier stored id stays.
                        settings.LicenseInstanceId = result.Instance.Id;
                    }

                    await _settingsService.SaveAsync(settings);
                }

                return true;
            }

            // A reply that parsed but was not activated is logged with its error text when one is
            // present, then reported as false.
            if (result?.Error != null)
            {
                _logger.LogWarning("Aktivierung abgelehnt: {Error}", result.Error);
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler bei der Lizenzaktivierung.");
            return false;
        }
    }

    private class LicenseValidationRequest
    {
        [JsonPropertyName("license_key")]
        public required string LicenseKey { get; set; }
    }

    private class LicenseValidationResponse
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("license_key")]
        public LicenseKeyStatusData? LicenseKey { get; set; }
    }

    private class LicenseKeyStatusData
    {
        [JsonPropertyName("status")]
        public string? Status { get; set; }
    }

    /// <summary>
    /// Returns true for a valid, active key; false when the key is blank, answered with 422 or 404,
    /// or not active; null for any other HTTP error or an exception, so callers can tell a refused
    /// key from a failed check.
    /// </summary>
    public async Task<bool?> ValidateLicenseAsync(string licenseKey)
    {
        LogHelper.Log("ValidateLicenseAsync called.");
        
        if (string.IsNullOrWhiteSpace(licenseKey))
            return false;

        try
        {
            var request = new LicenseValidationRequest
            {
                LicenseKey = licenseKey
            };

            // The Accept header is cleared and reset on the shared client's defaults, so the
            // change outlives this call.
            _httpClient.DefaultRequestHeaders.Accept.Clear();
            _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            string validateUrl = LicenseApiBase + "/validate";
            
            LogHelper.Log("Sending HTTP POST to Lemon Squeezy /validate...");
            var response = await _httpClient.PostAsJsonAsync(validateUrl, request);

            LogHelper.Log($"HTTP Status Code: {(int)response.StatusCode} {response.StatusCode}");

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                _logger.LogError("Lizenz-Validierung fehlgeschlagen. HTTP Status: {Status}. Body: {Body}", response.StatusCode, errorBody);
                
                // Invalide oder ungültige Lizenz wird oft mit HTTP 422 Unprocessable Entity zurückgegeben
                if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // 422 and 404 count as a definite rejection; every other failing status falls
                    // through to null.
                    return false;
                }
                
                return null; // Netzwerk- oder Serverfehler, aber nicht zwingend Lizenzfehler
            }

            var body = await response.Content.ReadAsStringAsync();
            LogHelper.Log($"Success Response Body received ({body.Length} chars).");

            // Deserialized with default options, so properties are matched by the exact names in
            // the JsonPropertyName attributes.
            var result = JsonSerializer.Deserialize<LicenseValidationResponse>(body);

            if (result != null)
            {
                LogHelper.Log($"Deserialized Valid: {result.Valid}, Status: {result.LicenseKey?.Status}");

                // Status must equal "active" exactly under case-sensitive comparison; Valid true
                // with any other status or a missing license_key object still yields false.
                if (result.Valid && result.LicenseKey?.Status == "active")
                {
                    _logger.LogInformation("Lizenz als gültig und aktiv validiert.");
                    
                    // Lizenztyp lokal direkt setzen und persistieren
                    var settings = _settingsService.CurrentSettings;
                    // Unlike activation, only license type and key are saved here; the stored
                    // instance id is left untouched.
                    if (settings != null)
                    {
                        settings.LicenseType = "Enterprise";
                        settings.LicenseKey = licenseKey;
                        await _settingsService.SaveAsync(settings);
                    }
                    
                    return true;
                }

                _logger.LogWarning("Lizenz inaktiv oder deaktiviert. Valid: {Valid}, Status: {Status}", result.Valid, result.LicenseKey?.Status);
            }
            else
            {
                LogHelper.Log("Deserialized result was null.");
            }

            return false;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"Exception thrown: {ex.Message}\n{ex.StackTrace}");
            _logger.LogError(ex, "Verbindungsfehler bei der Lizenz-Validierung.");
            // Any exception, including a timeout or cancellation from the client, maps to null
            // rather than false.
            return null;
        }
    }
}
