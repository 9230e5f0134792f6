/*
 * The application's main window turns MainViewModel request events into windows: the model
 * browser, license and activation dialogs, About, the update prompt, video playback and settings.
 * After Loaded it awaits view-model initialization and then, in order, shows the welcome dialog,
 * any pending license notice, and the activation prompt when access is read-only. Settings and
 * playback are modeless windows held in fields, so a repeat request brings the existing one
 * forward; the field is cleared on Closed. It also starts a developer shell with the CLI folder
 * placed first on PATH, finding that folder either in a build-output layout or next to the app.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Settings;
using Telvizo.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Telvizo.App;

public partial class MainWindow : Window
{
    private readonly UserSettingsService _settingsService;
    private readonly ILicenseService _licenseService;
    private readonly IAccountService _accountService;
    private readonly IAccessGate _accessGate;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Guards ShowAccessPrompt against re-entry, since GenerationBlocked can fire again while the
    /// modal prompt is open.
    /// </summary>
    private bool _accessPromptOpen;
    /// <summary>
    /// The open modeless instance, or null once it has closed.
    /// </summary>
    private SettingsWindow? _settingsWindow;
    private VideoPlaybackWindow? _playbackWindow;

    public MainWindow(MainViewModel viewModel, UserSettingsService settingsService, ILicenseService licenseService,
        IAccountService accountService, IAccessGate accessGate, IServiceProvider services)
    {
        _settingsService = settingsService;
        _licenseService = licenseService;
        _accountService = accountService;
        _accessGate = accessGate;
        _services = services;
        InitializeComponent();
        DataContext = viewModel;
        // Each dialog here is modal, so welcome, notice and prompt appear one after another; by
        // the time Loaded runs IsLoaded is true, so ShowAccessPrompt's check passes.
        Loaded += async (_, _) =>
        {
            await viewModel.InitializeAsync();
            ShowWelcomeIfNeeded();
            await ShowLicenseNoticeIfAnyAsync();

            // Without access, show the activation prompt up front.
            if (_accessGate.Current.IsReadOnly)
                ShowAccessPrompt();
        };
        // Queued on the dispatcher so the modal prompt opens from the UI thread, whichever thread
        // blocks generation.
        _accessGate.GenerationBlocked += (_, _) => Dispatcher.BeginInvoke(ShowAccessPrompt);
        viewModel.HuggingFaceBrowserRequested += OnHuggingFaceBrowserRequested;
        viewModel.AboutRequested += OnAboutRequested;
        viewModel.ActivateLicenseRequested += OnActivateLicenseRequested;
        viewModel.UpdateAvailableRequested += OnUpdateAvailableRequested;
        // Subscribed only if a video chat view model exists when the window is constructed.
        if (viewModel.ActiveVideoChatViewModel is not null)
            viewModel.ActiveVideoChatViewModel.PlaybackWindowRequested += OnPlaybackWindowRequested;
    }

    private void ShowWelcomeIfNeeded()
    {
        if (_settingsService.Current.ShowWelcomeOnStartup)
        {
            var welcome = new WelcomeWindow { Owner = this };
            welcome.ShowDialog();

            if (welcome.DontShowAgain)
            {
                // Current is changed in memory before saving, and the save task is not awaited, so
                // the dialog closes without waiting for the write.
                _settingsService.Current.ShowWelcomeOnStartup = false;
                _ = _settingsService.SaveAsync(_settingsService.Current);
            }
        }
    }

    private void OnHuggingFaceBrowserRequested()
    {
        if (DataContext is not MainViewModel vm) return;
        var browserVm = vm.HuggingFaceBrowserViewModel;
        if (browserVm is null) return;

        // Reset state
        browserVm.SearchQuery = string.Empty;
        browserVm.SearchResults.Clear();
        browserVm.SelectedModel = null;
        browserVm.ModelFiles.Clear();
        browserVm.SelectableFiles.Clear();
        browserVm.OnnxVariants.Clear();
        browserVm.SelectedFile = null;
        browserVm.SelectedOnnxVariant = null;
        browserVm.ErrorMessage = string.Empty;
        browserVm.RequireToolCalling = false;
        browserVm.IsDiffusionMode = false;
        browserVm.IsOnnxMode = false;

        // Configure search filter and browse contextually based on active tab
        switch (vm.ActiveNavTab)
        {
            case "Image":
                // Image and Video restrict results to .safetensors in diffusion mode with no ONNX
                // toggle; Video searches two pipeline tags at once.
                browserVm.SearchFilter = "text-to-image";
                browserVm.FileExtensions = [".safetensors"];
                browserVm.IsDiffusionMode = true;
                browserVm.SupportsOnnxToggle = false;
                browserVm.BrowserSubtitle = "Search, browse, and install image generation models";
                break;
            case "Video":
                browserVm.SearchFilter = "text-to-video,image-to-video";
                browserVm.FileExtensions = [".safetensors"];
                browserVm.IsDiffusionMode = true;
                browserVm.SupportsOnnxToggle = false;
                browserVm.BrowserSubtitle = "Search, browse, and install video generation models";
                break;
            default: // Text, Code, or other
                browserVm.SearchFilter = "gguf";
                // Null FileExtensions for the text tabs leaves file filtering to GGUF mode, and
                // only here can the user switch to ONNX.
                browserVm.FileExtensions = null;
                browserVm.IsDiffusionMode = false;
                browserVm.SupportsOnnxToggle = true;
                browserVm.BrowserSubtitle = "Search, browse, and install GGUF models";
                break;
        }

        // Load contextual recommendations for the current tab
        browserVm.SetRecommendations(vm.ActiveNavTab);

        var window = new HuggingFaceBrowserWindow
        {
            Owner = this,
            DataContext = browserVm
        };

        // Cancelling the dialog or returning no repository ends the flow without a download.
        if (window.ShowDialog() != true || window.SelectedRepoId is null) return;

        // ONNX mode is inferred from the window returning a file list; otherwise a single file
        // name is required.
        bool isOnnxMode = window.SelectedOnnxFiles is not null;
        if (!isOnnxMode && window.SelectedFileName is null)
            return;

        // Tab names map to a model purpose, and any unlisted tab falls back to Chat.
        var purpose = vm.ActiveNavTab switch
        {
            "Code" => Telvizo.Core.Enums.ModelPurpose.Code,
            "Image" => Telvizo.Core.Enums.ModelPurpose.Image,
            "Video" => Telvizo.Core.Enums.ModelPurpose.Video,
            _ => Telvizo.Core.Enums.ModelPurpose.Chat,
        };

        if (isOnnxMode)
        {
            // The start calls are not awaited, so this handler returns without waiting for them to
            // finish.
            vm.ModelSelectorViewModel.StartOnnxDownloadAsync(
                window.SelectedRepoId,
                window.SelectedOnnxSubdirectory ?? "",
                [.. window.SelectedOnnxFiles!],
                purpose);
        }
        else if (window.SelectedDiffusionFiles.Count > 0)
        {
            // Diffusion model with companion files (VAE, CLIP, etc.)
            vm.ModelSelectorViewModel.StartDiffusionDownloadAsync(
                window.SelectedRepoId,
                window.SelectedFileName!,
                window.SelectedDiffusionFiles,
                purpose);
        }
        else
        {
            // Standard GGUF model download
            vm.ModelSelectorViewModel.StartDownloadAsync(window.SelectedRepoId, window.SelectedFileName!, purpose);
        }
    }

    private void OnActivateLicenseRequested()
    {
        if (DataContext is not MainViewModel vm) return;

        // A new dialog is built on each request and shown modally; access status is refreshed only
        // after it closes.
        var window = new LicenseWindow(_accessGate, _licenseService, _accountService)
        {
            Owner = this
        };
        window.ShowDialog();

        // Entitlements (or just "not signed in" messaging) may have changed.
        vm.UpdateAccessStatus();
    }

    /// <summary>
    /// The native activation screen. Reopening it while it's already open is a no-op.
    /// </summary>
    private void ShowAccessPrompt()
    {
        // The flag is set before ShowDialog because its message loop can dispatch another
        // GenerationBlocked call back into this method.
        if (_accessPromptOpen || !IsLoaded) return;
        _accessPromptOpen = true;
        try
        {
            var viewModel = _services.GetRequiredService<ActivationViewModel>();
            new ActivationWindow(viewModel) { Owner = this }.ShowDialog();
        }
        finally
        {
            // Runs even if resolving the view model or opening the window throws, so the guard
            // never stays set.
            _accessPromptOpen = false;
            (DataContext as MainViewModel)?.UpdateAccessStatus();
        }
    }

    /// <summary>
    /// Shows the pending license notice, if any. The notice is dismissed
    /// only after the user has seen it.
    /// </summary>
    private async Task ShowLicenseNoticeIfAnyAsync()
    {
        var notice = _licenseService.State.Notice;
        // With no notice nothing is shown and nothing is dismissed.
        if (string.IsNullOrEmpty(notice)) return;

        MessageBox.Show(this,
            notice + "\n\nYour conversations and models are not affected.",
            "Telvizo - License",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // Dismissal waits until the modal box has returned, so the notice is cleared only after
        // the user has closed it.
        await _licenseService.DismissNoticeAsync();
    }

    private void OnUpdateAvailableRequested(UpdateInfo update)
    {
        // For a LatestVersion of 1.2 this reads "A new version (v1.2) is available."; release
        // notes are appended only when not blank.
        var message = $"A new version (v{update.LatestVersion}) is available.";
        if (!string.IsNullOrWhiteSpace(update.ReleaseNotes))
            message += $"\n\n{update.ReleaseNotes}";
        message += "\n\nWould you like to open the download page?";

        var result = MessageBox.Show(this, message, "Update Available",
            MessageBoxButton.YesNo, MessageBoxImage.Information);

        // The download page opens through the shell only on Yes and only when a URL is present.
        if (result == MessageBoxResult.Yes && !string.IsNullOrWhiteSpace(update.DownloadUrl))
        {
            Process.Start(new ProcessStartInfo(update.DownloadUrl) { UseShellExecute = true });
        }
    }

    private void OnAboutRequested()
    {
        if (DataContext is not MainViewModel) return;

        // The machine id and the current status text are passed to About for display.
        var machineId = _licenseService.GetMachineId();
        var window = new AboutWindow(_accessGate.Current.StatusText, machineId)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    private void OnPlaybackWindowRequested()
    {
        if (DataContext is not MainViewModel vm || vm.ActiveVideoChatViewModel is null)
            return;

        // A playback window that is still loaded is brought forward instead of opening a second
        // one.
        if (_playbackWindow is not null && _playbackWindow.IsLoaded)
        {
            _playbackWindow.Activate();
            return;
        }

        _playbackWindow = new VideoPlaybackWindow
        {
            Owner = this,
            DataContext = vm.ActiveVideoChatViewModel
        };

        // Closing the window stops playback and clears the field, so the next request creates a
        // fresh window.
        _playbackWindow.Closed += (_, _) =>
        {
            vm.ActiveVideoChatViewModel.StopPlaybackCommand.Execute(null);
            _playbackWindow = null;
        };

        _playbackWindow.Show();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_settingsWindow is not null && _settingsWindow.IsLoaded)
        {
            _settingsWindow.Activate();
            return;
        }

        // Settings shares the main view model as its DataContext, so changes there act on the same
        // object.
        _settingsWindow = new SettingsWindow
        {
            Owner = this,
            DataContext = DataContext
        };

        _settingsWindow.Closed += (_, _) =>
        {
            _settingsWindow = null;
            // Returns focus to the main window once Settings has closed.
            Activate();
        };

        _settingsWindow.Show();
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Same behavior as the titlebar cog button — opens the Settings window.
        SettingsButton_Click(sender, e);
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    // ── Developer Terminal ──

    private void TerminalPowerShell_Click(object sender, RoutedEventArgs e)
    {
        // -NoExit keeps PowerShell open after the start-up script that follows -Command has run.
        LaunchTerminal("pwsh.exe", "-NoExit", "-Command");
    }

    private void TerminalCmd_Click(object sender, RoutedEventArgs e)
    {
        // /k makes cmd.exe run the start-up script and stay open.
        LaunchTerminal("cmd.exe", "/k");
    }

    private void LaunchTerminal(string shell, params string[] prefixArgs)
    {
        var cliDir = GetCliDirectory();
        if (cliDir is null)
        {
            MessageBox.Show("Could not locate the Telvizo CLI. Make sure the Telvizo.Cli project is built.",
                "Terminal", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The CLI folder is prepended to PATH only for the child shell, so the telvizo command
        // resolves first without changing the app's own environment.
        var currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        // With a CLI folder of C:\src\Telvizo.Cli\bin\Debug\net8.0 and a PATH of C:\Windows, the
        // child sees C:\src\Telvizo.Cli\bin\Debug\net8.0;C:\Windows.
        var extendedPath = $"{cliDir}{Path.PathSeparator}{currentPath}";

        // The script style is chosen from the shell name; any name containing "cmd" gets cmd.exe
        // syntax.
        var isCmd = shell.Contains("cmd", StringComparison.OrdinalIgnoreCase);

        // PowerShell gets the script wrapped in `& { ... }`; cmd.exe gets it in plain quotes.
        var script = isCmd
            ? "title Telvizo Developer Terminal && echo Telvizo CLI ready. Type 'telvizo --help' to get started. && echo."
            : "$Host.UI.RawUI.WindowTitle = 'Telvizo Developer Terminal'; Write-Host 'Telvizo CLI ready. Type ''telvizo --help'' to get started.' -ForegroundColor Cyan; Write-Host";

        // This yields /k "title … && echo." for cmd.exe and -NoExit -Command "& { … }" for
        // PowerShell, where doubled single quotes write a literal quote inside the single-quoted
        // text.
        var args = string.Join(" ", prefixArgs) + " " + (isCmd ? $"\"{script}\"" : $"\"& {{ {script} }}\"");

        var psi = new ProcessStartInfo
        {
            FileName = shell,
            Arguments = args,
            UseShellExecute = false,
        };
        psi.Environment["PATH"] = extendedPath;

        // If starting pwsh fails, the same arguments and environment are retried with
        // powershell.exe; if that also fails, or the shell was cmd.exe, the first exception's
        // message is shown.
        try
        {
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            // Fall back to powershell if pwsh isn't available
            if (shell.Contains("pwsh", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    psi.FileName = "powershell.exe";
                    Process.Start(psi);
                    return;
                }
                catch { /* fall through to error message */ }
            }
            MessageBox.Show($"Failed to launch terminal: {ex.Message}", "Terminal",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// When the app is run from a build output folder, the CLI lives in
    /// Telvizo.Cli/bin/&lt;config&gt;/net8.0 next to the app's project folder.
    /// </summary>
    private static string? GetCliDirectory()
    {
        var appDir = AppContext.BaseDirectory;

        // The trailing separator is trimmed so the last segment is the framework folder, not an
        // empty string.
        var segments = appDir.TrimEnd(Path.DirectorySeparatorChar)
            .Split(Path.DirectorySeparatorChar);

        // Scans from the end for a "bin" segment two above index i; i stops at 3 so at least a
        // root and a project folder precede "bin". For C:\src\Telvizo.App\bin\Debug\net8.0, i is
        // 5, "bin" sits at index 3 and config is Debug.
        for (var i = segments.Length - 1; i >= 3; i--)
        {
            if (!segments[i - 2].Equals("bin", StringComparison.OrdinalIgnoreCase)) continue;
            // Joining the segments before "bin" gives the project folder, and its parent is taken
            // as the solution root; for C:\src\Telvizo.App\bin\Debug\net8.0 that is C:\src.
            var solutionRoot = Path.GetDirectoryName(string.Join(Path.DirectorySeparatorChar, segments[..(i - 2)]));
            // GetDirectoryName returns null when the joined project path is already a root, and
            // the scan stops.
            if (solutionRoot is null) break;
            var config = segments[i - 1];
            // The configuration is taken from the app's own path, while the framework folder name
            // is fixed.
            var candidate = Path.Combine(solutionRoot, "Telvizo.Cli", "bin", config, "net8.0");
            if (File.Exists(Path.Combine(candidate, "telvizo.dll")) ||
                File.Exists(Path.Combine(candidate, "telvizo.exe")))
                return candidate;
            // Only the first "bin" match from the end is tried; if the CLI files are not there,
            // the search falls through to the released layout.
            break;
        }

        // Released layout: the CLI sits next to the app.
        if (File.Exists(Path.Combine(appDir, "telvizo.dll")) ||
            File.Exists(Path.Combine(appDir, "telvizo.exe")))
            return appDir;

        // Null makes LaunchTerminal show its warning and start no shell.
        return null;
    }

    // ── Statistics Overlay Background Click ──

    private void StatisticsOverlay_BackgroundClick(object sender, MouseButtonEventArgs e)
    {
        // Close overlay when clicking outside the statistics content
        if (DataContext is MainViewModel vm)
        {
            // Any click that reaches the overlay background closes the statistics view through the
            // view model's command.
            vm.CloseStatisticsCommand.Execute(null);
        }
    }
}
