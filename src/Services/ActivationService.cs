/*
 * Talks to a licence server over HTTP and keeps an accepted entitlement in an encrypted file for
 * the current user. The public methods each post one request through SendAsync and turn the
 * resulting ServerAnswer into an ActivationResult. Accept is the shared success path: it writes
 * the file and sets CurrentEntitlement. ValidateExistingLicenseAsync and DeactivateAsync first
 * read that file through LoadLicense. A trial is held only in memory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaroRia.Services;

/// <summary>
/// Comes from the server's JSON and is stored inside the licence file; the validation fallback sets
/// IsOffline to true on a copy.
/// </summary>
public sealed record EntitlementInfo(
    EntitlementKind Kind,
    string Identifier,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    bool IsOffline);

public sealed record ActivationResult(
    bool Success,
    string Message,
    EntitlementInfo? Entitlement = null);

/// <summary>
/// Checks, starts and releases this PC's entitlement with the licence server. Every server or
/// network failure ends in a failed ActivationResult; no exception leaves the async methods.
/// </summary>
public sealed class ActivationService : IDisposable
{
    private const string NoLicenseMessage = "No license is activated on this PC.";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and enums travel as their
    /// names. Because nulls are skipped, a trial request with no code sends only "machineId".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    // Only this class writes the file, and only after the server accepted.
    private static readonly string LicensePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaroRia",
        "license.dat");

    /// <summary>
    /// Requests use relative paths such as "validate", which resolve against the server address
    /// from the environment variable.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _machineId;

    public ActivationService()
    {
        string? serverUrl = Environment.GetEnvironmentVariable("LICENSE_SERVER_URL");
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out Uri? serverUri))
        {
            throw new InvalidOperationException(
                "LICENSE_SERVER_URL must be set to the licence server's absolute address, for example http://127.0.0.1:5080/.");
        }

        _httpClient = new HttpClient { BaseAddress = serverUri };
        // Uppercase hex of the SHA-256 of the machine name, 64 characters long, so the same PC
        // name always yields the same id.
        _machineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
    }

    /// <summary>
    /// The first 16 hex digits of the machine id in groups of four, such as 3F2A-91BC-0D4E-77A1.
    /// </summary>
    public string MachineIdDisplay => string.Join("-", Enumerable.Range(0, 4).Select(i => _machineId.Substring(i * 4, 4)));

    /// <summary>
    /// Stays null until a validation, trial or activation succeeds, and returns to null after a
    /// successful deactivation.
    /// </summary>
    public EntitlementInfo? CurrentEntitlement { get; private set; }

    /// <summary>
    /// An unreachable server leaves the stored entitlement in use offline until it expires.
    /// </summary>
    public async Task<ActivationResult> ValidateExistingLicenseAsync()
    {
        StoredLicense? stored = LoadLicense();
        if (stored == null)
        {
            return new ActivationResult(false, NoLicenseMessage);
        }

        ServerAnswer answer = await SendAsync("validate", stored.Code);
        if (answer.Accepted)
        {
            return Accept(stored.Code, answer.Entitlement!, "License verified.");
        }

        // A server that answered but refused the code makes the stored file useless, so it is
        // removed and the next start reports no licence.
        if (answer.Reached)
        {
            File.Delete(LicensePath);
            return new ActivationResult(false, answer.Message);
        }

        // When the server gives no usable answer, the stored expiry decides. DateTimeOffset
        // comparison uses the UTC instant, so the local offset saved in the file does not matter.
        if (stored.Entitlement.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return new ActivationResult(false, "The license server could not be reached and offline access has expired.");
        }

        // The with-expression copies the stored entitlement and marks it offline, which the info
        // window shows as a cached entitlement.
        CurrentEntitlement = stored.Entitlement with { IsOffline = true };
        return new ActivationResult(true, "The license server could not be reached; the stored license is used offline.", CurrentEntitlement);
    }

    /// <summary>
    /// The server returns this PC's running trial again, or refuses one that has ended.
    /// </summary>
    public async Task<ActivationResult> StartTrialAsync()
    {
        ServerAnswer answer = await SendAsync("trial", null);
        if (!answer.Accepted)
        {
            return new ActivationResult(false, answer.Message);
        }

        // The trial is not written to the licence file, so a later validation does not find it.
        CurrentEntitlement = answer.Entitlement;
        return new ActivationResult(true, "Trial started.", CurrentEntitlement);
    }

    public async Task<ActivationResult> ActivateAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return new ActivationResult(false, "Enter an activation code.");
        }

        // The trimmed code is both sent and stored, so validation later posts exactly what the
        // server accepted.
        code = code.Trim();
        ServerAnswer answer = await SendAsync("activate", code);
        return answer.Accepted
            ? Accept(code, answer.Entitlement!, "License activated.")
            : new ActivationResult(false, answer.Message);
    }

    public async Task<ActivationResult> DeactivateAsync()
    {
        StoredLicense? stored = LoadLicense();
        if (stored == null)
        {
            return new ActivationResult(false, NoLicenseMessage);
        }

        ServerAnswer answer = await SendAsync("deactivate", stored.Code);
        if (!answer.Accepted)
        {
            return new ActivationResult(false, answer.Message);
        }

        // The file is removed only after the server confirms the release; a refusal or an
        // unreachable server keeps it.
        File.Delete(LicensePath);
        CurrentEntitlement = null;
        return new ActivationResult(true, "This PC is deactivated. The license can now be activated on another PC.");
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private ActivationResult Accept(string code, EntitlementInfo entitlement, string message)
    {
        // WriteAllBytes replaces any earlier file, so a new activation overwrites the previous
        // code.
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new StoredLicense(code, entitlement), JsonOptions);
        // CurrentUser scope means only the same Windows user can decrypt the file.
        File.WriteAllBytes(LicensePath, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        CurrentEntitlement = entitlement;
        return new ActivationResult(true, message, entitlement);
    }

    private static StoredLicense? LoadLicense()
    {
        if (!File.Exists(LicensePath))
        {
            return null;
        }

        // Reverses Accept: decrypt with the same scope, then read the JSON back into code and
        // entitlement.
        byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(LicensePath), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<StoredLicense>(json, JsonOptions);
    }

    /// <summary>
    /// Posts {"code", "machineId"} to the path. 200 carries the entitlement; any other status is a
    /// refusal with {"message"}.
    /// </summary>
    private async Task<ServerAnswer> SendAsync(string path, string? code)
    {
        try
        {
            using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(path, new LicenseRequest(code, _machineId), JsonOptions);
            // Only 200 counts as acceptance; any other status, 204 included, is treated as a
            // refusal.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Deactivation returns no entitlement body, so none is read.
                EntitlementInfo? entitlement = path == "deactivate"
                    ? null
                    : await response.Content.ReadFromJsonAsync<EntitlementInfo>(JsonOptions);
                return new ServerAnswer(true, true, entitlement, string.Empty);
            }

            string message;
            try
            {
                // A refusal body that is empty or not JSON falls back to the generic message
                // below.
                message = (await response.Content.ReadFromJsonAsync<ServerRefusal>(JsonOptions))?.Message ?? string.Empty;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                message = string.Empty;
            }

            // For example, a 403 with no readable message becomes "The license server refused the
            // request (403)."
            return new ServerAnswer(true, false, null,
                message.Length > 0 ? message : $"The license server refused the request ({(int)response.StatusCode}).");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new ServerAnswer(false, false, null, "The license server could not be reached: " + ex.Message);
        }
    }

    private sealed record LicenseRequest(string? Code, string MachineId);

    private sealed record ServerRefusal(string? Message);

    /// <summary>
    /// Reached is true when a response arrived; Accepted is true only for 200.
    /// </summary>
    private sealed record ServerAnswer(bool Reached, bool Accepted, EntitlementInfo? Entitlement, string Message);

    private sealed record StoredLicense(string Code, EntitlementInfo Entitlement);
}
