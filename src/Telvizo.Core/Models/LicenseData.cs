using System;
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>The on-disk shape of the license file. Legacy files must keep round-tripping,
/// so properties are never renamed silently.</summary>
public class LicenseData
{
    /// <summary>
    /// Properties are read and written by name in the license file, so renaming one drops its value
    /// from existing files.
    /// </summary>
    public string? LicenseKey { get; set; }
    public DateTime? ActivatedAtUtc { get; set; }
    /// <summary>
    /// Not nullable: every file carries a trial start, even after a key is activated.
    /// </summary>
    public DateTime TrialStartUtc { get; set; }
    public DateTime? LastValidationUtc { get; set; }
    public string? MachineId { get; set; }
    public string? Signature { get; set; }
    /// <summary>
    /// Kept beside the older Signature so files written either way still load.
    /// </summary>
    public string? SignedPayload { get; set; }
    public string? SignedSignature { get; set; }
    /// <summary>Wall-clock time of the most recent ATTEMPT to reach Telvizo's validation service
    /// (success or failure).</summary>
    public DateTime? LastAttemptUtc { get; set; }
    /// <summary>A notice carried forward from a redeemed local grant. Never an access gate.</summary>
    public string? Notice { get; set; }
}
