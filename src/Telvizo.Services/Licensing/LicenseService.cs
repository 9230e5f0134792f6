/*
 * Keeps the app's license record: an encrypted, MAC-checked file in the app data folder that holds
 * the trial start, the license key and, for signed licences, the server's payload and signature.
 * LoadAsync reads that file or starts a new trial, while ActivateAsync, DeactivateAsync and
 * RefreshOnlineAsync talk to the license server through LicenseServerClient and write the record
 * back. The shared state is the in-memory record plus a cached verification verdict (_check), and
 * the public methods make their writes to both under one semaphore. Recheck, or a direct
 * assignment of a freshly verified check, keeps the verdict in step with the record. State builds
 * a snapshot from the two, and Changed is raised after a change once the semaphore has been
 * released.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Access;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Licensing;

public class LicenseService : ILicenseService
{
    /// <summary>
    /// GetTrialDaysRemaining returns this when no record is loaded yet.
    /// </summary>
    public const int TrialDays = 30;
    /// <summary>
    /// A signed licence is sent for online validation once its last successful validation is at
    /// least this many days old.
    /// </summary>
    public const int RevalidateDays = 30;
    /// <summary>
    /// Cooldown after any attempt, whatever its outcome, so a server that keeps failing is asked at
    /// most once a day.
    /// </summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromDays(1);

    /// <summary>
    /// Shown when the server reply kind is Unreachable, RateLimited or ServerError; ServerErrorText
    /// is used only when the server gave no message of its own.
    /// </summary>
    public const string UnreachableText =
        "Can't reach the license server. Check your internet connection.";
    public const string RateLimitedText =
        "Too many license requests from this computer. Please wait a few minutes and try again.";
    public const string ServerErrorText =
        "The license server couldn't handle the request just now. Please try again later.";

    /// <summary>
    /// Fixed salt for the PBKDF2 derivation in DeriveKey, so the same machine ID always gives the
    /// same file key.
    /// </summary>
    private static readonly byte[] Salt = "LICENSE-SALT-PLACEHOLDER"u8.ToArray();

    private readonly IMachineIdProvider _machineIdProvider;
    private readonly LicenseServerClient _server;
    private readonly string _licenseFilePath;
    private readonly ILogger<LicenseService> _logger;
    private readonly byte[] _publicKey;
    private readonly int _appMajorVersion;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// Serialises changes to _currentData, _check and the license file. It is not re-entrant, so
    /// nothing run while it is held may wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until LoadAsync (or SetCurrentData) runs; after that it is never set back to null.
    /// </summary>
    private LicenseData? _currentData;
    /// <summary>
    /// Cached verdict for a signed licence. Any other kind of record always carries NotActivated
    /// here.
    /// </summary>
    private LicenseCheck _check = new(LicenseProblem.NotActivated, null);

    /// <summary>
    /// Telvizo's installed major, read from the running assembly; 1 when it is unknown.
    /// </summary>
    public static int AppMajorVersion => typeof(LicenseService).Assembly.GetName().Version?.Major ?? 1;

    /// <summary>
    /// Raised only after the gate has been released, so handlers may call back into this service.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Every optional argument falls back to a production value: the default endpoints, the
    /// built-in public key, the assembly's major version and the UTC system clock.
    /// </summary>
    public LicenseService(
        IMachineIdProvider machineIdProvider,
        HttpClient httpClient,
        string appDataPath,
        ILogger<LicenseService> logger,
        Telvizo.Services.Account.BelrorelEndpoints? endpoints = null,
        byte[]? publicKey = null,
        int? appMajorVersion = null,
        Func<DateTime>? clock = null)
    {
        _machineIdProvider = machineIdProvider;
        _server = new LicenseServerClient(httpClient, endpoints ?? new Telvizo.Services.Account.BelrorelEndpoints(), logger);
        _licenseFilePath = Path.Combine(appDataPath, "license.dat");
        _logger = logger;
        _publicKey = publicKey ?? SignedLicense.ProductionPublicKey();
        _appMajorVersion = appMajorVersion ?? AppMajorVersion;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// A missing, undecryptable or mismatched file all come back as null, so in each of those cases
    /// a fresh trial record starting now is created and saved over it.
    /// </summary>
    public async Task LoadAsync()
    {
        await _gate.WaitAsync();
        LicenseData? data;
        try
        {
            data = _currentData = await LoadLicenseDataAsync();
            if (data == null)
            {
                data = _currentData = new LicenseData
                {
                    TrialStartUtc = _clock(),
                    MachineId = _machineIdProvider.GetMachineId()
                };
                await SaveLicenseDataAsync(data);
                _logger.LogInformation("New trial started");
            }
            // Must follow the assignment of _currentData, or State would report the verdict of the
            // previous record.
            Recheck();
        }
        finally
        {
            _gate.Release();
        }
        // Called outside the try so that subscribers run without the gate held.
        OnChanged();
    }

    public LicenseState State
    {
        // Reads _currentData and _check into locals once, so a concurrent update cannot mix two
        // records into one snapshot.
        get
        {
            var data = _currentData;
            if (data == null)
                return new LicenseState { TrialStartUtc = _clock(), Kind = LicenseKind.None };

            var kind = KindOf(data);
            var check = _check;
            // A legacy activation is in effect without any check and reports the app's own major
            // version. A signed one is in effect only if its cached verdict is valid, and only a
            // failing signed licence gets a Problem text.
            return new LicenseState
            {
                TrialStartUtc = data.TrialStartUtc,
                Kind = kind,
                LicenseKey = data.LicenseKey,
                InEffect = kind == LicenseKind.LegacyActivation
                    || (kind == LicenseKind.Signed && check.IsValid),
                MajorVersion = kind == LicenseKind.LegacyActivation
                    ? _appMajorVersion
                    : check.Payload?.MajorVersion,
                ValidatedUtc = data.LastValidationUtc,
                Problem = kind == LicenseKind.Signed && !check.IsValid
                    ? SignedLicense.Describe(check.Problem, check.Payload, _appMajorVersion)
                    : null,
                Notice = data.Notice
            };
        }
    }

    /// <summary>
    /// No key gives None, a key without a signed payload gives LegacyActivation, and a key with a
    /// payload gives Signed.
    /// </summary>
    private static LicenseKind KindOf(LicenseData data)
    {
        if (string.IsNullOrEmpty(data.LicenseKey))
            return LicenseKind.None;
        return string.IsNullOrEmpty(data.SignedPayload) ? LicenseKind.LegacyActivation : LicenseKind.Signed;
    }

    /// <summary>
    /// Re-derives the verdict from the saved data. Runs after every change of data.
    /// </summary>
    private void Recheck()
    {
        var data = _currentData;
        // Verification checks the stored envelope against the stored key, this machine's ID, the
        // app major version, the public key and the current time.
        _check = data == null || KindOf(data) != LicenseKind.Signed
            ? new LicenseCheck(LicenseProblem.NotActivated, null)
            : SignedLicense.Verify(
                data.SignedPayload!, data.SignedSignature, data.LicenseKey!,
                _machineIdProvider.GetMachineId(), _appMajorVersion, _publicKey, _clock());
    }

    public string GetMachineId() => _machineIdProvider.GetMachineId();

    public int GetTrialDaysRemaining()
    {
        var data = _currentData;
        // With a record, the count comes from AccessPolicy using the saved trial start and the
        // injected clock.
        return data == null ? TrialDays : AccessPolicy.TrialDaysLeft(data.TrialStartUtc, _clock());
    }

    public async Task DismissNoticeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Nothing to dismiss leaves the file unwritten and raises no event, because the return
            // inside the try skips OnChanged.
            if (_currentData?.Notice == null)
                return;
            _currentData.Notice = null;
            await SaveLicenseDataAsync(_currentData);
        }
        finally
        {
            _gate.Release();
        }
        OnChanged();
    }

    public async Task RefreshOnlineAsync(CancellationToken ct = default)
    {
        // The cancellation token applies only to waiting for the gate and the server call; once
        // the gate is taken it is always released.
        await _gate.WaitAsync(ct);
        bool changed;
        try
        {
            var data = _currentData;
            if (data == null || string.IsNullOrEmpty(data.LicenseKey))
                return;

            var now = _clock();
            switch (KindOf(data))
            {
                case LicenseKind.None:
                    return;

                // A 1.1.0 activation has no signed envelope, so every refresh tries to
                // trade it for one.
                case LicenseKind.LegacyActivation:
                    changed = await MigrateLegacyAsync(data, ct);
                    break;

                case LicenseKind.Signed:
                    // An invalid signed licence is never revalidated online. A valid one is
                    // skipped until IsRevalidationDue says it is due.
                    if (!_check.IsValid || !IsRevalidationDue(data, now))
                        return;
                    // Example: a last attempt 5 hours ago gives since = 5 h, which is under 1 day,
                    // so the call returns. A negative since (clock moved back) does not block the
                    // attempt.
                    if (data.LastAttemptUtc is { } last && now - last is var since
                        && since >= TimeSpan.Zero && since < RetryInterval)
                        return;
                    changed = await RevalidateAsync(data, ct);
                    break;

                default:
                    return;
            }
        }
        finally
        {
            _gate.Release();
        }

        // A migration or revalidation that left the licence unchanged raises no event.
        if (changed)
            OnChanged();
    }

    /// <summary>
    /// Example: last validation 10 days ago gives age 10 days &lt; 30, so it is not due; 31 days is
    /// due. No validation yet, or a validation stamped in the future, also counts as due.
    /// </summary>
    private static bool IsRevalidationDue(LicenseData data, DateTime now)
    {
        if (data.LastValidationUtc is not { } last)
            return true;
        var age = now - last;
        return age < TimeSpan.Zero || age >= TimeSpan.FromDays(RevalidateDays);
    }

    /// <summary>
    /// Trades a stored 1.1.0 activation for a signed envelope. A valid, verifiable answer
    /// is saved; any other verdict is checked once more with the legacy validation, and
    /// only a verdict of "invalid" there removes the licence. Caller holds the gate; the
    /// return value says whether the licence changed.
    /// </summary>
    private async Task<bool> MigrateLegacyAsync(LicenseData data, CancellationToken ct)
    {
        var key = data.LicenseKey!;
        var machineId = _machineIdProvider.GetMachineId();
        // Stamped before the call and saved on every path, so even a failed attempt is recorded.
        data.LastAttemptUtc = _clock();

        var reply = await _server.PostProductAsync("activate", key, machineId, _appMajorVersion, ct);
        if (reply.IsVerdict && reply.IsValid)
        {
            // The reply is accepted only if its envelope verifies for this exact key, machine and
            // major version.
            var check = SignedLicense.Verify(
                reply.Payload, reply.Signature, key, machineId, _appMajorVersion, _publicKey, _clock());
            if (!check.IsValid)
            {
                _logger.LogWarning("Migration answer failed verification ({Problem}); keeping the 1.1.0 activation",
                    check.Problem);
                await SaveLicenseDataAsync(data);
                return false;
            }

            data.SignedPayload = reply.Payload;
            data.SignedSignature = reply.Signature;
            data.LastValidationUtc = _clock();
            data.Notice = null;
            await SaveLicenseDataAsync(data);
            _check = check;
            _logger.LogInformation("Migrated the 1.1.0 activation to a signed Telvizo {Major} license",
                check.Payload!.MajorVersion);
            return true;
        }

        // A non-verdict reply (unreachable, rate-limited or server error) skips this block and
        // only saves the attempt time.
        if (reply.IsVerdict)
        {
            // A refusal alone is not enough. The older validate endpoint must also give an
            // explicit invalid verdict before the licence is dropped.
            var status = await _server.PostLegacyValidateAsync(key, machineId, ct);
            if (status.IsVerdict && !status.IsValid)
            {
                _logger.LogWarning("License server says the 1.1.0 activation is no longer valid: {Message}", reply.Message);
                // The migration reply's message wins over the legacy one, with a fixed phrase as
                // the last fallback.
                var text = reply.Message ?? status.Message ?? "it is no longer valid.";
                ForgetLicense(data, "Your Telvizo license was removed from this computer: " + text);
                await SaveLicenseDataAsync(data);
                return true;
            }
            _logger.LogWarning("Migration refused ({Message}); the 1.1.0 activation stays in force",
                reply.Message);
        }

        await SaveLicenseDataAsync(data);
        return false;
    }

    /// <summary>
    /// One online validation of a signed licence. An "invalid" verdict removes the licence;
    /// a valid answer carrying a verifiable envelope replaces the saved one. Caller holds the
    /// gate; the return value says whether the licence changed.
    /// </summary>
    private async Task<bool> RevalidateAsync(LicenseData data, CancellationToken ct)
    {
        var key = data.LicenseKey!;
        var machineId = _machineIdProvider.GetMachineId();
        data.LastAttemptUtc = _clock();

        // The edition sent is the running app's major version, so the validation is for this
        // version's entitlement.
        var reply = await _server.PostProductAsync("validate", key, machineId, _appMajorVersion, ct);

        // No verdict at all: the saved state, including the last-attempt cooldown,
        // must still land so the throttle holds across relaunches.
        if (!reply.IsVerdict)
        {
            await SaveLicenseDataAsync(data);
            return false;
        }

        if (!reply.IsValid)
        {
            _logger.LogWarning("License server withdrew the license: {Message}", reply.Message);
            ForgetLicense(data, string.IsNullOrEmpty(reply.Message)
                ? "Belrorel says your Telvizo license is no longer active on this computer, so it has been removed."
                : "Your Telvizo license was removed from this computer: " + reply.Message);
            await SaveLicenseDataAsync(data);
            // ForgetLicense leaves the record with kind None, so this resets _check to
            // NotActivated.
            Recheck();
            return true;
        }

        // A signed "still valid" answer replaces the local envelope; a bare "true" is
        // recorded as a heartbeat only.
        if (!string.IsNullOrEmpty(reply.Payload) || !string.IsNullOrEmpty(reply.Signature))
        {
            var check = SignedLicense.Verify(
                reply.Payload, reply.Signature, key, machineId, _appMajorVersion, _publicKey, _clock());
            // An envelope that fails to verify is ignored. LastValidationUtc stays as it was, so
            // revalidation stays due, but the saved attempt time holds it back for RetryInterval.
            if (!check.IsValid)
            {
                await SaveLicenseDataAsync(data);
                return false;
            }
            data.SignedPayload = reply.Payload;
            data.SignedSignature = reply.Signature;
            _check = check;
        }

        // Reached both after a verified envelope and after a bare heartbeat, and it counts as a
        // change in either case.
        data.LastValidationUtc = _clock();
        await SaveLicenseDataAsync(data);
        return true;
    }

    /// <summary>
    /// TrialStartUtc, MachineId and LastAttemptUtc are kept, so the trial clock does not restart
    /// after removal.
    /// </summary>
    private static void ForgetLicense(LicenseData data, string? notice)
    {
        data.LicenseKey = null;
        data.ActivatedAtUtc = null;
        data.LastValidationUtc = null;
        data.SignedPayload = null;
        data.SignedSignature = null;
        data.Notice = notice;
    }

    public async Task<LicenseValidationResult> ActivateAsync(string key)
    {
        // A key that fails the format check is rejected before any network call.
        var normalized = LicenseKeyFormat.Normalize(key);
        if (normalized == null)
            return LicenseValidationResult.Failure(
                "That doesn't look like a Telvizo license key. Keys look like TELVIZO-XXXX-XXXX-XXXX.");

        // Makes sure a record exists, so the _currentData! under the gate below is not null.
        if (_currentData == null)
            await LoadAsync();

        var machineId = _machineIdProvider.GetMachineId();
        var reply = await _server.PostProductAsync("activate", normalized, machineId, _appMajorVersion);

        switch (reply.Kind)
        {
            case LicenseReplyKind.RateLimited:
                return LicenseValidationResult.Failure(RateLimitedText);
            case LicenseReplyKind.ServerError:
                return LicenseValidationResult.Failure(reply.Message ?? ServerErrorText);
            case LicenseReplyKind.Unreachable:
                return LicenseValidationResult.Failure(UnreachableText);
        }

        if (!reply.IsValid)
            return LicenseValidationResult.Failure(reply.Message ?? "This license key couldn't be activated.");

        // Verification uses the normalised key and this machine's ID; nothing is written unless
        // the verdict is valid.
        var check = SignedLicense.Verify(
            reply.Payload, reply.Signature, normalized, machineId, _appMajorVersion, _publicKey, _clock());
        if (!check.IsValid)
        {
            _logger.LogWarning("Activation answer failed verification: {Problem}", check.Problem);
            return LicenseValidationResult.Failure(
                "The license server's answer couldn't be verified, so the license wasn't saved. " +
                "Please try again, or contact Belrorel support.");
        }

        await _gate.WaitAsync();
        try
        {
            // The record is only changed here, after the server answer has verified, so a failed
            // activation leaves any earlier licence as it was.
            var data = _currentData!;
            data.LicenseKey = normalized;
            data.ActivatedAtUtc = _clock();
            // LastValidationUtc and LastAttemptUtc are both set to now, so the next revalidation
            // is not due for RevalidateDays.
            data.LastValidationUtc = _clock();
            data.LastAttemptUtc = _clock();
            data.MachineId = machineId;
            data.SignedPayload = reply.Payload;
            data.SignedSignature = reply.Signature;
            data.Notice = null;
            await SaveLicenseDataAsync(data);
            // The verdict from the check above is stored directly, so no Recheck is needed.
            _check = check;
        }
        finally
        {
            _gate.Release();
        }

        _logger.LogInformation("License activated");
        OnChanged();
        return LicenseValidationResult.Success(reply.Message);
    }

    public async Task<LicenseValidationResult> DeactivateAsync()
    {
        var data = _currentData;
        if (data == null || string.IsNullOrEmpty(data.LicenseKey))
            return LicenseValidationResult.Failure("There is no license on this computer.");

        var key = data.LicenseKey;
        // Deactivation names the edition in the stored envelope. A legacy activation has no
        // payload, so it falls back to the app's major version.
        var editionMajor = SignedLicense.TryReadPayload(data.SignedPayload)?.MajorVersion ?? _appMajorVersion;
        var reply = await _server.PostProductAsync("deactivate", key, _machineIdProvider.GetMachineId(), editionMajor);

        // On network failure, rate-limit or a server error the licence stays put.
        switch (reply.Kind)
        {
            case LicenseReplyKind.RateLimited:
                return LicenseValidationResult.Failure(RateLimitedText);
            case LicenseReplyKind.ServerError:
                return LicenseValidationResult.Failure(reply.Message ?? ServerErrorText);
            case LicenseReplyKind.Unreachable:
                return LicenseValidationResult.Failure(
                    "Can't reach the license server. Check your internet connection. " +
                    "The license stays on this computer until it can be deactivated.");
        }

        // Any verdict reply reaches this point, whether or not IsValid is set, and removes the
        // local licence.
        await _gate.WaitAsync();
        try
        {
            if (data.LicenseKey == key)   // not re-activated while the call was in flight
            {
                ForgetLicense(data, null);
                await SaveLicenseDataAsync(data);
                // Resets _check to NotActivated to match the cleared record.
                Recheck();
            }
        }
        finally
        {
            _gate.Release();
        }

        _logger.LogInformation("License deactivated on this computer");
        OnChanged();
        // Success is reported even when the key changed during the call and the record was
        // therefore left alone.
        return LicenseValidationResult.Success(reply.Message ?? "This computer has been deactivated.");
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Every failure, including a short or undecryptable file or bad JSON, is caught and reported
    /// as a missing record.
    /// </summary>
    private async Task<LicenseData?> LoadLicenseDataAsync()
    {
        try
        {
            if (!File.Exists(_licenseFilePath))
                return null;

            var encryptedBytes = await File.ReadAllBytesAsync(_licenseFilePath);
            var json = Decrypt(encryptedBytes);
            var data = JsonSerializer.Deserialize<LicenseData>(json);
            if (data == null)
                return null;

            // Recomputes the MAC with the key for this machine's ID. A file written under another
            // machine ID gives a different key and does not match.
            var expected = ComputeSignature(data);
            if (data.Signature != expected)
            {
                _logger.LogWarning("License file signature mismatch — possible tampering");
                return null;
            }

            return data;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load license file, treating as fresh install");
            return null;
        }
    }

    private async Task SaveLicenseDataAsync(LicenseData data)
    {
        // The MAC is refreshed before serialising, so the stored Signature always matches the
        // fields it covers.
        data.Signature = ComputeSignature(data);
        var json = JsonSerializer.Serialize(data);
        var encrypted = Encrypt(json);
        var dir = Path.GetDirectoryName(_licenseFilePath);
        if (dir != null)
            Directory.CreateDirectory(dir);
        await File.WriteAllBytesAsync(_licenseFilePath, encrypted);
    }

    /// <summary>
    /// These internal members bypass the gate. SetCurrentData calls Recheck so the verdict follows
    /// the new record.
    /// </summary>
    internal void SetCurrentData(LicenseData data)
    {
        _currentData = data;
        Recheck();
    }

    internal LicenseData? GetCurrentData() => _currentData;

    /// <summary>
    /// Does nothing when no record has been loaded.
    /// </summary>
    internal Task SaveCurrentDataAsync()
    {
        if (_currentData == null)
            return Task.CompletedTask;
        return SaveLicenseDataAsync(_currentData);
    }

    /// <summary>
    /// PBKDF2-SHA256 over the machine ID with 100,000 iterations, giving 32 bytes for an AES-256
    /// key and the HMAC key. It is derived again on every encrypt, decrypt and MAC.
    /// </summary>
    private byte[] DeriveKey()
    {
        var password = _machineIdProvider.GetMachineId();
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(password),
            Salt,
            100_000,
            HashAlgorithmName.SHA256,
            32);
    }

    /// <summary>
    /// Output layout is the 16-byte random IV followed by the AES ciphertext in the default mode
    /// and padding, which Decrypt relies on.
    /// </summary>
    private byte[] Encrypt(string plaintext)
    {
        var key = DeriveKey();
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();

        using var ms = new MemoryStream();
        ms.Write(aes.IV, 0, aes.IV.Length);
        // Disposing the writer and CryptoStream before ToArray writes out the final padded block.
        // Reading the stream earlier would leave the data short.
        using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
        using (var writer = new StreamWriter(cs, Encoding.UTF8))
        {
            writer.Write(plaintext);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Takes the first 16 bytes as the IV and decrypts the rest. Input shorter than 16 bytes
    /// throws, which LoadLicenseDataAsync catches.
    /// </summary>
    private string Decrypt(byte[] ciphertext)
    {
        var key = DeriveKey();
        using var aes = Aes.Create();
        aes.Key = key;

        var iv = new byte[16];
        Array.Copy(ciphertext, 0, iv, 0, 16);
        aes.IV = iv;

        using var ms = new MemoryStream(ciphertext, 16, ciphertext.Length - 16);
        using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var reader = new StreamReader(cs, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// HMAC-SHA256 over TrialStartUtc, LicenseKey, ActivatedAtUtc and MachineId, joined by '|' in
    /// round-trip format, as lowercase hex. A null key or machine ID becomes an empty string, and a
    /// null ActivatedAtUtc formats as empty.
    /// </summary>
    private string ComputeSignature(LicenseData data)
    {
        var key = DeriveKey();
        var message = $"{data.TrialStartUtc:O}|{data.LicenseKey ?? ""}|{data.ActivatedAtUtc:O}|{data.MachineId ?? ""}";
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
    }
}
