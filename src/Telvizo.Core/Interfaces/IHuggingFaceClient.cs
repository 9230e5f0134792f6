using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// HTTP client for Hugging Face Hub API. Handles model searching, file listing, and GGUF downloads.
/// </summary>
public interface IHuggingFaceClient
{
    /// <summary>
    /// Null until SetApiToken is called; requests then go out anonymously, which gated repositories
    /// refuse.
    /// </summary>
    string? ApiToken { get; }
    /// <summary>
    /// Replaces any earlier token for all later requests.
    /// </summary>
    void SetApiToken(string token);

    /// <summary>Search models by name/tag. Returns top results sorted by downloads.</summary>
    Task<IReadOnlyList<HfModelInfo>> SearchModelsAsync(
        string query, int limit = 20, string filter = "gguf", CancellationToken ct = default);

    /// <summary>List files in a repository, optionally filtered by extension and including subdirectories.</summary>
    Task<IReadOnlyList<HfFileInfo>> GetRepoFilesAsync(
        string repoId, string[]? extensions = null, bool recursive = false, CancellationToken ct = default);

    /// <summary>Download a file from HF Hub with streaming + progress reporting.</summary>
    Task DownloadFileAsync(
        string repoId, string filename, string destPath,
        IProgress<double>? progress = null, CancellationToken ct = default);
}
