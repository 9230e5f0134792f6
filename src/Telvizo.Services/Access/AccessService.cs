using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Access;

/// <summary>
/// The app's <see cref="IAccessGate"/>: gathers the licence and account state into
/// <see cref="AccessInputs"/> and asks <see cref="AccessPolicy"/> on every read, so the clock-driven
/// parts (trial end, offline grace) are always current. Read-only until <see cref="LoadAsync"/> has
/// run.
/// </summary>
public sealed class AccessService : IAccessGate, IDisposable
{
    /// <summary>How often the background checks run; the licence server is asked at most daily.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromDays(1);

    private static readonly AccessState NotLoaded = new()
    {
        Mode = AccessMode.ReadOnly,
        Source = AccessSource.None,
        Cause = ReadOnlyCause.TrialEnded,
    };

    private readonly ILicenseService _licenseService;
    private readonly IAccountService _accountService;
    private readonly ILogger<AccessService> _logger;
    private readonly CancellationTokenSource _stop = new();
    private Task? _checks;
    private volatile bool _loaded;

    public event EventHandler? Changed;
    public event EventHandler? GenerationBlocked;

    public AccessService(
        ILicenseService licenseService,
        IAccountService accountService,
        ILogger<AccessService> logger)
    {
        _licenseService = licenseService;
        _accountService = accountService;
        _logger = logger;

        // Re-raised on every licence or account change, even when the decision stays the same,
        // because listeners also show licence and account details.
        _licenseService.Changed += (_, _) => OnChanged();
        _accountService.Changed += (_, _) => OnChanged();
    }

    public AccessState Current
    {
        get
        {
            if (!_loaded)
                return NotLoaded;
            var license = _licenseService.State;
            return AccessPolicy.Evaluate(new AccessInputs
            {
                NowUtc = DateTime.UtcNow,
                TrialStartUtc = license.TrialStartUtc,
                LicenseInEffect = license.InEffect,
                LicenseMajorVersion = license.InEffect ? license.MajorVersion : null,
                SignedIn = _accountService.IsSignedIn,
                Entitlements = _accountService.Entitlements,
            });
        }
    }

    public bool CanGenerate => Current.CanGenerate;

    /// <summary>Loads the stored licence (starting the trial on a new install) and account; local only.</summary>
    public async Task LoadAsync()
    {
        await _licenseService.LoadAsync();
        await _accountService.LoadAsync();
        _loaded = true;
        OnChanged();
    }

    public bool TryBeginGeneration()
    {
        if (CanGenerate)
            return true;
        GenerationBlocked?.Invoke(this, EventArgs.Empty);
        return false;
    }

    /// <summary>
    /// Starts the online checks in the background: the licence revalidation, the plan refresh
    /// once its cached answer is stale, and a re-read that raises Changed when the clock alone
    /// flips the state. Calling it again does nothing.
    /// </summary>
    public void StartBackgroundChecks()
    {
        _checks ??= Task.Run(() => RunChecksAsync(_stop.Token));
    }

    private async Task RunChecksAsync(CancellationToken ct)
    {
        var lastLicenseRefresh = DateTime.MinValue;
        var last = Current;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.UtcNow;
                if (now - lastLicenseRefresh >= LicenseRefreshInterval)
                {
                    lastLicenseRefresh = now;
                    await _licenseService.RefreshOnlineAsync(ct);
                }

                var plan = _accountService.Entitlements;
                if (_accountService.IsSignedIn
                    && (plan is null || (now - plan.CheckedAtUtc).TotalSeconds >= plan.CacheMaxAgeSeconds))
                {
                    await _accountService.RefreshEntitlementsAsync(ct);
                }

                var current = Current;
                if (current != last)
                {
                    last = current;
                    OnChanged();
                }

                await Task.Delay(CheckInterval, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Background access check failed");
                try { await Task.Delay(CheckInterval, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
