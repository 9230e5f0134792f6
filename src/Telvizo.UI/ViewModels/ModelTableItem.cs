using CommunityToolkit.Mvvm.ComponentModel;
using Telvizo.Core.Models;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// A model table row — wraps a <see cref="LocalModel"/> or represents an in-progress download.
/// Inherits from ObservableObject for the download-state properties so the UI
/// updates without replacing the item (individual row refresh, no table recreation).
/// </summary>
public partial class ModelTableItem : ObservableObject
{
    /// <summary>
    /// Model ID for DataGrid row identity. Stable across property changes
    /// (e.g. DisplayName changing after download metadata refresh), so
    /// WPF keeps the same container instead of recreating it.
    /// For downloading rows, a stable transient ID is assigned.
    /// </summary>
    public Guid RowId { get; set; }

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private LocalModel? _model;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string _downloadStatus = string.Empty;

    /// <summary>
    /// Set when this row's download fails, so the row can show its failure without being removed.
    /// </summary>
    [ObservableProperty]
    private bool _hasFailed;

    /// <summary>
    /// Per-item CTS for cancellation. Cancelling this row's CTS
    /// only affects this row's download, not other concurrent downloads.
    /// </summary>
    public System.Threading.CancellationTokenSource? DownloadCts { get; set; }

    /// <summary>
    /// Track downloaded files so they can be cleaned up on cancel/remove.
    /// </summary>
    public List<string> DownloadedFilePaths { get; } = [];

    /// <summary>
    /// Rows built from an installed model reuse the model's Id as RowId, so the same model keeps
    /// its DataGrid container across refreshes. The alias wins over the name when one is set.
    /// </summary>
    public static ModelTableItem FromModel(LocalModel model) => new()
    {
        RowId = model.Id,
        Model = model,
        DisplayName = model.Alias ?? model.Name,
        IsDownloading = false
    };

    /// <summary>
    /// Each download row gets a fresh RowId and its own CancellationTokenSource, so cancelling one
    /// row never stops another. Model stays null until the download finishes.
    /// </summary>
    public static ModelTableItem ForDownload(string fileName) => new()
    {
        RowId = Guid.NewGuid(),
        Model = null,
        DisplayName = fileName,
        IsDownloading = true,
        DownloadProgress = 0,
        DownloadStatus = "Starting download...",
        DownloadCts = new System.Threading.CancellationTokenSource()
    };
}
