/*
 * Asks a remote JSON manifest for a newer release, parsing its LatestVersion and comparing it with
 * the entry assembly's version; the manifest is returned only when the remote version is higher.
 */
using System.Net.Http.Json;
using System.Reflection;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Updates;

public class UpdateService : IUpdateService
{
    private const string DefaultManifestUrl = "https://www.vendor.example/telvizo/updates.json";

    private readonly HttpClient _httpClient;
    private readonly string _manifestUrl;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(HttpClient httpClient, ILogger<UpdateService> logger, string? manifestUrl = null)
    {
        _httpClient = httpClient;
        _logger = logger;
        // A null, empty or blank argument falls back to the built-in manifest address.
        _manifestUrl = string.IsNullOrWhiteSpace(manifestUrl) ? DefaultManifestUrl : manifestUrl;
    }

    public Version GetCurrentVersion()
    {
        // Falls back to 1.0.0 when there is no entry assembly or it carries no version.
        return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        // HTTP and JSON errors are not caught here.
        var update = await _httpClient.GetFromJsonAsync<UpdateInfo>(_manifestUrl);
        if (update is null || string.IsNullOrWhiteSpace(update.LatestVersion))
        {
            _logger.LogWarning("Update manifest returned null or empty version");
            return null;
        }

        if (!Version.TryParse(update.LatestVersion, out var remote))
        {
            _logger.LogWarning("Could not parse remote version: {Version}", update.LatestVersion);
            return null;
        }

        var current = GetCurrentVersion();
        if (remote > current)
        {
            _logger.LogInformation("Update available: {Current} -> {Remote}", current, remote);
            return update;
        }

        _logger.LogInformation("Already up to date (v{Current})", current);
        return null;
    }
}
