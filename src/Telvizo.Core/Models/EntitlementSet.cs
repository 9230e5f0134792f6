using System;
using System.Collections.Generic;

namespace Telvizo.Core.Models;

/// <summary>
/// The verified answer to "can this account run this feature — and how far",
/// plus the trust flags the tray reads.
/// </summary>
/// <remarks>
/// <see cref="Granted"/> is the plan's capability keys; <see cref="Limits"/> its
/// numeric caps — -1 = "no cap, not tracked", never a 0 that would lock everything.
/// </remarks>
public sealed class EntitlementSet
{
    /// <summary>The cap key whose value is the account's live activation count.</summary>
    public const string DesktopActivations = "desktop.activations";

    /// <summary>The stable account id the server signed.</summary>
    public int AccountId { get; init; }

    /// <summary>The server's global read-only signal.</summary>
    public bool ReadOnly { get; init; }

    /// <summary>
    /// The constructed default describes a free plan, so an unfilled set grants nothing and reads
    /// as free.
    /// </summary>
    public string PlanId { get; init; } = "free";
    public string PlanName { get; init; } = "Free";

    /// <summary>The plan's feature keys; never null — an empty set means "no access" (existence means on).</summary>
    public IReadOnlySet<string> Granted { get; init; }
        = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The plan's numeric caps; never null (empty = nothing tracked).</summary>
    public IReadOnlyDictionary<string, long> Limits { get; init; }
        = new Dictionary<string, long>(StringComparer.Ordinal);

    /// <summary>Which path served this answer, or <c>free</c> for this constructed default.</summary>
    public string Source { get; init; } = "free";
    /// <summary>
    /// Default (year one) until set, so a fresh set always reads as stale against any real check
    /// time.
    /// </summary>
    public DateTime CheckedAtUtc { get; init; }
    /// <summary>
    /// Five minutes by default; how long CheckedAtUtc may age before the answer is re-fetched.
    /// </summary>
    public int CacheMaxAgeSeconds { get; init; } = 300;

    /// <summary>A key granted by the plan (existence means on).</summary>
    public bool Has(string feature) => Granted.Contains(feature);
}
