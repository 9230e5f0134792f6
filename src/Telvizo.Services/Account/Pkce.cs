using System.Security.Cryptography;
using System.Text;

namespace Telvizo.Services.Account;

/// <summary>
/// PKCE helpers for the authorization-code loopback flow. Pure input/output, so the
/// derivation can be matched byte-for-byte against known vectors.
///
/// S256 only. Entropy is RandomNumberGenerator's job and is not asserted; only the derivation is.
/// </summary>
public static class Pkce
{
    /// <summary>A fresh code_verifier (base64url, no padding). Not deterministic.</summary>
    public static string CreateVerifier() => Base64Url(RandomNumberGenerator.GetBytes(48));

    /// <summary>BASE64URL(SHA256(ASCII(<paramref name="verifier"/>))) with no padding.</summary>
    public static string ChallengeFor(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>A fresh anti-CSRF request id for the loopback hop. Distinct from the PKCE verifier.</summary>
    public static string CreateState() => Base64Url(RandomNumberGenerator.GetBytes(24));

    /// <summary>Constant-time comparison of the callback state against the one we sent.</summary>
    public static bool StateMatches(string expected, string actual)
    {
        // Empty on either side never matches, so a callback with no state cannot pass against an
        // unset expected value.
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(actual)) return false;
        // FixedTimeEquals returns false at once on a length difference, so only equal-length
        // values are compared in constant time.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }

    /// <summary>The system-browser authorize URL with S256 and PKCE.</summary>
    public static Uri BuildAuthorizeUrl(
        Uri authorizeEndpoint,
        string clientId,
        string redirectUri,
        string scope,
        string codeChallenge,
        string state)
    {
        // Each value is percent-escaped; the names are fixed ASCII and need none.
        var query = string.Join("&",
            new[]
            {
                ("response_type", "code"),
                ("client_id", clientId),
                ("redirect_uri", redirectUri),
                ("scope", scope),
                ("code_challenge", codeChallenge),
                ("code_challenge_method", "S256"),
                ("state", state),
            }.Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));

        // Any query already on the authorize endpoint is discarded before this one is attached.
        return new Uri(authorizeEndpoint.GetLeftPart(UriPartial.Path) + "?" + query);
    }

    /// <summary>
    /// 48 random bytes give a 64-character verifier and 24 give a 32-character state, with no '='
    /// padding since both are multiples of 3.
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of 4: a 22-character input gains two '='.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }
}
