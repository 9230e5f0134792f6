/*
 * A dialog that shows the user's access status and lets them change it in two ways: signing in to
 * an account, refreshing the plan and signing out through the account service, or activating and
 * deactivating a stored license key through the license service. UpdateView is the one place that
 * turns the access gate, account and license state into text, visibility and enabled flags. It
 * runs at construction, after each handler and whenever the gate raises Changed. Most handlers
 * clear messages, set the busy flag, redraw, await the service, report through ShowInfo or
 * ShowError, and then clear the flag and redraw in a finally block.
 */
using System.Diagnostics;
using System.Windows;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;

namespace Telvizo.App;

/// <summary>
/// The single "Account &amp; License" window: sign in to a Belrorel account,
/// plan status, and entry of a legacy permanent license key.
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly IAccessGate _access;
    private readonly ILicenseService _licenseService;
    private readonly IAccountService _accountService;
    /// <summary>
    /// Kept in a field so that Closed can remove the exact delegate that was added; a new lambda
    /// there would not match, and the gate would keep this window subscribed.
    /// </summary>
    private readonly EventHandler _onChanged;
    /// <summary>
    /// True while an awaited service call is running; UpdateView disables the action buttons from
    /// it, so a second click cannot start an overlapping call.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set when a license key was successfully activated while this window was open.
    /// </summary>
    public bool WasActivated { get; private set; }

    public LicenseWindow(IAccessGate access, ILicenseService licenseService, IAccountService accountService)
    {
        InitializeComponent();
        WindowIconHelper.RemoveIcon(this);

        _access = access;
        _licenseService = licenseService;
        _accountService = accountService;
        CopyrightText.Text = $"© {DateTime.Now.Year} Belrorel LLC. All Rights Reserved.";

        SignInButton.Click += OnSignInClicked;
        RefreshButton.Click += OnRefreshClicked;
        SignOutButton.Click += OnSignOutClicked;
        PlansButton.Click += (_, _) => OpenUrl("https://belrorel.com/Pricing");
        ActivateButton.Click += OnActivateClicked;
        DeactivateButton.Click += OnDeactivateClicked;
        PurchaseButton.Click += (_, _) => OpenUrl("https://belrorel.com/Home/Telvizo");
        CloseButton.Click += (_, _) => Close();

        // BeginInvoke queues UpdateView on this window's dispatcher, so controls are only touched
        // from the UI thread, whichever thread raises Changed.
        _onChanged = (_, _) => Dispatcher.BeginInvoke(UpdateView);
        _access.Changed += _onChanged;
        // On close the handler is unsubscribed so the gate no longer references this window, and
        // an in-progress sign-in is cancelled rather than left running for a dialog that is gone.
        Closed += (_, _) =>
        {
            _access.Changed -= _onChanged;
            if (_accountService.IsSigningIn)
                _accountService.CancelSignIn();
        };

        UpdateView();
    }

    // -------------------------------------------------------------- view state

    private void UpdateView()
    {
        var access = _access.Current;

        AccessStatusText.Text = access.StatusText;
        AccessDetailText.Text = access.IsReadOnly ? access.ReadOnlyExplanation : string.Empty;
        AccessDetailText.Visibility = access.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;

        // Account section.
        if (_accountService.IsSignedIn)
        {
            // Email is preferred, then the display name, then a generic phrase when both are null.
            var who = _accountService.Email ?? _accountService.DisplayName ?? "your Belrorel account";
            var entitlements = _accountService.Entitlements;
            // Null entitlements means the plan has not been fetched yet; "includes" is shown only
            // when the desktop activation entitlement is present and the plan is not read-only, so
            // a plan that has it but is ReadOnly still reads "doesn't include desktop apps".
            var plan = entitlements is null
                ? "Plan not checked yet."
                : "Plan: " + entitlements.PlanName +
                  (entitlements.Has("desktop.activations") && !entitlements.ReadOnly
                      ? " (includes Telvizo)." : " (doesn't include desktop apps).") +
                  $" Last checked {entitlements.CheckedAtUtc.ToLocalTime():g}.";
            AccountText.Text = $"Signed in as {who}. {plan}";
        }
        else
        {
            AccountText.Text = "Not signed in. Any paid Belrorel plan includes Telvizo.";
        }

        SignInButton.Content = _accountService.IsSigningIn ? "Cancel sign-in" : "Sign in with Belrorel";
        // While a sign-in is in progress the button stays visible even for a signed-in account,
        // because it doubles as the cancel button; it is hidden only in the settled signed-in
        // state.
        SignInButton.Visibility = _accountService.IsSignedIn && !_accountService.IsSigningIn
            ? Visibility.Collapsed : Visibility.Visible;
        RefreshButton.Visibility = _accountService.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        SignOutButton.Visibility = _accountService.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;

        // Legacy license section.
        var state = _licenseService.State;
        // Signed keys split on InEffect; the discard arm covers None and any other kind.
        LicenseText.Text = state.Kind switch
        {
            LicenseKind.Signed when state.InEffect =>
                $"{state.MaskedKey} – Telvizo {state.MajorVersion} permanent license on this computer.",
            LicenseKind.Signed when !state.InEffect =>
                $"{state.MaskedKey} – stored, but not in effect.",
            LicenseKind.LegacyActivation =>
                $"{state.MaskedKey} – activated on this computer (moving to the new license format the next time Telvizo is online).",
            _ => "No license key on this computer. A Telvizo license key ($50) unlocks every Telvizo 1.x feature on 2 computers.",
        };
        // A Problem takes precedence over a Notice; when both are null the notice line collapses.
        var notice = state.Problem ?? state.Notice;
        LicenseNoticeText.Text = notice ?? string.Empty;
        LicenseNoticeText.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;
        // Key entry and the purchase link are offered only while no license is in effect; the
        // deactivate button shows for any stored key, including one that is not in effect.
        KeyEntryPanel.Visibility = state.InEffect ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = state.Kind == LicenseKind.None ? Visibility.Collapsed : Visibility.Visible;
        PurchaseButton.Visibility = state.InEffect ? Visibility.Collapsed : Visibility.Visible;

        foreach (var button in new[] { RefreshButton, SignOutButton, ActivateButton, DeactivateButton })
            button.IsEnabled = !_busy;
        // Sign-in stays enabled during its own busy period because a second click is how the user
        // cancels.
        SignInButton.IsEnabled = !_busy || _accountService.IsSigningIn;
    }

    // ---------------------------------------------------------------- handlers

    private async void OnSignInClicked(object sender, RoutedEventArgs e)
    {
        // A second click only cancels; the first click's finally block clears _busy once its await
        // returns.
        if (_accountService.IsSigningIn)
        {
            _accountService.CancelSignIn();
            return;
        }

        ClearMessages();
        _busy = true;
        UpdateView();
        try
        {
            var result = await _accountService.SignInAsync();
            if (result.IsValid)
            {
                // A valid sign-in can still leave generation blocked, so the message follows the
                // gate's CanGenerate, not the sign-in result alone.
                if (_access.Current.CanGenerate)
                    ShowInfo("You're signed in.");
                else
                    ShowError(_access.Current.ReadOnlyExplanation);
            }
            else
            {
                ShowError(result.ErrorMessage ?? "Sign-in didn't complete.");
            }
        }
        finally
        {
            _busy = false;
            UpdateView();
        }
    }

    private async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        _busy = true;
        UpdateView();
        try
        {
            // A false result is split by whether the account is still signed in, giving either a
            // connection message or an expired-session message.
            if (await _accountService.RefreshEntitlementsAsync())
                ShowInfo("Plan refreshed.");
            else if (_accountService.IsSignedIn)
                ShowError("Couldn't reach Belrorel. Your last known plan stays in force for up to 14 days.");
            else
                ShowError("Your Belrorel sign-in has expired. Please sign in again.");
        }
        finally
        {
            _busy = false;
            UpdateView();
        }
    }

    private async void OnSignOutClicked(object sender, RoutedEventArgs e)
    {
        ClearMessages();
        // Sign-out uses no busy flag; the view is redrawn after the message is set.
        await _accountService.SignOutAsync();
        ShowInfo("Signed out. Your conversations and models are unaffected.");
        UpdateView();
    }

    private async void OnActivateClicked(object sender, RoutedEventArgs e)
    {
        // The key is trimmed so surrounding whitespace is not sent, and a blank key returns before
        // any busy state is set.
        var key = LicenseKeyInput.Text.Trim();
        if (string.IsNullOrEmpty(key))
        {
            ShowError("Please enter a license key.");
            return;
        }

        ClearMessages();
        _busy = true;
        // The label change and the disabled input last only for the call; the finally block
        // restores both.
        ActivateButton.Content = "Activating…";
        LicenseKeyInput.IsEnabled = false;
        UpdateView();

        try
        {
            var result = await _licenseService.ActivateAsync(key);
            if (result.IsValid)
            {
                // Set only on success and never reset, so one successful activation stays visible
                // to the caller after later actions.
                WasActivated = true;
                LicenseKeyInput.Text = string.Empty;
                ShowInfo("License activated. Thank you!");
            }
            else
            {
                ShowError(result.ErrorMessage ?? "Activation failed.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the activation call become an error line instead of escaping the
            // async void handler.
            ShowError("Activation error: " + ex.Message);
        }
        finally
        {
            _busy = false;
            ActivateButton.Content = "Activate";
            LicenseKeyInput.IsEnabled = true;
            UpdateView();
        }
    }

    private async void OnDeactivateClicked(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            this,
            "Deactivate Telvizo on this computer? This frees one of the license's two computers so you can activate it elsewhere. You can activate this computer again later with the same key.",
            "Deactivate this computer",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        // Any answer other than Yes returns before any state changes.
        if (confirm != MessageBoxResult.Yes)
            return;

        ClearMessages();
        _busy = true;
        UpdateView();
        try
        {
            var result = await _licenseService.DeactivateAsync();
            if (result.IsValid)
                ShowInfo(result.Message ?? "This computer has been deactivated.");
            else
                ShowError(result.ErrorMessage ?? "Deactivation failed.");
        }
        finally
        {
            _busy = false;
            UpdateView();
        }
    }

    private void ClearMessages()
    {
        ErrorText.Visibility = Visibility.Collapsed;
        InfoText.Visibility = Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        // ShowError and ShowInfo each hide the other line, so at most one message is visible.
        InfoText.Visibility = Visibility.Collapsed;
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void ShowInfo(string message)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        InfoText.Text = message;
        InfoText.Visibility = Visibility.Visible;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell's default handler; any failure to start
            // is ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // no-op
        }
    }
}
