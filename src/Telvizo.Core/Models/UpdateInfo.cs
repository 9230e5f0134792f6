namespace Telvizo.Core.Models;

/// <summary>
/// The update manifest; LatestVersion is compared with the installed version.
/// </summary>
public class UpdateInfo
{
    public string LatestVersion { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public string? DownloadUrl { get; set; }
}
