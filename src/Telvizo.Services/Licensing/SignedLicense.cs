using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Telvizo.Services.Licensing;

/// <summary>
/// Verifies Telvizo license blobs: a base64 JSON payload plus an Ed25519 signature over its exact UTF-8 bytes,
/// checked against a public key compiled into the app (the matching private key lives with whoever issues licenses
/// and is never in the shipped build — a DLL can be decompiled, so the public key only verifies, it can't sign).
/// Note (dev tradeoff): re-checking the payload's product/key/machine/version each load means there's no persisted
/// "license valid" flag to hand-edit, but NOT that cracking is impossible — a determined reverse engineer can
/// rebuild the app with their own licensing code and key. This raises the bar; it isn't DRM.
/// </summary>
public static class SignedLicense
{
    /// <summary>The license payload's <c>product</c> field that this app accepts (same across future major versions).</summary>
    public const string Product = "telvizo";

    /// <summary>The production public key (hex, 32 bytes) — <see cref="ProductionPublicKey"/> parses it. Keep in
    /// step with the issuer's private key; regenerate both together, never one alone.</summary>
    public const string ProductionPublicKeyHex = "eca2875e9c17d02f715bdcde4ca78ff8bf9f59446f5777850da620b46bff5c4f";

    /// <summary>The Ed25519 public key (32 bytes) that license signatures must verify against.</summary>
    public static byte[] ProductionPublicKey() => Convert.FromHexString(ProductionPublicKeyHex);

    /// <summary>
    /// Checks <paramref name="payloadBase64"/> and <paramref name="signatureBase64"/> against the expected license
    /// key, this machine, the running major version, and the clock (passed in as UTC <paramref name="nowUtc"/> so
    /// the function is deterministic). Returns a <see cref="LicenseCheck"/> — never throws on bad input.
    /// </summary>
    public static LicenseCheck Verify(string? payloadBase64, string? signatureBase64, string? expectedKey, string? expectedMachineId,
        int appMajorVersion, byte[] publicKey, DateTime nowUtc)
    {
        // Both fields empty or null means nothing was ever stored, which is reported apart from a
        // corrupt blob; a single empty field falls through and is reported as unreadable.
        if (string.IsNullOrEmpty(payloadBase64) && string.IsNullOrEmpty(signatureBase64))
            return new LicenseCheck(LicenseProblem.NotActivated, null);

        // Short-circuits in order, so the signature is only decoded once the payload decodes; a
        // signature that decodes to any length other than 64 bytes counts as unreadable, not as a
        // bad signature.
        if (!TryBase64(payloadBase64, out var message) || !TryBase64(signatureBase64, out var signature) || signature.Length != 64)
            return new LicenseCheck(LicenseProblem.Unreadable, null);

        // The signature is checked over the raw decoded bytes before any JSON parsing, so
        // re-encoding or reformatting the payload invalidates it even when the fields stay the
        // same.
        if (!VerifyEd25519(publicKey, message, signature))
            return new LicenseCheck(LicenseProblem.BadSignature, null);

        // A payload can carry a valid signature and still be rejected here if required fields are
        // missing or the expiry is malformed.
        var payload = ParsePayload(message);
        if (payload is null)
            return new LicenseCheck(LicenseProblem.Unreadable, null);

        // Each check below returns the parsed payload so the UI can describe the problem, for
        // example by naming the licensed major version.
        if (!string.Equals(payload.Product, Product, StringComparison.Ordinal))
            return new LicenseCheck(LicenseProblem.WrongProduct, payload);

        // The entered key is normalized before the ordinal compare, so the payload must hold the
        // key in normalized form; a key that fails to normalize is always WrongKey.
        var expected = LicenseKeyFormat.Normalize(expectedKey);
        if (expected is null || !string.Equals(payload.LicenseKey, expected, StringComparison.Ordinal))
            return new LicenseCheck(LicenseProblem.WrongKey, payload);

        // The machine id compares case-insensitively, so an upper-case hex id in the payload still
        // matches the lower-case hex this machine produces.
        if (string.IsNullOrEmpty(expectedMachineId) || !string.Equals(payload.MachineId, expectedMachineId, StringComparison.OrdinalIgnoreCase))
            return new LicenseCheck(LicenseProblem.WrongMachine, payload);

        if (payload.MajorVersion != appMajorVersion)
            return new LicenseCheck(LicenseProblem.WrongMajorVersion, payload);

        // The expiry is exclusive: at exactly the expiry instant the license is already expired. A
        // payload with no expiry never expires.
        if (payload.ExpiresAtUtc.HasValue && nowUtc >= payload.ExpiresAtUtc.Value)
            return new LicenseCheck(LicenseProblem.Expired, payload);

        return new LicenseCheck(LicenseProblem.None, payload);
    }

    /// <summary>Verifies a raw Ed25519 signature (64 bytes) over <paramref name="message"/> with a 32-byte public
    /// key. Returns false on any malformed input rather than throwing.</summary>
    public static bool VerifyEd25519(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Length checks come first because the key constructor reads 32 bytes from offset 0 and
        // would throw on a shorter array.
        if (publicKey.Length != 32 || signature.Length != 64)
            return false;
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Reads the payload without checking the signature — useful for describing a known problem
    /// (wrong version / wrong machine / expired) in the UI where the payload is still legitimate.</summary>
    public static LicensePayload? TryReadPayload(string? payloadBase64) =>
        TryBase64(payloadBase64, out var message) ? ParsePayload(message) : null;

    /// <summary>The short human message for a license problem (empty for <see cref="LicenseProblem.None"/>).</summary>
    public static string Describe(LicenseProblem problem, LicensePayload? payload, int appMajorVersion) => problem switch
    {
        LicenseProblem.None => string.Empty,
        LicenseProblem.NotActivated => "No license is activated on this computer.",
        LicenseProblem.WrongMajorVersion => $"This license is for Telvizo {payload?.MajorVersion}. Telvizo {appMajorVersion} needs a new license.",
        LicenseProblem.WrongMachine => "This license was activated on a different computer. Activate it again here.",
        LicenseProblem.Expired => "This license has expired.",
        _ => "The stored license couldn't be verified. Enter your license key again to re-activate it."
    };

    /// <summary>
    /// Returns null rather than throwing for any structural problem. Required fields are
    /// licenseKey, machineId, product and a positive int32 majorVersion.
    /// </summary>
    private static LicensePayload? ParsePayload(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            string? licenseKey = Str(root, "licenseKey");
            string? machineId = Str(root, "machineId");
            string? product = Str(root, "product");
            // A missing, non-numeric or out-of-range majorVersion becomes 0, which the positive
            // check below then rejects.
            int majorVersion = root.TryGetProperty("majorVersion", out var mv) && mv.ValueKind == JsonValueKind.Number && mv.TryGetInt32(out var mvInt) ? mvInt : 0;

            if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(machineId) || string.IsNullOrEmpty(product) || majorVersion <= 0)
                return null;

            DateTime? expires = null;
            // An expiresAt string that is present but unparseable rejects the whole payload;
            // falling back to "no expiry" would turn a bad date into a perpetual license. A
            // non-string expiresAt is ignored.
            if (root.TryGetProperty("expiresAt", out var exp) && exp.ValueKind == JsonValueKind.String)
            {
                if (!TryDate(exp.GetString(), out var e))
                    return null;
                expires = e;
            }

            // issuedAt is best-effort: a missing or bad value becomes null and does not reject the
            // payload.
            return new LicensePayload(licenseKey, machineId, product, majorVersion, Str(root, "tier"),
                TryDate(Str(root, "issuedAt"), out var i) ? i : null, expires);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static bool TryDate(string? text, out DateTime value)
    {
        value = default;
        if (string.IsNullOrEmpty(text) || !DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            return false;
        // A timestamp with no zone is taken as UTC rather than local time; for example
        // "2030-01-01T00:00:00" stays midnight UTC. Offset or local times are converted to UTC.
        value = parsed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : parsed.ToUniversalTime();
        return true;
    }

    private static bool TryBase64(string? text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text))
            return false;
        try
        {
            // Surrounding whitespace, such as a trailing newline from a stored file, is trimmed
            // before decoding; a blob that decodes to zero bytes counts as invalid.
            bytes = Convert.FromBase64String(text.Trim());
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
