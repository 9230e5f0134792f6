using Telvizo.Core.Enums;
using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// One text-inference backend (LLamaSharp, or a local OpenAI-compatible server). The chat pipeline talks
/// to this single seam rather than branching on engine kind at every call site. All backends
/// must be local/self-hosted — never a third-party cloud. Device selection lives inside each
/// backend: <c>LlamaSharpBackend</c> reads <c>CudaService.UseGpu</c> on model load; a future
/// <c>OpenAiCompatibleBackend</c> with a managed sidecar translates <c>model.GpuLayerCount</c> into its
/// launch flags at start.
/// </summary>
public interface IInferenceEngine : IDisposable
{
    /// <summary>Which backend this instance implements. Used by the factory to route by
    /// <c>LocalModel.EngineKind</c>.</summary>
    InferenceEngineKind Kind { get; }

    /// <summary>True when this backend can load the given model. The factory relies on this rather than
    /// hard-coding file-extension or EngineKind checks.</summary>
    bool CanHandle(LocalModel model);

    /// <summary>
    /// Loading a second model is expected to replace the first, since only one LoadedModelId is
    /// tracked.
    /// </summary>
    Task LoadModelAsync(LocalModel model, CancellationToken ct = default);
    /// <summary>
    /// Must leave IsModelLoaded false and LoadedModelId null.
    /// </summary>
    void UnloadModel();
    /// <summary>
    /// Stays false while a load is in flight; the loading events report that phase.
    /// </summary>
    bool IsModelLoaded { get; }
    Guid? LoadedModelId { get; }

    /// <summary>
    /// Streams text chunks as produced; cancelling ct stops the stream, and additionalStopTokens
    /// add to the preset's own stops.
    /// </summary>
    IAsyncEnumerable<string> GenerateAsync(
        LocalModel model,
        IList<Message> messages,
        ModelPreset preset,
        IReadOnlyList<string>? additionalStopTokens = null,
        CancellationToken ct = default);

    /// <summary>
    /// 3-8 word conversation title from the first exchange. Independent of <see cref="LoadModelAsync"/>;
    /// the backend spins its own short-lived runtime against the chat model's weights so the live
    /// conversation isn't disturbed.
    /// </summary>
    Task<string> GenerateTitleAsync(
        LocalModel model,
        string userMessage,
        string assistantMessage,
        CancellationToken ct = default);

    /// <summary>
    /// The string carries the model's display information for the status UI.
    /// </summary>
    event Action<string>? ModelLoadingStarted;
    event Action? ModelLoadingCompleted;
    /// <summary>
    /// The string carries the failure message; IsModelLoaded stays false afterwards.
    /// </summary>
    event Action<string>? ModelLoadFailed;
}
