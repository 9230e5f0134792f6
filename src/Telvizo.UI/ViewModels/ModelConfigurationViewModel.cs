/*
 * Holds the editable settings for one local model and writes them back through the model manager.
 * The constructor copies the identity, file and component fields from the model, reads a remote
 * engine's endpoint JSON, and builds the list of context sizes. LoadAsync must run next to fetch
 * the sampling preset, because SaveAsync does nothing until a preset is held. SaveAsync writes the
 * preset and then each identity field, calling the manager only where a value differs from the
 * model and updating the in-memory model to match. The browse and reset commands change only the
 * bound fields until a save.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Win32;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// ViewModel for per-model settings. Combines metadata display,
/// identity fields (Alias, Purpose, ContextSize) and inference parameters
/// (Temperature, TopP, TopK, MaxTokens, etc.).
/// </summary>
public partial class ModelConfigurationViewModel : ObservableObject
{
    private readonly IModelManager _modelManager;
    private readonly LocalModel _model;
    /// <summary>
    /// Set only by LoadAsync. While it is null, SaveAsync returns without writing anything,
    /// including the identity fields.
    /// </summary>
    private Telvizo.Core.Models.ModelPreset? _currentPreset;

    // Identity
    [ObservableProperty]
    private EngineKindOption _selectedEngineKindOption;

    [ObservableProperty]
    private ModelPurpose _selectedPurpose;

    [ObservableProperty]
    private int _contextSize;

    // Parameters (loaded from ModelPreset)
    [ObservableProperty]
    private float _temperature = 0.7f;

    [ObservableProperty]
    private float _topP = 0.9f;

    [ObservableProperty]
    private int _topK = 40;

    [ObservableProperty]
    private int _maxTokens = 2048;

    [ObservableProperty]
    private float _repeatPenalty = 1.1f;

    [ObservableProperty]
    private int _gpuLayerCount = -1;

    [ObservableProperty]
    private string _clipLPath = string.Empty;

    [ObservableProperty]
    private string _clipGPath = string.Empty;

    [ObservableProperty]
    private string _t5xxlPath = string.Empty;

    [ObservableProperty]
    private string _vaePath = string.Empty;

    [ObservableProperty]
    private string _remoteEndpointUrl = string.Empty;

    [ObservableProperty]
    private string _remoteModelName = string.Empty;

    [ObservableProperty]
    private string _remoteApiKey = string.Empty;

    [ObservableProperty]
    private string _filePath = string.Empty;

    [ObservableProperty]
    private string _alias = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    // --- Metadata (read-only from LocalModel) ---

    public string ModelName => _model.Name;

    /// <summary>
    /// Reads the model rather than the bound Alias field, so it shows the last saved alias and not
    /// an unsaved edit. It raises no change notification of its own.
    /// </summary>
    public string WindowTitle => $"Configure: {_model.Alias ?? _model.Name}";
    public long SizeBytes => _model.SizeBytes;
    public string QuantType => _model.QuantType;
    public string Parameters => _model.Parameters;

    // --- Model type detection ---

    public bool IsDiffusionModel => SelectedPurpose is ModelPurpose.Image or ModelPurpose.Video;
    /// <summary>
    /// Every purpose other than Image or Video counts as a language model. Both flags are raised
    /// again by OnSelectedPurposeChanged because they have no backing field.
    /// </summary>
    public bool IsLlmModel => !IsDiffusionModel;

    // --- Context Window Metadata ---

    public string TrainingContextDisplay =>
        _model.MaxContextSize is int max ? $"{max:N0} tokens" : "Unknown";

    /// <summary>
    /// Both this flag and TrainingContextDisplay depend only on the model, so they never change
    /// while the view model is alive.
    /// </summary>
    public bool HasTrainingContext => _model.MaxContextSize is not null;

    /// <summary>True when the configured engine is a hosted server (vLLM,
    /// ExLlamaV2, TensorRT-LLM, Ipiya).</summary>
    private static bool IsRemoteKind(InferenceEngineKind? kind) => kind is
        InferenceEngineKind.VLlm or InferenceEngineKind.ExLlamaV2 or
        InferenceEngineKind.TensorRtLlm or InferenceEngineKind.PelrenoAi;

    /// <summary>
    /// The "Auto-detect" option carries a null Value, which IsRemoteKind rejects, so auto-detect
    /// counts as file-backed.
    /// </summary>
    public bool IsRemoteEngine => IsRemoteKind(SelectedEngineKindOption.Value);

    public bool IsFileBackedEngine => !IsRemoteEngine;

    // --- Identity options ---

    public int[] ContextSizeOptions { get; }
    /// <summary>
    /// Used both at construction and by ResetToDefaults, and gives 2048 when the model stores no
    /// context size.
    /// </summary>
    private int DefaultContextSize => _model.ContextSize ?? 2048;

    /// <summary>
    /// Lists every ModelPurpose value in declaration order.
    /// </summary>
    public ModelPurpose[] AvailablePurposes { get; } = Enum.GetValues<ModelPurpose>();

    /// <summary>
    /// The first entry is the fallback the constructor picks when the model's engine kind matches
    /// no other option.
    /// </summary>
    public EngineKindOption[] EngineKindOptions { get; } =
    [
        new("Auto-detect", null),
        new("Llama (GGUF)", InferenceEngineKind.Llama),
        new("ONNX Runtime GenAI", InferenceEngineKind.OnnxGenAi),
        new("vLLM (remote)", InferenceEngineKind.VLlm),
        new("ExLlamaV2 (remote)", InferenceEngineKind.ExLlamaV2),
        new("TensorRT-LLM (remote)", InferenceEngineKind.TensorRtLlm),
        new("Ipiya AI (remote)", InferenceEngineKind.PelrenoAi),
    ];

    public ModelConfigurationViewModel(IModelManager modelManager, LocalModel model)
    {
        _modelManager = modelManager;
        _model = model;
        // Backing fields are assigned directly, so construction raises no property-changed events
        // and no partial change hooks.
        _filePath = model.FilePath;
        _alias = model.Alias ?? string.Empty;
        _selectedPurpose = model.ModelPurpose;
        _contextSize = DefaultContextSize;
        _clipLPath = model.ClipLPath ?? string.Empty;
        _clipGPath = model.ClipGPath ?? string.Empty;
        _t5xxlPath = model.T5xxlPath ?? string.Empty;
        _vaePath = model.VaePath ?? string.Empty;
        _selectedEngineKindOption = EngineKindOptions.FirstOrDefault(o => o.Value == model.EngineKind)
            ?? EngineKindOptions[0];

        // Remote settings are read only for remote kinds. Malformed JSON is swallowed by the catch
        // and leaves the remote fields empty. The keys must match the names SaveAsync serializes.
        if (IsRemoteKind(model.EngineKind) && !string.IsNullOrWhiteSpace(model.EngineConfigJson))
        {
            try
            {
                using var doc = JsonDocument.Parse(model.EngineConfigJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("base_url", out var url)) _remoteEndpointUrl = url.GetString() ?? string.Empty;
                if (root.TryGetProperty("model_name", out var name)) _remoteModelName = name.GetString() ?? string.Empty;
                if (root.TryGetProperty("api_key", out var key)) _remoteApiKey = key.GetString() ?? string.Empty;
            }
            catch (JsonException) { }
        }

        // SortedSet keeps the options ascending and drops duplicates. For example, with
        // MaxContextSize 40000 and ContextSize 3000, the list becomes 512, 1024, 2048, 3000, 4096,
        // 8192, 16384, 32768, 40000. With no training maximum, all four large sizes are added.
        var contextSizes = new SortedSet<int> { 512, 1024, 2048, 4096, 8192 };
        var maxTrainingContext = model.MaxContextSize ?? int.MaxValue;
        foreach (var ctx in new[] { 16384, 32768, 65536, 131072 })
            if (ctx <= maxTrainingContext) contextSizes.Add(ctx);
        if (model.MaxContextSize is { } maxCtx) contextSizes.Add(maxCtx);
        if (model.ContextSize is { } currentCtx) contextSizes.Add(currentCtx);
        ContextSizeOptions = contextSizes.ToArray();
    }

    /// <summary>
    /// The derived engine flags have no backing field, so this hook raises them to refresh the
    /// remote and file-path bindings.
    /// </summary>
    partial void OnSelectedEngineKindOptionChanged(EngineKindOption value)
    {
        OnPropertyChanged(nameof(IsRemoteEngine));
        OnPropertyChanged(nameof(IsFileBackedEngine));
    }

    partial void OnSelectedPurposeChanged(ModelPurpose value)
    {
        OnPropertyChanged(nameof(IsDiffusionModel));
        OnPropertyChanged(nameof(IsLlmModel));
    }

    /// <summary>
    /// Loads existing preset from DB (or creates defaults) and populates fields.
    /// Must be called after construction.
    /// </summary>
    public async Task LoadAsync()
    {
        // Only the five sampling values come from the preset. Context size and GPU layer count are
        // left as they are.
        var preset = await _modelManager.GetOrCreatePresetAsync(_model.Id);
        _currentPreset = preset;

        Temperature = preset.Temperature;
        TopP = preset.TopP;
        TopK = preset.TopK;
        MaxTokens = preset.MaxTokens;
        RepeatPenalty = preset.RepeatPenalty;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (_currentPreset is null) return;

        _currentPreset.Temperature = Temperature;
        _currentPreset.TopP = TopP;
        _currentPreset.TopK = TopK;
        _currentPreset.MaxTokens = MaxTokens;
        _currentPreset.RepeatPenalty = RepeatPenalty;

        // Save inference parameters
        await _modelManager.UpdatePresetAsync(_currentPreset);

        // Save file path (user can manually override)
        var newFilePath = FilePath.Trim();
        // A blank path keeps the stored one. The comparison uses the trimmed text, so surrounding
        // spaces alone do not trigger an update.
        if (!string.IsNullOrEmpty(newFilePath) && newFilePath != _model.FilePath)
        {
            await _modelManager.UpdateModelFilePathAsync(_model.Id, newFilePath);
            _model.FilePath = newFilePath;
        }

        // Save identity settings
        var alias = string.IsNullOrWhiteSpace(Alias) ? string.Empty : Alias.Trim();
        // The alias is written on every save, even when unchanged. A blank alias goes to the
        // manager as an empty string but is kept as null on the model, which sends WindowTitle
        // back to the name.
        await _modelManager.UpdateModelAliasAsync(_model.Id, alias);
        _model.Alias = string.IsNullOrWhiteSpace(alias) ? null : alias;

        if (_model.ModelPurpose != SelectedPurpose)
        {
            await _modelManager.UpdateModelPurposeAsync(_model.Id, SelectedPurpose);
            _model.ModelPurpose = SelectedPurpose;
        }

        if (_model.ContextSize != ContextSize)
        {
            await _modelManager.UpdateModelContextSizeAsync(_model.Id, ContextSize);
            _model.ContextSize = ContextSize;
        }

        // A null Value (auto-detect) is stored as null, so choosing auto-detect clears an explicit
        // engine kind.
        if (_model.EngineKind != SelectedEngineKindOption.Value)
        {
            await _modelManager.UpdateModelEngineKindAsync(_model.Id, SelectedEngineKindOption.Value);
            _model.EngineKind = SelectedEngineKindOption.Value;
        }

        // Runs only for a remote selection, so switching to a local engine leaves the stored
        // endpoint JSON untouched. A blank API key is serialized as null. The comparison is on the
        // raw text, so a formatting difference in the stored JSON also counts as a change.
        if (IsRemoteKind(SelectedEngineKindOption.Value))
        {
            var endpointJson = JsonSerializer.Serialize(new
            {
                base_url = RemoteEndpointUrl.Trim(),
                model_name = RemoteModelName.Trim(),
                api_key = string.IsNullOrWhiteSpace(RemoteApiKey) ? null : RemoteApiKey.Trim(),
            });
            if (_model.EngineConfigJson != endpointJson)
            {
                await _modelManager.UpdateModelEngineConfigAsync(_model.Id, endpointJson);
                _model.EngineConfigJson = endpointJson;
            }
        }

        // Checks the purpose selected now, so component paths are written only while Image or
        // Video is chosen. Blank entries become null on both the manager call and the model.
        if (IsDiffusionModel)
        {
            var newClipLPath = string.IsNullOrWhiteSpace(ClipLPath) ? null : ClipLPath.Trim();
            var newClipGPath = string.IsNullOrWhiteSpace(ClipGPath) ? null : ClipGPath.Trim();
            var newT5xxlPath = string.IsNullOrWhiteSpace(T5xxlPath) ? null : T5xxlPath.Trim();
            var newVaePath = string.IsNullOrWhiteSpace(VaePath) ? null : VaePath.Trim();

            await _modelManager.UpdateModelComponentsAsync(_model.Id, newClipLPath, newClipGPath, newT5xxlPath, newVaePath);
            _model.ClipLPath = newClipLPath;
            _model.ClipGPath = newClipGPath;
            _model.T5xxlPath = newT5xxlPath;
            _model.VaePath = newVaePath;
        }

        // Reached only if every awaited call returns. An exception from the manager leaves the
        // previous status text and any earlier writes in place.
        StatusText = "Settings saved";
    }

    [RelayCommand]
    private void BrowseFilePath()
    {
        // ONNX Runtime GenAI gets a folder picker. Every other choice, including auto-detect and
        // remote kinds, gets the GGUF file picker.
        if (SelectedEngineKindOption.Value == InferenceEngineKind.OnnxGenAi)
        {
            // ONNX Runtime GenAI points at a model folder, not a single file.
            var folderDialog = new OpenFolderDialog
            {
                Title = "Select ONNX model folder",
            };
            // FilePath is itself the folder here, unlike the file case, which starts from its
            // parent directory.
            if (Directory.Exists(FilePath))
                folderDialog.InitialDirectory = FilePath;
            if (folderDialog.ShowDialog() == true)
                FilePath = folderDialog.FolderName;
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Model File",
            Filter = "GGUF files (*.gguf)|*.gguf|All files (*.*)|*.*"
        };

        // Start at current directory if it exists
        var currentDir = Path.GetDirectoryName(FilePath);
        // GetDirectoryName yields null or empty for an empty path or a root, so the dialog then
        // keeps its own starting folder.
        if (!string.IsNullOrEmpty(currentDir) && Directory.Exists(currentDir))
        {
            dialog.InitialDirectory = currentDir;
        }

        if (dialog.ShowDialog() == true)
        {
            FilePath = dialog.FileName;
        }
    }

    [RelayCommand]
    private void ResetToDefaults()
    {
        // These values mirror the field initializers. Nothing is persisted, and the stored preset
        // stays unchanged until SaveAsync runs.
        Temperature = 0.7f;
        TopP = 0.9f;
        TopK = 40;
        MaxTokens = 2048;
        RepeatPenalty = 1.1f;
        ContextSize = DefaultContextSize;
        GpuLayerCount = -1;
        StatusText = "Reset to defaults";
    }
}
