using System;
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>The local trial/license decision, expressed as the answers Telvizo.Core computed
/// rather than as raw fields.</summary>
public sealed class LicenseState
{
    /// <summary>
    /// All values are computed once and only read afterwards.
    /// </summary>
    public DateTime TrialStartUtc { get; init; }
    public LicenseKind Kind { get; init; }
    public string? LicenseKey { get; init; }
    /// <summary>
    /// True when the key currently grants access; Problem explains the false case.
    /// </summary>
    public bool InEffect { get; init; }
    /// <summary>The Telvizo version the key grants. Null when the key didn't say.</summary>
    public int? MajorVersion { get; init; }
    /// <summary>When the key was last validated.</summary>
    public DateTime? ValidatedUtc { get; init; }
    /// <summary>A short machine-readable reason why the key is NOT in effect, surfaced in the
    /// status line.</summary>
    public string? Problem { get; init; }
    /// <summary>Telvizo's message recorded with the license.</summary>
    public string? Notice { get; init; }

    /// <summary>The key for display — first 4 and last 4 characters around an ellipsis.
    /// The full key never appears in the UI or logs.</summary>
    public string? MaskedKey
    {
        // Keys shorter than 8 characters give null, because the two four-character ends would
        // overlap or reveal the whole key.
        get
        {
            var key = LicenseKey;
            // For a 16-character key, characters 0–3 and 12–15 are kept around "-…-".
            return key is null or { Length: < 8 } ? null
                : key[..4] + "-…-" + key[^4..];
        }
    }
}
