using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.FileSystem;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// The installed models, the selected one, and the per-purpose model tables of Settings, including
/// rows for downloads from Hugging Face that are still running or have failed.
/// </summary>
public partial class ModelSelectorViewModel : ObservableObject
{
    private readonly IModelManager _modelManager;
    private readonly IHuggingFaceClient _hfClient;
    private readonly ModelFileService _fileService;

    [ObservableProperty]
    private ObservableCollection<LocalModel> _models = new();

    [ObservableProperty]
    private LocalModel? _selectedModel;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public ObservableCollection<ModelTableItem> ChatModelRows { get; } = new();
    public ObservableCollection<ModelTableItem> CodeModelRows { get; } = new();
    public ObservableCollection<ModelTableItem> ImageModelRows { get; } = new();
    public ObservableCollection<ModelTableItem> VideoModelRows { get; } = new();

    /// <summary>Raised after a download has been imported.</summary>
    public event Action<LocalModel>? DownloadCompleted;

    public event Action<LocalModel?>? ModelSelectionChanged;

    public ModelSelectorViewModel(IModelManager modelManager, IHuggingFaceClient hfClient, ModelFileService fileService)
    {
        _modelManager = modelManager;
        _hfClient = hfClient;
        _fileService = fileService;
    }

    partial void OnSelectedModelChanged(LocalModel? value) => ModelSelectionChanged?.Invoke(value);

    private ObservableCollection<ModelTableItem> RowsFor(ModelPurpose purpose) => purpose switch
    {
        ModelPurpose.Code => CodeModelRows,
        ModelPurpose.Image => ImageModelRows,
        ModelPurpose.Video => VideoModelRows,
        _ => ChatModelRows,
    };

    /// <summary>
    /// Reloads every model and rebuilds the tables; running and failed download rows stay.
    /// </summary>
    [RelayCommand]
    public async Task LoadModelsAsync()
    {
        var models = await _modelManager.GetModelsAsync();
        var selectedId = SelectedModel?.Id;
        Models.Clear();
        foreach (var model in models)
            Models.Add(model);
        if (selectedId is not null)
            SelectedModel = Models.FirstOrDefault(m => m.Id == selectedId);

        foreach (var purpose in Enum.GetValues<ModelPurpose>())
        {
            var rows = RowsFor(purpose);
            foreach (var row in rows.Where(r => !r.IsDownloading && !r.HasFailed).ToList())
                rows.Remove(row);
            foreach (var model in models.Where(m => m.ModelPurpose == purpose))
                rows.Add(ModelTableItem.FromModel(model));
        }
    }

    /// <summary>
    /// Registers a model file or ONNX folder where it is; on success the model is appended to
    /// <see cref="Models"/> and to its purpose's table.
    /// </summary>
    public async Task ImportFromPathAsync(string path, ModelPurpose purpose)
    {
        try
        {
            var model = await _modelManager.ImportModelAsync(path);
            await AddImportedAsync(model, purpose);
            RowsFor(purpose).Add(ModelTableItem.FromModel(model));
            StatusText = "Imported: " + model.DisplayName;
        }
        catch (Exception ex)
        {
            StatusText = "Import failed: " + ex.Message;
        }
    }

    private async Task AddImportedAsync(LocalModel model, ModelPurpose purpose)
    {
        if (model.ModelPurpose != purpose)
        {
            await _modelManager.UpdateModelPurposeAsync(model.Id, purpose);
            model.ModelPurpose = purpose;
        }
        Models.Add(model);
    }

    /// <summary>Downloads one file (GGUF) into the model folder and imports it.</summary>
    public Task StartDownloadAsync(string repoId, string fileName, ModelPurpose purpose)
    {
        var destPath = Path.Combine(_fileService.ModelStoragePath, Path.GetFileName(fileName));
        return DownloadAsync(repoId, purpose, Path.GetFileName(fileName), [(fileName, destPath)], destPath, null);
    }

    /// <summary>
    /// Downloads every file of an ONNX variant into one folder, keeping their paths below the
    /// variant's subdirectory, and imports the folder.
    /// </summary>
    public Task StartOnnxDownloadAsync(string repoId, string subdirectory, IReadOnlyList<HfFileInfo> files, ModelPurpose purpose)
    {
        var folder = RepoFolder(repoId, subdirectory);
        var prefix = string.IsNullOrEmpty(subdirectory) ? string.Empty : subdirectory.TrimEnd('/') + "/";
        var items = files
            .Select(f => (f.Path, LocalPath(folder, f.Path.StartsWith(prefix, StringComparison.Ordinal) ? f.Path[prefix.Length..] : f.Path)))
            .ToList();
        return DownloadAsync(repoId, purpose, Path.GetFileName(folder), items, folder, null);
    }

    /// <summary>
    /// Downloads a diffusion checkpoint with its companion files, imports the checkpoint and
    /// records the CLIP-L, CLIP-G, T5-XXL and VAE files as its components.
    /// </summary>
    public Task StartDiffusionDownloadAsync(
        string repoId, string mainFile, List<(string FileName, string ComponentType)> files, ModelPurpose purpose)
    {
        var folder = RepoFolder(repoId, null);
        var items = files.Select(f => (f.FileName, LocalPath(folder, f.FileName))).ToList();
        if (!items.Any(i => i.FileName == mainFile))
            items.Insert(0, (mainFile, LocalPath(folder, mainFile)));

        string? Component(string type) =>
            files.Where(f => f.ComponentType == type).Select(f => LocalPath(folder, f.FileName)).FirstOrDefault();

        return DownloadAsync(repoId, purpose, Path.GetFileName(mainFile), items, LocalPath(folder, mainFile), async model =>
        {
            model.ClipLPath = Component("CLIP-L");
            model.ClipGPath = Component("CLIP-G");
            model.T5xxlPath = Component("T5-XXL");
            model.VaePath = Component("VAE");
            await _modelManager.UpdateModelComponentsAsync(model.Id, model.ClipLPath, model.ClipGPath, model.T5xxlPath, model.VaePath);
        });
    }

    private string RepoFolder(string repoId, string? subdirectory)
    {
        var name = repoId.Replace('/', '_');
        if (!string.IsNullOrEmpty(subdirectory))
            name += "_" + subdirectory.Trim('/').Replace('/', '_');
        return Path.Combine(_fileService.ModelStoragePath, name);
    }

    private static string LocalPath(string folder, string repoPath) =>
        Path.Combine(folder, repoPath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Shows a download row in the purpose's table while the files come in, then imports. A
    /// cancelled download removes its row and files; a failed one keeps its row marked as failed.
    /// </summary>
    private async Task DownloadAsync(
        string repoId, ModelPurpose purpose, string label, List<(string RepoPath, string DestPath)> files,
        string importPath, Func<LocalModel, Task>? afterImport)
    {
        var row = ModelTableItem.ForDownload(label);
        var rows = RowsFor(purpose);
        rows.Add(row);
        var ct = row.DownloadCts!.Token;

        try
        {
            for (var i = 0; i < files.Count; i++)
            {
                var (repoPath, destPath) = files[i];
                row.DownloadedFilePaths.Add(destPath);
                var done = i;
                var progress = new Progress<double>(p =>
                {
                    row.DownloadProgress = (done + p) / files.Count;
                    row.DownloadStatus = $"Downloading {Path.GetFileName(repoPath)}... {row.DownloadProgress:P0}";
                });
                await _hfClient.DownloadFileAsync(repoId, repoPath, destPath, progress, ct);
            }

            row.DownloadStatus = "Importing model...";
            var model = await _modelManager.ImportModelAsync(importPath, ct: ct);
            await AddImportedAsync(model, purpose);
            if (afterImport is not null)
                await afterImport(model);

            row.Model = model;
            row.DisplayName = model.DisplayName;
            row.IsDownloading = false;
            row.DownloadStatus = string.Empty;
            DownloadCompleted?.Invoke(model);
        }
        catch (OperationCanceledException)
        {
            rows.Remove(row);
            DeleteFiles(row);
        }
        catch (Exception ex)
        {
            row.IsDownloading = false;
            row.HasFailed = true;
            row.DownloadStatus = "Download failed: " + ex.Message;
        }
        finally
        {
            row.DownloadCts?.Dispose();
            row.DownloadCts = null;
        }
    }

    /// <summary>
    /// Cancels a running download, or removes an installed or failed row. An installed model's
    /// weights stay on disk unless this session downloaded them.
    /// </summary>
    [RelayCommand]
    private async Task RemoveModelAsync(ModelTableItem? row)
    {
        if (row is null)
            return;
        if (row.IsDownloading)
        {
            row.DownloadCts?.Cancel();
            return;
        }

        try
        {
            if (row.Model is { } model)
            {
                await _modelManager.DeleteModelAsync(model.Id);
                if (SelectedModel?.Id == model.Id)
                    SelectedModel = null;
                var listed = Models.FirstOrDefault(m => m.Id == model.Id);
                if (listed is not null)
                    Models.Remove(listed);
            }
            DeleteFiles(row);
            foreach (var purpose in Enum.GetValues<ModelPurpose>())
                RowsFor(purpose).Remove(row);
        }
        catch (Exception ex)
        {
            StatusText = "Remove failed: " + ex.Message;
        }
    }

    private static void DeleteFiles(ModelTableItem row)
    {
        foreach (var path in row.DownloadedFilePaths.Where(File.Exists))
        {
            try { File.Delete(path); }
            catch (IOException) { /* left for the user; the row is gone either way */ }
        }
        row.DownloadedFilePaths.Clear();
    }
}
