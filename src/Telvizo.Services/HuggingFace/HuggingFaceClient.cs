using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.HuggingFace;

public class HuggingFaceClient : IHuggingFaceClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<HuggingFaceClient> _logger;
    private readonly string _tokenFilePath;

    private string? _apiToken;

    public string? ApiToken => _apiToken;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public HuggingFaceClient(HttpClient httpClient, ILogger<HuggingFaceClient> logger, string appDataPath)
    {
        _httpClient = httpClient;
        _logger = logger;
        _tokenFilePath = Path.Combine(appDataPath, "hf_token.txt");

        // A BaseAddress already set by the caller is kept; every request URL in this class is
        // relative to it.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = new Uri("https://huggingface.co");
        }

        // Force HTTP/1.1, allowing lower versions.
        _httpClient.DefaultRequestVersion = HttpVersion.Version11;
        // RequestVersionOrLower lets the connection fall back below HTTP/1.1 but never upgrade to
        // HTTP/2.
        _httpClient.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;

        // Load saved token from disk into the client
        if (File.Exists(_tokenFilePath))
        {
            var savedToken = File.ReadAllText(_tokenFilePath).Trim();
            // A blank or whitespace-only token file is ignored and the client stays anonymous.
            if (!string.IsNullOrEmpty(savedToken))
            {
                _apiToken = savedToken;
                // The token goes into DefaultRequestHeaders, so it applies to every request sent
                // through this shared HttpClient, not only hub calls.
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", savedToken);
                _logger.LogInformation("Loaded HuggingFace API token from {Path}", _tokenFilePath);
            }
        }
    }

    public void SetApiToken(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            _apiToken = null;
            _httpClient.DefaultRequestHeaders.Authorization = null;
            // Deletion failures are swallowed, so a stale token file can survive and be reloaded
            // on the next start.
            try { if (File.Exists(_tokenFilePath)) File.Delete(_tokenFilePath); } catch { /* best-effort cleanup */ }
            _logger.LogInformation("Cleared HuggingFace API token");
            return;
        }

        var trimmed = token.Trim();
        _apiToken = trimmed;
        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", trimmed);

        var tokenDir = Path.GetDirectoryName(_tokenFilePath);
        if (!string.IsNullOrEmpty(tokenDir)) Directory.CreateDirectory(tokenDir);
        // The token is stored as plain text, trimmed, in hf_token.txt under the app data path.
        File.WriteAllText(_tokenFilePath, trimmed);
        _logger.LogInformation("Saved HuggingFace API token to {Path}", _tokenFilePath);
    }

    public async Task<IReadOnlyList<HfModelInfo>> SearchModelsAsync(string query, int limit = 20, string filter = "gguf", CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query)) return [];

        // Split comma-joined filters into parallel searches — the HuggingFace
        // Hub API treats `filter=a,b` as AND, while the caller wants OR.
        // Results are merged and de-duplicated by model id.
        var filters = string.IsNullOrEmpty(filter)
            ? new[] { filter }
            : filter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // With zero or one filter the original filter string is passed through unchanged, so an
        // empty filter means no filter parameter.
        if (filters.Length <= 1)
            return await SearchWithSingleFilterAsync(query, limit, filter, ct);

        // Each filter is queried with the full limit, so the merged list can hold up to limit
        // times the filter count.
        var results = await Task.WhenAll(filters.Select(f => SearchWithSingleFilterAsync(query, limit, f, ct)));
        var seen = new HashSet<string>();
        var merged = new List<HfModelInfo>();
        foreach (var page in results)
            foreach (var m in page)
                if (seen.Add(m.Id)) merged.Add(m);
        return merged.AsReadOnly();
    }

    private async Task<IReadOnlyList<HfModelInfo>> SearchWithSingleFilterAsync(string query, int limit, string filter, CancellationToken ct)
    {
        var escapedQuery = Uri.EscapeDataString(query.Trim());
        var filterParam = string.IsNullOrEmpty(filter) ? "" : $"&filter={Uri.EscapeDataString(filter)}";
        var url = $"/api/models?search={escapedQuery}{filterParam}&sort=downloads&direction=-1&limit={limit}";

        _logger.LogDebug("Searching HuggingFace models: {Url}", url);

        using var response = await GetWithRetryAsync(url, ct);
        // The retry helper returns non-success responses without throwing, so status checks still
        // happen here.
        response.EnsureSuccessStatusCode();

        var models = await response.Content.ReadFromJsonAsync<List<HfModelInfo>>(JsonOptions, ct);
        // A JSON null body yields an empty list instead of null.
        return models is not null ? models.AsReadOnly() : Array.Empty<HfModelInfo>();
    }

    public async Task<IReadOnlyList<HfFileInfo>> GetRepoFilesAsync(string repoId, string[]? extensions = null, bool recursive = false, CancellationToken ct = default)
    {
        // A null extensions argument means GGUF only; an empty array means every file.
        extensions ??= [".gguf"];
        var unfiltered = extensions.Length == 0;
        var allFiles = new List<HfFileInfo>();
        var dirsToVisit = new Queue<string>();
        // Only the main branch is listed; other revisions are never visited.
        dirsToVisit.Enqueue($"/api/models/{repoId}/tree/main");

        _logger.LogDebug("Fetching file tree for {RepoId} (recursive={Recursive})", repoId, recursive);

        while (dirsToVisit.Count > 0)
        {
            var url = dirsToVisit.Dequeue();

            while (url is not null)
            {
                using var response = await GetWithRetryAsync(url, ct);
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    throw new InvalidOperationException("This model is gated. Please accept its terms at huggingface.co before downloading.");
                response.EnsureSuccessStatusCode();

                var files = await response.Content.ReadFromJsonAsync<List<HfFileInfo>>(JsonOptions, ct);
                if (files is not null)
                {
                    foreach (var f in files)
                    {
                        // Without recursive, directory entries are kept in allFiles but then
                        // dropped by the Type == "file" filter below.
                        if (recursive && f.Type == "directory")
                            dirsToVisit.Enqueue($"/api/models/{repoId}/tree/main/{f.Path}");
                        else
                            allFiles.Add(f);
                    }
                }

                // The Link header drives pagination; a missing rel="next" ends this directory's
                // loop.
                url = GetNextPageUrl(response);
            }
        }

        return allFiles
            .Where(f => f.Type == "file" && (unfiltered || extensions.Any(ext => f.Path.EndsWith(ext, StringComparison.OrdinalIgnoreCase))))
            .ToList()
            .AsReadOnly();
    }

    private static string? GetNextPageUrl(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Link", out var linkValues)) return null;
        foreach (var linkVal in linkValues)
        {
            var segments = linkVal.Split(';');
            // Only the first parameter after the URL is checked, so a Link value whose rel is not
            // in second position is ignored.
            if (segments.Length >= 2 && segments[1].Trim().Equals("rel=\"next\"", StringComparison.OrdinalIgnoreCase))
            {
                var part = segments[0].Trim();
                if (part.StartsWith('<') && part.EndsWith('>')) return part[1..^1];
            }
        }
        return null;
    }

    public async Task DownloadFileAsync(string repoId, string filename, string destPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        const int maxDownloadAttempts = 4;
        Exception? lastError = null;

        for (var attempt = 1; attempt <= maxDownloadAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await DownloadOnceAsync(repoId, filename, destPath, progress, ct);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown at once so no retry or backoff sleep happens after the
                // user cancels.
                throw;
            }
            catch (Exception ex) when (attempt < maxDownloadAttempts && IsTransientNetworkError(ex))
            {
                lastError = ex;
                // Backoff grows linearly: 1 s, 2 s, then 3 s before attempts 2 to 4.
                var delay = TimeSpan.FromSeconds(attempt);
                // The partial file is left in place so the next attempt resumes from its length.
                var have = SafeFileSize(destPath);
                _logger.LogWarning(ex,
                    "Download attempt {Attempt}/{Max} of {Filename} failed ({HaveBytes} bytes done); retrying in {DelayMs}ms",
                    attempt, maxDownloadAttempts, filename, have, delay.TotalMilliseconds);
                await Task.Delay(delay, ct);
            }
        }

        throw lastError ?? new InvalidOperationException($"Download of {filename} failed after {maxDownloadAttempts} attempts.");
    }

    // Single GET attempt. If the destination file already has bytes written,
    // send `Range: bytes=<existing>-` so HuggingFace returns 206 with just the
    // remaining slice and we append. If the server replies 200 OK anyway
    // (it declined the range request), we restart from byte 0.
    // 416 RequestedRangeNotSatisfiable means our copy is already complete.
    private async Task DownloadOnceAsync(string repoId, string filename, string destPath, IProgress<double>? progress, CancellationToken ct)
    {
        var downloadUrl = $"/{repoId}/resolve/main/{filename}";

        var destDir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

        // Any existing file counts as a partial download, even one left over from a different file
        // at the same path.
        long existingBytes = File.Exists(destPath) ? new FileInfo(destPath).Length : 0L;

        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
        if (existingBytes > 0)
            request.Headers.Range = new RangeHeaderValue(existingBytes, null);

        _logger.LogInformation("Downloading {RepoId}/{Filename} to {DestPath} (resume from {Offset})",
            repoId, filename, destPath, existingBytes);

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new InvalidOperationException("This model is gated. Please accept its terms at huggingface.co before downloading.");
        // 416 is treated as already complete only when a Range was sent; otherwise it fails in
        // EnsureSuccessStatusCode.
        if (existingBytes > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            _logger.LogInformation("File {Filename} already complete at {Bytes} bytes (server returned 416)", filename, existingBytes);
            progress?.Report(1.0);
            return;
        }
        response.EnsureSuccessStatusCode();

        // 206 Partial Content is the only signal that the server actually honored
        // the Range header. 200 OK with a partial local file means "restart."
        var resuming = existingBytes > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        // On 206, Content-Length is only the remaining slice, so the existing bytes are added.
        // Example: 600 MB on disk plus 400 MB sent gives a 1000 MB total.
        var totalToReport = resuming ? existingBytes + totalBytes : totalBytes;
        // Create truncates the old partial file when the server ignored the Range and sent the
        // whole body.
        var fileMode = resuming ? FileMode.Append : FileMode.Create;

        if (!resuming && existingBytes > 0)
            _logger.LogInformation("Server did not honor Range for {Filename}; restarting from byte 0", filename);

        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = new FileStream(destPath, fileMode, FileAccess.Write, FileShare.None, 81920, useAsync: true);

        var buffer = new byte[81920];
        var bytesWrittenTotal = resuming ? existingBytes : 0L;
        int bytesRead;

        while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
            bytesWrittenTotal += bytesRead;

            // Without Content-Length, totalToReport is -1 and only the final 1.0 is reported.
            if (totalToReport > 0)
            {
                progress?.Report((double)bytesWrittenTotal / totalToReport);
            }
        }

        progress?.Report(1.0);

        _logger.LogInformation("Download complete: {DestPath} ({TotalBytes} bytes)", destPath, bytesWrittenTotal);
    }

    // Retries only over what's likely to self-heal on a flaky connection:
    // HttpRequestException without a status code or with a timeout, 429 or
    // 5xx gateway status, IOException raised mid-body-read, and
    // TimeoutException. User cancellation (OperationCanceledException)
    // intentionally surfaces immediately without waiting for a backoff sleep.
    private async Task<HttpResponseMessage> GetWithRetryAsync(string url, CancellationToken ct)
    {
        const int maxAttempts = 4;
        Exception? lastError = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Non-success status codes return normally; only thrown HttpRequestExceptions,
                // which usually carry no status here, reach the retry filter.
                return await _httpClient.GetAsync(url, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (attempt < maxAttempts && IsTransientNetworkError(ex))
            {
                lastError = ex;
                var delay = TimeSpan.FromSeconds(attempt);
                _logger.LogWarning(ex,
                    "HuggingFace GET attempt {Attempt}/{Max} of {Url} failed; retrying in {DelayMs}ms",
                    attempt, maxAttempts, url, delay.TotalMilliseconds);
                // Task.Delay honours ct, so cancelling during backoff throws instead of waiting.
                await Task.Delay(delay, ct);
            }
        }

        throw lastError ?? new InvalidOperationException($"GET {url} failed after {maxAttempts} attempts.");
    }

    private static bool IsTransientNetworkError(Exception ex) => ex switch
    {
        HttpRequestException hre => hre.StatusCode is
            null or
            HttpStatusCode.RequestTimeout or
            HttpStatusCode.TooManyRequests or
            HttpStatusCode.InternalServerError or
            HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout,
        IOException => true,
        TimeoutException => true,
        _ => false
    };

    private static long SafeFileSize(string path)
    {
        // Used only for logging, so any IO error is reported as 0 bytes instead of masking the
        // original failure.
        try { return File.Exists(path) ? new FileInfo(path).Length : 0L; }
        catch { return 0L; }
    }
}
