using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// Telvizo accounts on top of LemonSqueezy license keys. The license key is the residency card;
/// the account is a light passenger record for future Telvizo-owned services (model library login,
/// cloud generation). Sign-in reuses the license activation flow, plus an optional email gate.
/// </summary>
public interface IAccountService
{
    /// <summary>
    /// Reads the stored account state; the other members reflect nothing persisted until this has
    /// completed.
    /// </summary>
    Task LoadAsync();
    bool IsSignedIn { get; }
    bool IsSigningIn { get; }
    string? Email { get; }
    string? DisplayName { get; }
    /// <summary>
    /// Derived from the active license key, so it is empty whenever no key is active.
    /// </summary>
    EntitlementSet? Entitlements { get; }

    /// <summary>Validate a license key offline-only (works offline for keys already activated on this
    /// machine), then upgrade to a full online validation. A successful validation signs in. The
    /// in-flight validation is bounded: if it doesn't finish within a few seconds the sign-in spinner
    /// clears automatically and the method returns a timeout result.</summary>
    Task<LicenseValidationResult> SignInAsync(CancellationToken ct = default);

    /// <summary>Cancel an in-flight sign-in: the spinner clears immediately and the method returns a
    /// cancelled result. Safe to call when nothing is in flight (no-op).</summary>
    void CancelSignIn();

    /// <summary>
    /// Signing out clears the passenger record; whether the license key stays activated is left to
    /// the implementation.
    /// </summary>
    Task SignOutAsync();

    /// <summary>Refresh the entitlement snapshot from LemonSqueezy (only when a key is active).
    /// Returns true only when the keyset is confirmed unchanged.</summary>
    Task<bool> RefreshEntitlementsAsync(CancellationToken ct = default);

    /// <summary>
    /// Raised on any sign-in, sign-out or entitlement change so bound UI can refresh.
    /// </summary>
    event EventHandler? Changed;
}
