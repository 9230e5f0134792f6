namespace Telvizo.Core.Enums;

/// <summary>
/// Represents the current state of the license.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Declared first, so Trial is the default value (zero).
    /// </summary>
    Trial,
    TrialExpired,
    Activated,
    GraceExpired,
    Invalid
}
