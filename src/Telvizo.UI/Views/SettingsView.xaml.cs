/*
 * Installs the command-line tool for the current user, and removes it again, from the settings
 * screen. Install finds the built CLI files next to the app's build output or in the app folder,
 * copies them into a per-user folder under local app data, and adds that folder to the user-scope
 * PATH. Uninstall removes the PATH entry and deletes the folder. RefreshCliStatus runs on load and
 * after each action to swap the two buttons according to whether an executable or DLL is present.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvizo.UI.Views;

public partial class SettingsView : UserControl
{
    private static readonly string CliInstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telvizo", "cli");

    public SettingsView()
    {
        InitializeComponent();

        Loaded += (_, _) => RefreshCliStatus();
    }

    private void RefreshCliStatus()
    {
        var installed = IsCliInstalled();
        // Exactly one of the two buttons is visible at a time.
        InstallCliButton.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
        UninstallCliButton.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;

        if (installed)
        {
            CliStatusText.Text = "Installed at " + CliInstallDir;
            CliStatusText.Foreground = (Brush)FindResource("SecondaryTextBrush");
        }
        else
        {
            // Clearing the text here means callers must set any message after calling this method.
            CliStatusText.Text = "";
        }
    }

    private void InstallCli_Click(object sender, RoutedEventArgs e)
    {
        var sourceDir = FindCliSourceDirectory();
        if (sourceDir == null)
        {
            CliStatusText.Text = "Could not locate CLI binaries. Make sure the Telvizo.Cli project is built.";
            CliStatusText.Foreground = (Brush)FindResource("ErrorBrush");
            return;
        }

        try
        {
            Directory.CreateDirectory(CliInstallDir);
            CopyDirectory(sourceDir, CliInstallDir);
            // Only the user PATH is changed, so no elevation is needed; open terminals keep their
            // old PATH until restarted.
            AddToUserPath(CliInstallDir);

            // The buttons are refreshed first, so the success message below stays visible.
            RefreshCliStatus();
            CliStatusText.Text = "Installed! Restart your terminal to use 'telvizo' from anywhere.";
            CliStatusText.Foreground = (Brush)FindResource("AccentBrush");
        }
        catch (Exception ex)
        {
            CliStatusText.Text = "Install failed: " + ex.Message;
            CliStatusText.Foreground = (Brush)FindResource("ErrorBrush");
        }
    }

    private void UninstallCli_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The PATH entry is removed before the folder is deleted, so a failed delete still
            // leaves it off PATH and shows the error.
            RemoveFromUserPath(CliInstallDir);

            if (Directory.Exists(CliInstallDir))
                Directory.Delete(CliInstallDir, recursive: true);

            RefreshCliStatus();
            // Set after RefreshCliStatus, which clears the text once nothing is installed.
            CliStatusText.Text = "CLI uninstalled. Restart your terminal for changes to take effect.";
            CliStatusText.Foreground = (Brush)FindResource("SecondaryTextBrush");
        }
        catch (Exception ex)
        {
            CliStatusText.Text = "Uninstall failed: " + ex.Message;
            CliStatusText.Foreground = (Brush)FindResource("ErrorBrush");
        }
    }

    private static bool IsCliInstalled()
    {
        // Either file counts as installed, matching the two file names the source search accepts.
        return File.Exists(Path.Combine(CliInstallDir, "telvizo.exe"))
            || File.Exists(Path.Combine(CliInstallDir, "telvizo.dll"));
    }

    private static string? FindCliSourceDirectory()
    {
        var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        var parts = appDir.Split(Path.DirectorySeparatorChar);
        // Walks from the deepest folder upward and stops at i = 3, so parts[i - 3] is always in
        // range. For example, C:\src\Telvizo.UI\bin\Debug\net8.0-windows matches "bin" at i = 5,
        // giving solution C:\src and configuration Debug.
        for (var i = parts.Length - 1; i >= 3; i--)
        {
            if (!parts[i - 2].Equals("bin", StringComparison.OrdinalIgnoreCase))
                continue;

            // parts[i - 2] = "bin", parts[i - 1] = configuration, parts[i - 3] = project name
            var solutionDir = Path.GetDirectoryName(
                string.Join(Path.DirectorySeparatorChar, parts[..(i - 2)]));

            if (solutionDir == null)
                break;

            var configuration = parts[i - 1];
            var cliBuildDir = Path.Combine(
                solutionDir, "Telvizo.Cli", "bin", configuration, "net8.0");

            if (File.Exists(Path.Combine(cliBuildDir, "telvizo.dll"))
                || File.Exists(Path.Combine(cliBuildDir, "telvizo.exe")))
                return cliBuildDir;

            // Only the deepest "bin" match is tried; if it holds no CLI build, the search falls
            // through to the app folder itself.
            break;
        }

        // Covers an installed layout where the CLI files ship beside the app.
        if (File.Exists(Path.Combine(appDir, "telvizo.dll"))
            || File.Exists(Path.Combine(appDir, "telvizo.exe")))
            return appDir;

        return null;
    }

    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        // Existing files are overwritten, so reinstalling over an older copy replaces it.
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var dirName = Path.GetFileName(dir);
            // Folders named "ref" are skipped at every depth.
            if (dirName.Equals("ref", StringComparison.OrdinalIgnoreCase))
                continue;

            CopyDirectory(dir, Path.Combine(destDir, dirName));
        }
    }

    private static void AddToUserPath(string directory)
    {
        var currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
        var paths = currentPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);

        // The match is case-insensitive, so repeated installs never add a duplicate entry.
        if (paths.Any(p => p.Equals(directory, StringComparison.OrdinalIgnoreCase)))
            return;

        // Trimming a trailing separator first avoids an empty entry between the old PATH and the
        // new folder.
        var newPath = currentPath.TrimEnd(Path.PathSeparator) + Path.PathSeparator + directory;
        Environment.SetEnvironmentVariable("PATH", newPath, EnvironmentVariableTarget.User);
    }

    private static void RemoveFromUserPath(string directory)
    {
        var currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
        // Drops every matching entry and, through RemoveEmptyEntries, any empty ones; PATH is
        // rewritten even when nothing matched.
        var paths = currentPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.Equals(directory, StringComparison.OrdinalIgnoreCase));

        var newPath = string.Join(Path.PathSeparator, paths);
        Environment.SetEnvironmentVariable("PATH", newPath, EnvironmentVariableTarget.User);
    }
}
