/*
 * Drives a model browser for the Hugging Face hub. Typing a query starts a debounced search,
 * choosing a result lists its files, and the download command fetches the chosen file into model
 * storage and imports it. Three listing modes share the same search and selection state: a plain
 * list filtered by extension, a diffusion list where each file is classified into a component and
 * preselected, and an ONNX mode that groups files by the folders holding genai_config.json.
 * Toolkit-generated property-change hooks chain these steps. Two cancellation sources let a newer
 * search or a close stop work already running, and changing mode clears all lists and selections
 * and replays the current query.
 */
using System.Collections.ObjectModel;
using System.IO;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.FileSystem;

using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvizo.UI.ViewModels;

public partial class HuggingFaceBrowserViewModel : ObservableObject
{
    /// <summary>
    /// Search, file listing and downloads go through this client. The manager imports finished
    /// downloads, and the file service supplies the storage folder.
    /// </summary>
    private readonly IHuggingFaceClient _hfClient;
    private readonly IModelManager _modelManager;
    private readonly ModelFileService _fileService;
    /// <summary>
    /// Replaced on each accepted query change, so cancelling it stops the previous search's delay
    /// or request and only the newest query fills SearchResults.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Set only while DownloadAsync runs and reset to null in its finally block, so CancelDownload
    /// does nothing when no download is active.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Extensions used to filter repo listings outside ONNX mode; null means only .gguf files are
    /// listed.
    /// </summary>
    public string[]? FileExtensions { get; set; }

    /// <summary>
    /// Passed to the search call as its filter; the IsOnnxMode hook switches it between "gguf" and
    /// "onnx".
    /// </summary>
    public string SearchFilter { get; set; } = "gguf";

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private ObservableCollection<HfModelInfo> _searchResults = [];

    [ObservableProperty]
    private HfModelInfo? _selectedModel;

    [ObservableProperty]
    private ObservableCollection<HfFileInfo> _modelFiles = [];

    [ObservableProperty]
    private HfFileInfo? _selectedFile;

    [ObservableProperty]
    private ObservableCollection<HfSelectableFile> _selectableFiles = [];

    [ObservableProperty]
    private bool _isLoadingFiles;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string _downloadStatusText = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private bool _hasSelectedFile;

    [ObservableProperty]
    private string _warningMessage = string.Empty;

    [ObservableProperty]
    private bool _hasWarning;

    /// <summary>
    /// When set, searches ask for 100 results instead of 20 and keep only models tagged tool-use or
    /// function-calling, compared case-insensitively.
    /// </summary>
    [ObservableProperty]
    private bool _requireToolCalling;

    [ObservableProperty]
    private string _browserSubtitle = "Search, browse, and install GGUF models";

    [ObservableProperty]
    private ObservableCollection<RecommendedModel> _recommendedModels = [];

    [ObservableProperty]
    private bool _showRecommendations;

    [ObservableProperty]
    private bool _isDiffusionMode;

    [ObservableProperty]
    private bool _isOnnxMode;

    /// <summary>
    /// Inverse view of IsOnnxMode for binding, with no storage of its own; the IsOnnxMode hook
    /// raises its change notice.
    /// </summary>
    public bool IsGgufMode
    {
        get => !IsOnnxMode;
        set => IsOnnxMode = !value;
    }

    [ObservableProperty]
    private bool _supportsOnnxToggle;

    [ObservableProperty]
    private ObservableCollection<HfOnnxVariant> _onnxVariants = [];

    [ObservableProperty]
    private HfOnnxVariant? _selectedOnnxVariant;

    public HuggingFaceBrowserViewModel(IHuggingFaceClient hfClient, IModelManager modelManager, ModelFileService fileService)
    {
        _hfClient = hfClient;
        _modelManager = modelManager;
        _fileService = fileService;
    }

    /// <summary>
    /// Raised after a download has been imported, carrying the imported model.
    /// </summary>
    public event Action<LocalModel>? ModelDownloaded;

    /// <summary>The tab the browser was last opened for, so a download keeps that tab however long it runs.</summary>
    public string TabContext { get; private set; } = string.Empty;

    public void Show()
    {
        // Clears any earlier error but keeps results and selection, so reopening shows the last
        // state.
        IsVisible = true;
        ErrorMessage = string.Empty;
    }

    public void Hide()
    {
        IsVisible = false;
        // Hiding the browser stops any pending search and any running download. The cancelled
        // search leaves IsSearching to a newer one, and there is none, so it is cleared here.
        _searchCts?.Cancel();
        IsSearching = false;
        // This only signals the token; DownloadAsync's own handlers reset IsDownloading once the
        // download actually stops.
        CancelDownload();
    }

    /// <summary>
    /// Enables download in diffusion mode when at least one listed component is checked; each
    /// file's IsSelected change calls this.
    /// </summary>
    public void UpdateDiffusionSelection() => HasSelectedFile = SelectableFiles.Any(f => f.IsSelected);

    public void SetRecommendations(string tabContext)
    {
        // Replaces the curated list with the repos for this tab. An unknown tab, such as an empty
        // string, gives an empty list and hides the panel.
        TabContext = tabContext;
        RecommendedModels.Clear();

        RecommendedModel[] recs = tabContext switch
        {
            "Chat" =>
            [
                new("bartowski/Meta-Llama-3.1-8B-Instruct-GGUF", "Llama 3.1 8B Instruct", "Meta's versatile chat model"),
                new("bartowski/Qwen2.5-7B-Instruct-GGUF", "Qwen 2.5 7B Instruct", "Strong multilingual chat model"),
                new("bartowski/microsoft_Phi-4-mini-instruct-GGUF", "Phi-4 Mini Instruct", "Microsoft's compact, capable model"),
                new("bartowski/google_gemma-3-4b-it-GGUF", "Gemma 3 4B IT", "Google's lightweight instruction-tuned model"),
            ],
            "Code" =>
            [
                new("bartowski/Qwen2.5-Coder-7B-Instruct-GGUF", "Qwen 2.5 Coder 7B", "Specialized coding model with tool calling"),
                new("bartowski/DeepSeek-Coder-V2-Lite-Instruct-GGUF", "DeepSeek Coder V2 Lite", "Fast code generation and completion"),
                new("bartowski/granite-3.1-8b-instruct-GGUF", "Granite 3.1 8B Instruct", "IBM's enterprise code model"),
            ],
            "Image" =>
            [
                new("stabilityai/stable-diffusion-3.5-large", "SD 3.5 Large", "High-quality text-to-image generation"),
                new("stabilityai/stable-diffusion-3.5-medium", "SD 3.5 Medium", "Balanced quality and speed"),
                new("black-forest-labs/FLUX.1-schnell", "FLUX.1 Schnell", "Fast high-quality image generation"),
                new("stabilityai/sdxl-turbo", "SDXL Turbo", "Real-time image generation"),
            ],
            "Video" =>
            [
                new("Lightricks/LTX-Video", "LTX-Video", "Text-to-video generation"),
                new("stabilityai/stable-video-diffusion-img2vid-xt", "Stable Video Diffusion", "Image-to-video generation"),
            ],
            _ => Array.Empty<RecommendedModel>()
        };

        foreach (var r in recs) RecommendedModels.Add(r);
        ShowRecommendations = RecommendedModels.Count > 0;
    }

    [RelayCommand]
    private void SelectRecommendation(RecommendedModel recommendation)
    {
        if (recommendation is null) return;
        // Putting the repo id into the query starts the normal debounced search for it.
        SearchQuery = recommendation.RepoId;
    }

    /// <summary>
    /// Runs on every edit. A blank query or one shorter than two characters clears the results at
    /// once. Other queries wait 500 ms and are dropped if a later change cancels the token first.
    /// For example, typing "ab" and then "abc" within half a second cancels "ab" during its delay,
    /// so only "abc" reaches the client.
    /// </summary>
    async partial void OnSearchQueryChanged(string value)
    {
        ShowRecommendations = string.IsNullOrWhiteSpace(value) && RecommendedModels.Count > 0;

        // Cancelling before the length check also stops an in-flight search when the box is
        // cleared.
        _searchCts?.Cancel();

        if (string.IsNullOrWhiteSpace(value) || value.Length < 2)
        {
            SearchResults.Clear();
            IsSearching = false;
            return;
        }

        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;

        try
        {
            await Task.Delay(500, ct); // Debounce
            IsSearching = true;
            ErrorMessage = string.Empty;

            // Filtering happens after the fetch, so the larger page leaves more candidates once
            // untagged models are removed.
            var limit = RequireToolCalling ? 100 : 20;
            var results = await _hfClient.SearchModelsAsync(value, limit, SearchFilter, ct);
            // A newer query may have cancelled this one while the request ran; returning here
            // keeps stale results out of the list.
            if (ct.IsCancellationRequested) return;

            IEnumerable<HfModelInfo> filtered = results;
            if (RequireToolCalling)
            {
                filtered = results.Where(m =>
                    m.Tags.Any(t => t.Equals("tool-use", StringComparison.OrdinalIgnoreCase) ||
                                    t.Equals("function-calling", StringComparison.OrdinalIgnoreCase)));
            }

            SearchResults.Clear();
            foreach (var m in filtered) SearchResults.Add(m);

            // Shown only when the search found models but none carried a tool tag; an empty search
            // shows no error.
            if (RequireToolCalling && SearchResults.Count == 0 && results.Count > 0)
                ErrorMessage = "No tool-calling models found for this search. Try a different query.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ErrorMessage = $"Search failed: {DescribeException(ex)}";
        }
        finally
        {
            // A cancelled search leaves IsSearching to the search that replaced it, so the busy
            // state stays on while the newer query runs.
            if (!ct.IsCancellationRequested)
                IsSearching = false;
        }
    }

    /// <summary>
    /// Clears every list and selection first so nothing from the previous repo stays visible, then
    /// loads the new repo. Another selection can arrive while an earlier load is awaiting, so the
    /// code checks after awaits that this repo is still selected.
    /// </summary>
    async partial void OnSelectedModelChanged(HfModelInfo? value)
    {
        ModelFiles.Clear();
        SelectableFiles.Clear();
        OnnxVariants.Clear();
        SelectedFile = null;
        SelectedOnnxVariant = null;
        HasSelectedFile = false;
        ErrorMessage = string.Empty;

        if (value is null) return;

        IsLoadingFiles = true;

        // ONNX mode reads the whole tree and groups it into variants instead of filling ModelFiles
        // or SelectableFiles.
        if (IsOnnxMode)
        {
            try
            {
                await DetectOnnxVariantsAsync(value.Id);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("gated"))
            {
                // A gated repo is recognised from the exception's message text, and the user is
                // told to accept the repo's terms on its page.
                ErrorMessage = $"This model requires you to accept its license terms.\nVisit https://huggingface.co/{value.Id} and click \"Agree and access repository\", then try again.";
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to load ONNX variants: {DescribeException(ex)}";
            }
            finally
            {
                // Only the load for the current selection clears the busy flag, so an older load
                // finishing late does not hide the newer load's indicator.
                if (SelectedModel == value)
                    IsLoadingFiles = false;
            }

            return;
        }

        var extensions = FileExtensions ?? [".gguf"];
        try
        {
            // The listing is requested recursively only in diffusion mode, where paths such as
            // text_encoder/ and vae/ are what DetectComponentType classifies.
            var files = await _hfClient.GetRepoFilesAsync(value.Id, extensions, recursive: IsDiffusionMode);
            // Another repo was selected while this listing loaded; its own call fills the lists.
            if (SelectedModel != value) return;

            // If tree API returned nothing (repo may have all files at root with different access), fall back to siblings
            if (files.Count == 0 && value.Siblings.Count > 0)
            {
                // Sibling entries carry only a name, so these entries have size 0. In diffusion
                // mode, text_encoder_2 files then classify as CLIP-G, and the largest-model pick
                // falls to the first Model in list order.
                files = value.Siblings
                    .Where(s => extensions.Any(ext => s.Rfilename.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .Select(s => new HfFileInfo { Path = s.Rfilename, Type = "file" })
                    .ToList();
            }

            var allFiles = new List<HfFileInfo>(files);

            if (IsDiffusionMode)
            {
                // Populate selectable files with auto-detection
                PopulateSelectableFiles(allFiles);
            }
            else
            {
                foreach (var f in allFiles)
                    ModelFiles.Add(f);
            }
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("gated"))
        {
            ErrorMessage = $"This model requires you to accept its license terms.\nVisit https://huggingface.co/{value.Id} and click \"Agree and access repository\", then try again.";
        }
        catch (Exception ex)
        {
            // A failure for a repo that is no longer selected returns without touching the lists.
            if (SelectedModel != value) return;
            // Last resort: try siblings
            var fallback = new List<HfFileInfo>();
            if (value.Siblings.Count > 0)
            {
                fallback = value.Siblings
                    .Where(s => extensions.Any(ext => s.Rfilename.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                    .Select(s => new HfFileInfo { Path = s.Rfilename, Type = "file" })
                    .ToList();
            }

            if (IsDiffusionMode)
                PopulateSelectableFiles(fallback);
            else
                foreach (var f in fallback) ModelFiles.Add(f);

            // The error is shown only if the fallback also produced nothing, so a usable sibling
            // list hides the listing failure.
            if (ModelFiles.Count == 0 && SelectableFiles.Count == 0)
                ErrorMessage = $"Failed to load files: {DescribeException(ex)}";
        }
        finally
        {
            if (SelectedModel == value)
                IsLoadingFiles = false;
        }
    }

    /// <summary>
    /// In plain mode, picking a file enables download and warns when its size exceeds 90% of the
    /// memory the GC reports as available. For example, with 16 GB available the limit is 14.4 GB,
    /// so a 15 GB file warns and a 14 GB file does not. A size of 0 skips the check.
    /// </summary>
    partial void OnSelectedFileChanged(HfFileInfo? value)
    {
        if (IsDiffusionMode || IsOnnxMode)
            return; // HasSelectedFile in diffusion mode is managed via SelectableFiles; in ONNX mode via OnSelectedOnnxVariantChanged.
        HasSelectedFile = value is not null;
        WarningMessage = string.Empty; // Reset
        if (value is not null && value.Size > 0)
        {
            var availableMemory = System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // Warn if file is larger than 90% of available RAM
            if (value.Size > availableMemory * 0.9)
            {
                WarningMessage = $"This model ({FormatBytes(value.Size)}) may exceed your available RAM ({FormatBytes(availableMemory)}). It may fail to load or cause system instability.";
            }
        }
    }

    /// <summary>
    /// Keeps HasError and HasWarning in step with their messages, so setting a message to empty is
    /// enough to hide it.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => HasError = !string.IsNullOrEmpty(value);
    partial void OnWarningMessageChanged(string value) => HasWarning = !string.IsNullOrEmpty(value);

    partial void OnRequireToolCallingChanged(bool value)
    {
        // The IsOnnxMode hook also replaces this text, so whichever hook ran last decides the
        // subtitle.
        BrowserSubtitle = value
            ? "Showing models with tool-calling support"
            : "Search, browse, and install GGUF models";
    }

    /// <summary>
    /// Switching modes invalidates all results, since the search filter and file layout differ.
    /// Setting SelectedModel to null runs its hook, which clears the lists again and then returns
    /// early.
    /// </summary>
    partial void OnIsOnnxModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsGgufMode));

        SearchResults.Clear();
        ModelFiles.Clear();
        SelectableFiles.Clear();
        OnnxVariants.Clear();
        SelectedModel = null;
        SelectedFile = null;
        SelectedOnnxVariant = null;
        HasSelectedFile = false;
        ErrorMessage = string.Empty;
        WarningMessage = string.Empty;

        if (value)
        {
            // ONNX Runtime GenAI mode: no curated recommendations; search is fixed to ONNX models.
            RecommendedModels.Clear();
            // Leaving ONNX mode does not refill the recommendations; only SetRecommendations does
            // that.
            ShowRecommendations = false;
        }

        SearchFilter = value ? "onnx" : "gguf";
        BrowserSubtitle = value
            ? "Search, browse, and install ONNX Runtime GenAI models"
            : "Search, browse, and install GGUF models";

        // Re-run search (if query exists) using updated SearchFilter.
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            // The toolkit skips its hook when a value is unchanged, so the query is set to empty
            // and back. The empty step cancels any running search, and the second step starts a
            // new one with the new filter.
            var q = SearchQuery;
            SearchQuery = string.Empty;
            SearchQuery = q;
        }
    }

    partial void OnSelectedOnnxVariantChanged(HfOnnxVariant? value)
    {
        if (!IsOnnxMode)
            return;

        HasSelectedFile = value is not null;

        WarningMessage = string.Empty;
        if (value is not null && value.TotalSize > 0)
        {
            // Same 90% memory check as for single files, applied to the variant's summed size.
            var availableMemory = System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            if (value.TotalSize > availableMemory * 0.9)
            {
                WarningMessage =
                    $"This variant ({FormatBytes(value.TotalSize)}) may exceed your available RAM ({FormatBytes(availableMemory)}). It may fail to load or cause system instability.";
            }
        }
    }

    private async Task DetectOnnxVariantsAsync(string repoId)
    {
        // Lists every file with no extension filter. Each folder holding genai_config.json becomes
        // one variant made of the files directly in that folder. For example,
        // cpu/genai_config.json, cpu/model.onnx and cpu/model.onnx.data give one variant labelled
        // cpu with three files; files in subfolders of cpu are not counted.
        var allFiles = await _hfClient.GetRepoFilesAsync(repoId, Array.Empty<string>(), recursive: true);
        // Drops the result if another repo was picked while the listing loaded.
        if (SelectedModel?.Id != repoId) return;

        // We consider each directory containing a genai_config.json a "variant".
        var candidates = new List<HfOnnxVariant>();
        foreach (var cfgFile in allFiles.Where(f => Path.GetFileName(f.Path).Equals("genai_config.json", StringComparison.OrdinalIgnoreCase)))
        {
            // A config at the repo root yields an empty directory, which gets the label Default
            // (root).
            var dir = NormalizeDir(Path.GetDirectoryName(cfgFile.Path));
            var filesInDir = allFiles
                .Where(f => NormalizeDir(Path.GetDirectoryName(f.Path)) == dir)
                .ToList();

            var total = filesInDir.Sum(f => f.Size);
            var label = string.IsNullOrEmpty(dir) ? "Default (root)" : dir;

            candidates.Add(new HfOnnxVariant(dir, label, total, filesInDir.Count, filesInDir));
        }

        OnnxVariants.Clear();
        foreach (var v in candidates.OrderBy(v => v.Label, StringComparer.OrdinalIgnoreCase))
            OnnxVariants.Add(v);

        if (OnnxVariants.Count == 0)
        {
            ErrorMessage =
                "This repo does not contain any ONNX Runtime GenAI variants (no genai_config.json found). " +
                "Try a different repo.";
        }
        else if (OnnxVariants.Count == 1)
        {
            // A lone variant is selected at once, which runs its hook and enables download.
            SelectedOnnxVariant = OnnxVariants[0];
        }
    }

    private static string NormalizeDir(string? dir)
    {
        // Path.GetDirectoryName returns backslash-separated paths on Windows while repo paths use
        // forward slashes, so both sides are brought to forward slashes before comparing; null
        // becomes an empty string.
        if (string.IsNullOrEmpty(dir))
            return "";

        // Normalize separators for comparisons.
        return dir.Replace('\\', '/');
    }

    private void PopulateSelectableFiles(List<HfFileInfo> files)
    {
        SelectableFiles.Clear();

        // Checks every non-model component and only the largest Model file. For example, with
        // unet.safetensors at 5 GB, extra.safetensors at 2 GB and
        // vae/diffusion_pytorch_model.safetensors, only the 5 GB Model is checked, and the VAE
        // file is checked as a component.
        var typed = files.Select(f => new { File = f, Type = HfSelectableFile.DetectComponentType(f.Path, f.Size) }).ToList();

        // Auto-select the single largest model file (the diffusion model).
        // Other model files default to unchecked; non-model components default to checked.
        var largestModelFile = typed
            .Where(t => t.Type == "Model")
            .OrderByDescending(t => t.File.Size)
            .FirstOrDefault();

        foreach (var item in typed)
        {
            // == on anonymous objects compares references, which identifies the chosen item; on
            // equal sizes the first one listed wins.
            var autoSelect = item.Type != "Model" || item == largestModelFile;
            var sel = new HfSelectableFile(item.File, item.Type, autoSelect);
            // Each item reports its own checkbox changes back, so HasSelectedFile follows the
            // user's ticks.
            sel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(HfSelectableFile.IsSelected))
                    UpdateDiffusionSelection();
            };
            SelectableFiles.Add(sel);
        }

        // The constructor sets the backing field without raising a change, so the initial
        // selection is counted here once.
        UpdateDiffusionSelection();
    }

    [RelayCommand]
    private async Task DownloadAsync()
    {
        // The model and file are captured before any await, so changing the selection mid-download
        // does not change what is fetched or imported.
        var file = SelectedFile;
        var modelInfo = SelectedModel;
        if (modelInfo is null || file is null) return;

        var repoId = modelInfo.Id;
        var hfPath = file.Path;
        var destFilename = Path.GetFileName(hfPath);
        var destPath = Path.Combine(_fileService.ModelStoragePath, destFilename);

        // If file already exists, auto-rename instead of overwriting
        if (File.Exists(destPath))
        {
            var nameWithoutExt = Path.GetFileNameWithoutExtension(destFilename);
            var ext = Path.GetExtension(destFilename);
            // A 32-character hex GUID is appended, so a second model.gguf is saved under a new
            // suffixed name and the existing file is left as it is.
            var uniqueSuffix = Guid.NewGuid().ToString("N");
            destPath = Path.Combine(_fileService.ModelStoragePath, $"{nameWithoutExt}_{uniqueSuffix}{ext}");
        }

        IsDownloading = true;
        DownloadProgress = 0;
        DownloadStatusText = $"Downloading {destFilename}...";
        ErrorMessage = string.Empty;

        _downloadCts = new CancellationTokenSource();
        var ct = _downloadCts.Token;

        // Progress<T> posts reports to the context where it was created, here the UI thread, so
        // bound properties can be set directly. A value of 1.0 switches the text to the import
        // step.
        var progress = new Progress<double>(p =>
        {
            DownloadProgress = p;
            DownloadStatusText = p < 1.0
                ? $"Downloading {destFilename}... {p:P0}"
                : "Importing model...";
        });

        try
        {
            await _hfClient.DownloadFileAsync(repoId, hfPath, destPath, progress, ct);

            // With copyToAppDir set to false the import is asked to use the downloaded file where it is
            // rather than copy it.
            var importedModel = await _modelManager.ImportModelAsync(destPath, copyToAppDir: false, ct: ct);

            DownloadStatusText = "Downloaded: " + importedModel.Name;
            ModelDownloaded?.Invoke(importedModel);
        }
        catch (OperationCanceledException)
        {
            // Cancellation of either the download or the import ends up here.
            DownloadStatusText = "Download cancelled";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Download failed: " + DescribeException(ex);
            DownloadStatusText = string.Empty;
        }
        finally
        {
            IsDownloading = false;
            // Clearing the source after every outcome means a later CancelDownload finds nothing
            // to cancel.
            _downloadCts = null;
        }
    }

    [RelayCommand]
    private void CancelDownload()
    {
        _downloadCts?.Cancel();
    }

    [RelayCommand]
    private void Close()
    {
        Hide();
    }

    private static string FormatBytes(long bytes)
    {
        // Binary units with one decimal: 1536 gives 1.5 KB, and 5368709120 gives 5.0 GB.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
    }

    private static string DescribeException(Exception ex)
    {
        // Walks the exception and its inner exceptions, keeping each distinct non-blank trimmed
        // message in order, joined with an em dash. If none has text, the outer type name is used.
        // A wrapper that repeats its inner message shows that message once.
        var parts = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            var msg = cur.Message?.Trim();
            if (string.IsNullOrEmpty(msg)) continue;
            if (!seen.Add(msg)) continue;
            parts.Add(msg);
        }

        return parts.Count == 0 ? ex.GetType().Name : string.Join(" — ", parts);
    }
}
