/*
 * Declares the license contract: load or refresh state, activate or deactivate a key, dismiss a
 * notice, and report trial days and the machine id. IMachineIdProvider supplies only the machine
 * id.
 */
using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

public interface ILicenseService
{
    Task LoadAsync();
    /// <summary>Re-validate against LemonSqueezy so revocations land within the grace window.</summary>
    Task RefreshOnlineAsync(CancellationToken ct = default);
    LicenseState State { get; }
    Task<LicenseValidationResult> ActivateAsync(string key);
    Task<LicenseValidationResult> DeactivateAsync();
    Task DismissNoticeAsync();
    string GetMachineId();
    int GetTrialDaysRemaining();
    event EventHandler? Changed;
}

public interface IMachineIdProvider
{
    string GetMachineId();
}
