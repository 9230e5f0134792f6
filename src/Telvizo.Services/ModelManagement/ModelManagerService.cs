/*
 * Registers, looks up and edits model records and their presets, storing every change through the
 * model repository. Imports take one of two paths: a directory holding genai_config.json becomes
 * an ONNX GenAI row, and any other existing path becomes a single-file row whose metadata, when
 * readable, fills quantization, parameter count, context sizes and prompt format. Remote models
 * skip the filesystem and get a synthetic path instead. Most update methods read the row, change
 * one field and write it back, doing nothing when the id is unknown. A separate backfill pass
 * fills missing maximum context sizes from files on disk.
 */
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.FileSystem;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.ModelManagement;

public class ModelManagerService : IModelManager
{
    private readonly IModelRepository _repository;
    private readonly ModelFileService _fileService;
    private readonly GgufMetadataReader _metadataReader;
    private readonly ILogger<ModelManagerService> _logger;

    public ModelManagerService(
        IModelRepository repository,
        ModelFileService fileService,
        GgufMetadataReader metadataReader,
        ILogger<ModelManagerService> logger)
    {
        _repository = repository;
        _fileService = fileService;
        _metadataReader = metadataReader;
        _logger = logger;
    }

    public async Task<LocalModel> ImportModelAsync(string filePath, bool copyToAppDir = false, CancellationToken ct = default)
    {
        // Only a directory that contains genai_config.json counts as a directory model; any other
        // directory goes on to the file check below.
        var isDirectoryModel = _fileService.DirectoryExists(filePath) &&
                               File.Exists(Path.Combine(filePath, "genai_config.json"));
        // Nothing is written to the repository when the path is missing, because the exception is
        // thrown before either import path runs.
        if (!isDirectoryModel && !_fileService.FileExists(filePath))
        {
            throw new FileNotFoundException("Model file not found.", filePath);
        }

        LocalModel model;
        if (isDirectoryModel)
        {
            model = await ImportOnnxDirectoryAsync(filePath, ct);
        }
        else
        {
            model = await ImportSingleFileModelAsync(filePath, copyToAppDir, ct);
        }

        return model;
    }

    private async Task<LocalModel> ImportSingleFileModelAsync(string filePath, bool copyToAppDir, CancellationToken ct)
    {
        // Without copying, the row points at the user's original file, so moving or deleting that
        // file later breaks the row.
        var finalPath = filePath;
        if (copyToAppDir)
        {
            _logger.LogInformation("Copying model to app storage: {Path}", filePath);
            finalPath = await _fileService.CopyModelToStorageAsync(filePath, ct);
        }

        // File exists and is GGUF ⇒ the engine is predetermined, no user decision.
        var isGguf = filePath.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase);

        // Name and the GGUF check use the path as given, while size and metadata are read from
        // finalPath, which is the copy when copyToAppDir is true.
        var model = new LocalModel
        {
            Name = _fileService.GetModelName(filePath),
            FilePath = finalPath,
            SizeBytes = _fileService.GetFileSize(finalPath),
            EngineKind = isGguf ? InferenceEngineKind.Llama : null,
            CreatedAt = DateTime.UtcNow,
        };

        // A metadata failure only logs a warning; the row is still saved with whatever the
        // initializer set.
        try
        {
            var metadata = _metadataReader.ReadMetadata(finalPath);
            // When the reader returns null, no metadata fields are filled and the prompt format
            // stays unset.
            if (metadata != null)
            {
                if (!string.IsNullOrEmpty(metadata.QuantType))
                {
                    model.QuantType = metadata.QuantType;
                }

                if (!string.IsNullOrEmpty(metadata.EstimatedParameters))
                {
                    model.Parameters = metadata.EstimatedParameters;
                }

                if (metadata.ContextLength.HasValue)
                {
                    // MaxContextSize mirrors the model's trained value; ContextSize is capped at 8192.
                    model.MaxContextSize = metadata.ContextLength.Value;
                    // For example, a trained length of 32768 gives MaxContextSize 32768 and
                    // ContextSize 8192, while 4096 gives 4096 for both.
                    model.ContextSize = Math.Min(metadata.ContextLength.Value, 8192);
                }

                model.PromptFormat = Services.Inference.PromptTemplateRegistry.DetectFormat(metadata);

                _logger.LogInformation("Auto-detected prompt format: {Format} for {Name}",
                    model.PromptFormat, model.Name);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read GGUF metadata, continuing without auto-fill");
        }

        // The row is added only after metadata handling, so the auto-filled fields are stored in
        // the same insert.
        await _repository.AddModelAsync(model, ct);
        _logger.LogInformation("Model imported: {Name} ({Size} bytes, Quant={Quant}, Params={Params})",
            model.Name, model.SizeBytes, model.QuantType, model.Parameters);

        return model;
    }

    private async Task<LocalModel> ImportOnnxDirectoryAsync(string directoryPath, CancellationToken ct)
    {
        // The size comes from the whole directory, and the engine is fixed to OnnxGenAi with no
        // metadata read.
        var model = new LocalModel
        {
            Name = new DirectoryInfo(directoryPath).Name,
            FilePath = directoryPath,
            SizeBytes = _fileService.GetDirectorySize(directoryPath),
            EngineKind = InferenceEngineKind.OnnxGenAi,
            CreatedAt = DateTime.UtcNow,
        };

        await _repository.AddModelAsync(model, ct);
        _logger.LogInformation("ONNX model imported: {Name} ({Size} bytes) from {Path}",
            model.Name, model.SizeBytes, directoryPath);

        return model;
    }

    public async Task<IReadOnlyList<LocalModel>> GetModelsAsync(CancellationToken ct = default)
    {
        return await _repository.GetModelsAsync(ct);
    }

    public async Task<LocalModel?> GetModelAsync(Guid id, CancellationToken ct = default)
    {
        return await _repository.GetModelAsync(id, ct);
    }

    public async Task DeleteModelAsync(Guid id, bool deleteFile = false, CancellationToken ct = default)
    {
        // An unknown id returns quietly, so deleting twice does not throw.
        var model = await _repository.GetModelAsync(id, ct);
        if (model == null)
        {
            return;
        }

        // The file is removed before the row, so a failure while deleting the file leaves the row
        // in place.
        if (deleteFile)
        {
            _fileService.DeleteFile(model.FilePath);
        }

        await _repository.DeleteModelAsync(id, ct);
        _logger.LogInformation("Model deleted: {Name}", model.Name);
    }

    public async Task<ModelPreset> GetOrCreatePresetAsync(Guid modelId, CancellationToken ct = default)
    {
        // At most one preset is created here; an existing one is returned unchanged.
        var preset = await _repository.GetPresetAsync(modelId, ct);
        if (preset != null)
        {
            return preset;
        }

        preset = new ModelPreset
        {
            ModelId = modelId,
            Name = "Default",
        };

        // The caller receives the object AddPresetAsync returns rather than the local instance.
        return await _repository.AddPresetAsync(preset, ct);
    }

    public async Task UpdatePresetAsync(ModelPreset preset, CancellationToken ct = default)
    {
        await _repository.UpdatePresetAsync(preset, ct);
        _logger.LogInformation("Preset updated: {Name}", preset.Name);
    }

    public async Task UpdateModelAliasAsync(Guid modelId, string? alias, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        // This and the update methods below share one pattern: an unknown id is ignored without
        // logging, and a found row is saved whole after one field changes.
        if (model == null) return;

        model.Alias = alias;
        await _repository.UpdateModelAsync(model, ct);
        _logger.LogInformation("Model alias updated: {Name} -> {Alias}", model.Name, alias);
    }
    public async Task UpdateModelFormatAsync(Guid modelId, PromptFormat? format, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        if (model == null) return;

        model.PromptFormat = format;
        await _repository.UpdateModelAsync(model, ct);
        _logger.LogInformation("Model prompt format updated: {Name} -> {Format}", model.Name, format);
    }

    public async Task UpdateModelPurposeAsync(Guid modelId, ModelPurpose purpose, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        if (model == null) return;

        model.ModelPurpose = purpose;
        await _repository.UpdateModelAsync(model, ct);
        _logger.LogInformation("Model purpose updated: {Name} -> {Purpose}", model.Name, purpose);
    }

    public async Task UpdateModelLastUsedAsync(Guid modelId, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        if (model == null) return;

        model.LastUsed = DateTime.UtcNow;
        await _repository.UpdateModelAsync(model, ct);
    }

    public async Task UpdateModelComponentsAsync(Guid modelId, string? clipLPath, string? clipGPath, string? t5xxlPath, string? vaePath, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        if (model == null) return;

        // All four component paths are overwritten together, so passing null for one clears it.
        model.ClipLPath = clipLPath;
        model.ClipGPath = clipGPath;
        model.T5xxlPath = t5xxlPath;
        model.VaePath = vaePath;
        await _repository.UpdateModelAsync(model, ct);
        _logger.LogInformation("Model components updated: {Name}", model.Name);
    }

    public async Task UpdateModelContextSizeAsync(Guid modelId, int contextSize, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        if (model == null) return;

        // The value is stored as given; the 8192 cap used at import is not applied here.
        model.ContextSize = contextSize;
        await _repository.UpdateModelAsync(model, ct);
        _logger.LogInformation("Model context size updated: {Name} -> {ContextSize}", model.Name, contextSize);
    }

    public async Task UpdateModelFilePathAsync(Guid modelId, string filePath, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        if (model == null) return;

        model.FilePath = filePath;
        await _repository.UpdateModelAsync(model, ct);
        _logger.LogInformation("Model file path updated: {Name} -> {Path}", model.Name, filePath);
    }

    public async Task UpdateModelEngineKindAsync(Guid modelId, InferenceEngineKind? engineKind, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        if (model == null) return;

        model.EngineKind = engineKind;
        await _repository.UpdateModelAsync(model, ct);
        // A null engine kind is logged as "auto".
        _logger.LogInformation("Model engine kind updated: {Name} -> {Engine}", model.Name, engineKind?.ToString() ?? "auto");
    }

    public async Task UpdateModelEngineConfigAsync(Guid modelId, string? engineConfigJson, CancellationToken ct = default)
    {
        var model = await _repository.GetModelAsync(modelId, ct);
        if (model == null) return;

        model.EngineConfigJson = engineConfigJson;
        await _repository.UpdateModelAsync(model, ct);
        _logger.LogInformation("Model engine config updated: {Name}", model.Name);
    }

    /// <summary>
    /// A remote model has no filesystem footprint, so we skip the file copy + GGUF metadata path
    /// that ImportModelAsync runs. The synthetic FilePath is a one-line tag identifying the engine.
    /// </summary>
    public async Task<LocalModel> CreateRemoteModelAsync(string displayName, InferenceEngineKind engineKind, string engineConfigJson, ModelPurpose purpose, CancellationToken ct = default)
    {
        var model = new LocalModel
        {
            Name = displayName,
            FilePath = engineKind.ToString().ToLowerInvariant() + "://(remote)",
            SizeBytes = 0,
            EngineKind = engineKind,
            EngineConfigJson = engineConfigJson,
            ModelPurpose = purpose,
            CreatedAt = DateTime.UtcNow,
        };

        await _repository.AddModelAsync(model, ct);
        _logger.LogInformation("Remote model registered: {Name} ({Engine})", model.Name, engineKind);

        return model;
    }

    /// <summary>
    /// Best-effort fill of MaxContextSize for models that don't have one yet — only opens
    /// local .gguf files whose metadata reads cleanly; never touches rows that already have a value.
    /// </summary>
    public async Task BackfillMaxContextSizeAsync(CancellationToken ct = default)
    {
        // Rows are read once up front, and each qualifying row is then saved on its own as it is
        // filled.
        var models = await _repository.GetModelsAsync(ct);
        var updated = 0;

        foreach (var model in models)
        {
            // Cancellation stops the loop without throwing, and rows already saved stay updated.
            if (ct.IsCancellationRequested) break;
            // Rows that already hold a value are never read again, which keeps repeated runs
            // cheap.
            if (model.MaxContextSize != null) continue;
            // Image-gen / video-gen rows aren't tokenized and have no GGUF context field.
            if (model.ModelPurpose is ModelPurpose.Image or ModelPurpose.Video) continue;
            // Only rows for the local llama engine (or without an engine) have an on-disk GGUF to read.
            if (model.EngineKind is not null and not InferenceEngineKind.Llama) continue;
            // Remote rows fail this check because their synthetic path names no real file, so they
            // are skipped here.
            if (!_fileService.FileExists(model.FilePath)) continue;

            try
            {
                var meta = _metadataReader.ReadMetadata(model.FilePath);
                // A missing, zero or negative context length leaves the row untouched; for
                // example, 0 is ignored while 8192 is saved.
                if (meta?.ContextLength is int ctxLen and > 0)
                {
                    model.MaxContextSize = ctxLen;
                    await _repository.UpdateModelAsync(model, ct);
                    updated++;
                }
            }
            catch (Exception ex)
            {
                // Read failures are logged only at debug level and the loop continues with the
                // next row.
                _logger.LogDebug(ex, "Backfill skipped for {Name}: metadata read failed", model.Name);
            }
        }

        // The summary is written only when at least one row changed.
        if (updated > 0)
            _logger.LogInformation("Backfilled MaxContextSize for {Count} model(s)", updated);
    }
}
