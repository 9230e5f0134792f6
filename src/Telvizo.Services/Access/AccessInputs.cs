using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Access;

/// <summary>Everything <see cref="AccessPolicy"/> needs, as data — so the policy is testable
/// without touching a file, the network, or the clock.</summary>
public sealed record AccessInputs
{
    /// <summary>
    /// Passed in rather than read from the clock so the policy can be tested, and compared against
    /// TrialStartUtc to decide the 30-day trial window.
    /// </summary>
    public required DateTime NowUtc { get; init; }
    /// <summary>
    /// Kept in UTC like NowUtc.
    /// </summary>
    public required DateTime TrialStartUtc { get; init; }

    /// <summary>A license file is present, verifies, and its machine matches.</summary>
    public bool LicenseInEffect { get; init; }

    /// <summary>The major version the license is bound to; <c>null</c> where no license is in effect.</summary>
    public int? LicenseMajorVersion { get; init; }

    /// <summary>Whether a Belrorel account is signed in.</summary>
    public bool SignedIn { get; init; }

    /// <summary>The signed-in account's last fetched plan; <c>null</c> when signed out or not fetched yet.</summary>
    public EntitlementSet? Entitlements { get; init; }
}
