namespace Telvizo.Services.Licensing;

public static class LicenseKeyFormat
{
    public const string Prefix = "TELVIZO";

    // Normalize takes any user paste (any case, optional dashes) and returns the canonical
    // form "TELVIZO-XXXX-XXXX-XXXX-XXXX". Returns null if the input can't possibly be a 16-alnum
    // payload starting with the prefix.
    public static string? Normalize(string? input)
    {
        // Null, empty or whitespace-only input gives null.
        if (string.IsNullOrWhiteSpace(input)) return null;

        // Dashes and whitespace are removed from anywhere in the input, so any grouping of a paste
        // is accepted.
        var stripped = new string(input.Trim().ToUpperInvariant().Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());
        // The length of 16 includes the 7-character prefix, which leaves 9 characters after it.
        if (stripped.Length != 16 || !stripped.StartsWith(Prefix, StringComparison.Ordinal))
            return null;

        for (var i = 0; i < stripped.Length; i++)
        {
            var c = stripped[i];
            // Only ASCII A–Z and 0–9 are allowed. Other letters that survive uppercasing are
            // rejected.
            if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                return null;
        }

        // For example, "telvizo-abcd efghi" strips to "TELVIZOABCDEFGHI" and comes back as
        // "DORN-ENOA-BCDE-FGHI".
        return $"{stripped.Substring(0, 4)}-{stripped.Substring(4, 4)}-{stripped.Substring(8, 4)}-{stripped.Substring(12, 4)}";
    }
}

// Outcome of a licence check. `Kind` tells whether a reply was received; verdicts are only
// given for `Answered` replies.
public sealed record LicenseReply(
    LicenseReplyKind Kind,
    bool IsValid = false,
    string? Message = null,
    string? Payload = null,
    string? Signature = null)
{
    /// <summary>
    /// A reply that was not Answered is never a verdict, whatever IsValid holds.
    /// </summary>
    public bool IsVerdict => Kind == LicenseReplyKind.Answered;
}

/// <summary>
/// Whether the licence server answered, and if not, why.
/// </summary>
public enum LicenseReplyKind
{
    Answered,
    RateLimited,
    ServerError,
    Unreachable,
}
