using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Interfaces;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// Drives the sign-in / early-access screen. Sign-in is the primary path; the
/// "I have a license key" alternate unlocks access without an account.
/// </summary>
public partial class ActivationViewModel : ObservableObject
{
    private readonly IAccessGate _access;
    private readonly ILicenseService _licenseService;
    private readonly IAccountService _accountService;
    private CancellationTokenSource? _signInCts;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _isActivating;

    /// <summary>True while the browser sign-in is open and waiting on the redirect.</summary>
    [ObservableProperty]
    private bool _isSigningIn;

    /// <summary>True after the user opens the license-key alternate.</summary>
    [ObservableProperty]
    private bool _isKeyEntryVisible;

    /// <summary>Explanation of the current access state.</summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>Headline access state.</summary>
    [ObservableProperty]
    private string _accessStatusText = string.Empty;

    /// <summary>Raised when Telvizo ends with Full access — close the window and continue.</summary>
    public event EventHandler? ActivationSucceeded;

    /// <summary>Raised when the user exits the app from this screen.</summary>
    public event EventHandler? ExitRequested;

    public ActivationViewModel(IAccessGate access, ILicenseService licenseService, IAccountService accountService)
    {
        _access = access;
        _licenseService = licenseService;
        _accountService = accountService;
        Refresh();
    }

    /// <summary>Picks up the current access state, e.g. to refresh on reopen.</summary>
    public void Refresh()
    {
        var state = _access.Current;
        AccessStatusText = state.StatusText;
        StatusMessage = state.IsReadOnly
            ? state.ReadOnlyExplanation
            : "Telvizo has full access. You can start new chats.";
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SignInAsync()
    {
        // The command stays enabled while running, since a second invocation is how the user
        // cancels the open sign-in.
        if (IsSigningIn)
        {
            // Second click cancels an already-open browser sign-in.
            _accountService.CancelSignIn();
            return;
        }

        HasError = false;
        IsSigningIn = true;
        // The token is created per attempt and disposed in finally, so it only lives while
        // IsSigningIn is true.
        _signInCts = new CancellationTokenSource();
        try
        {
            var validation = await _accountService.SignInAsync(_signInCts.Token);
            // A finished sign-in can still be invalid; the service's message is used, with a
            // generic fallback when it gives none.
            if (!validation.IsValid)
            {
                ShowError(validation.ErrorMessage ?? "Sign-in didn't complete.");
                return;
            }

            // A valid sign-in does not guarantee generation rights, so access is checked again
            // after refreshing.
            Refresh();
            if (_access.CanGenerate)
                ActivationSucceeded?.Invoke(this, EventArgs.Empty);
            else
                ShowError(_access.Current.ReadOnlyExplanation);
        }
        finally
        {
            IsSigningIn = false;
            _signInCts.Dispose();
            _signInCts = null;
        }
    }

    [RelayCommand]
    private void ShowKeyEntry()
    {
        IsKeyEntryVisible = true;
        HasError = false;
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            ShowError("Please enter a license key.");
            // Empty submission reveals the key field in case it was still hidden.
            IsKeyEntryVisible = true;
            return;
        }

        HasError = false;
        IsActivating = true;

        try
        {
            // The key is trimmed so pasted whitespace does not fail activation; the bound property
            // keeps the raw text.
            var result = await _licenseService.ActivateAsync(LicenseKey.Trim());
            if (result.IsValid)
            {
                // Unlike sign-in, a valid key raises success without checking CanGenerate.
                Refresh();
                ActivationSucceeded?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ShowError(result.ErrorMessage ?? "Activation failed.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Activation error: {ex.Message}");
        }
        finally
        {
            IsActivating = false;
        }
    }

    [RelayCommand]
    private void OpenPlans() => OpenUrl("https://vendor.example/Pricing");

    [RelayCommand]
    private void OpenPurchaseLink() => OpenUrl("https://vendor.example/Home/Telvizo");

    [RelayCommand]
    private void Exit()
    {
        // An open browser sign-in is cancelled before leaving so its pending wait does not outlive
        // the screen.
        if (IsSigningIn) _accountService.CancelSignIn();
        ExitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Cancels a sign-in left open when the window closes.</summary>
    public void CancelPendingSignIn()
    {
        if (IsSigningIn) _accountService.CancelSignIn();
    }

    private void ShowError(string message)
    {
        ErrorMessage = message;
        HasError = true;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute is required for a URL to open in the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Non-critical.
        }
    }
}
