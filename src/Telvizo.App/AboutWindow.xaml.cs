/*
 * Fills the about dialog with the entry assembly's version, the access status and machine id
 * passed in by the caller, and the current year. It hides the license links when either license
 * file is missing from the app's base directory. Clicking a link opens the file named in its Tag
 * with the shell's default handler.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace Telvizo.App;

public partial class AboutWindow
{
    public AboutWindow(string accessStatusText, string machineId)
    {
        InitializeComponent();
        WindowIconHelper.RemoveIcon(this);

        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        VersionText.Text = version is null ? "" : $"Version {version.Major}.{version.Minor}.{version.Build}";
        LicenseStatusText.Text = accessStatusText;
        MachineIdText.Text = machineId;
        CopyrightText.Text = $"© {DateTime.Now.Year} Belrorel LLC. All Rights Reserved.";

        // Show links only when the license files are actually present (always the case in a real install)
        if (!File.Exists(LicenseFilePath("LICENSE.txt")) || !File.Exists(LicenseFilePath("THIRD-PARTY-NOTICES.txt")))
            LicenseLinks.Visibility = Visibility.Collapsed;
    }

    private static string LicenseFilePath(string fileName) =>
        Path.Combine(AppContext.BaseDirectory, fileName);

    private void OnOpenLicenseFile(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is Hyperlink link && link.Tag is string fileName)
            Process.Start(new ProcessStartInfo(LicenseFilePath(fileName)) { UseShellExecute = true });
    }
}
