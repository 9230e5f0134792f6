using Telvizo.Core.Models;
using Telvizo.Core.Enums;

namespace Telvizo.Core.Interfaces;

public interface IModelManager
{
    /// <summary>
    /// With copyToAppDir false the row points at the user's file, so moving that file orphans the
    /// model until relinked.
    /// </summary>
    Task<LocalModel> ImportModelAsync(string filePath, bool copyToAppDir = false, CancellationToken ct = default);
    Task<IReadOnlyList<LocalModel>> GetModelsAsync(CancellationToken ct = default);
    Task<LocalModel?> GetModelAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// With deleteFile false only the row goes; the weights stay on disk.
    /// </summary>
    Task DeleteModelAsync(Guid id, bool deleteFile = false, CancellationToken ct = default);
    /// <summary>
    /// Creates defaults on first call, so callers never see a model without a preset.
    /// </summary>
    Task<ModelPreset> GetOrCreatePresetAsync(Guid modelId, CancellationToken ct = default);
    Task UpdatePresetAsync(ModelPreset preset, CancellationToken ct = default);
    Task UpdateModelAliasAsync(Guid modelId, string? alias, CancellationToken ct = default);
    /// <summary>
    /// Null clears the override so the format is detected again.
    /// </summary>
    Task UpdateModelFormatAsync(Guid modelId, PromptFormat? format, CancellationToken ct = default);
    /// <summary>
    /// Purpose decides which service lists and loads the model, chat, image or video.
    /// </summary>
    Task UpdateModelPurposeAsync(Guid modelId, ModelPurpose purpose, CancellationToken ct = default);
    /// <summary>
    /// Sets the last-used time to now; used for recency ordering.
    /// </summary>
    Task UpdateModelLastUsedAsync(Guid modelId, CancellationToken ct = default);
    /// <summary>
    /// Null clears a component path; these paths belong to multi-file image and video models.
    /// </summary>
    Task UpdateModelComponentsAsync(Guid modelId, string? clipLPath, string? clipGPath, string? t5xxlPath, string? vaePath, CancellationToken ct = default);
    /// <summary>
    /// Persists the per-model context size used when loading LLamaSharp for this model. Called when
    /// the user changes the slider in chat / image-gen settings for a model currently in
    /// <see cref="ModelStatus.Loaded"/> state, so the next reload uses the new value.
    /// </summary>
    Task UpdateModelContextSizeAsync(Guid modelId, int contextSize, CancellationToken ct = default);
    /// <summary>
    /// Re-points a model row at a new local path. Used by orphan relinking — when the
    /// user picks a replacement file via OpenFileDialog, the existing row is updated in place so
    /// conversation history, presets, and tags survive instead of being orphaned behind a fresh
    /// <c>ImportModelAsync</c> row.
    /// </summary>
    Task UpdateModelFilePathAsync(Guid modelId, string filePath, CancellationToken ct = default);
    /// <summary>
    /// Sets (or clears when <c>null</c>) the persisted backend assignment for a model.
    /// On clear, the factory falls back to extension inference on the next load.
    /// </summary>
    Task UpdateModelEngineKindAsync(Guid modelId, InferenceEngineKind? engineKind, CancellationToken ct = default);
    /// <summary>
    /// Stores an opaque, backend-defined JSON config blob on the model. LlamaSharp leaves it
    /// null; <c>OpenAiCompatibleBackend</c> writes a <c>OaiCompatEngineConfig</c>-shaped blob holding the
    /// managed server command, env overrides, and the absolute weight path it treats as ephemeral.
    /// </summary>
    Task UpdateModelEngineConfigAsync(Guid modelId, string? engineConfigJson, CancellationToken ct = default);
    /// <summary>
    /// Registers a model the app doesn't hold a local file for (one served by a user-run server), with
    /// an empty <see cref="LocalModel.FilePath"/>. Paired with
    /// <c>ModelRoutingPolicy.IsRemoteHosted</c> (remote-hosted engine kinds, including the in-process
    /// but NA-absent open-weights family) in the model-list filter + UI, so model
    /// management can treat remote and local rows uniformly without local weights backing them.
    /// </summary>
    Task<LocalModel> CreateRemoteModelAsync(
        string displayName,
        InferenceEngineKind engineKind,
        string? engineConfigJson,
        ModelPurpose purpose,
        CancellationToken ct = default);
    /// <summary>
    /// One-time backfill: reads the GGUF training <c>context_length</c> for local models
    /// still carrying the fixed legacy 8192 default in <c>MaxContextSize</c>, and raises it to the
    /// model's actual training limit — so a model can only be loaded at or below its real capacity.
    /// Non-GGUF models are left untouched. Called once after login.
    /// </summary>
    Task BackfillMaxContextSizeAsync(CancellationToken ct = default);
}
