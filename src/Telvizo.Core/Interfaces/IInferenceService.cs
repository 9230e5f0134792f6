/*
 * Declares a text-generation service contract: load or unload one model, stream reply text for a
 * message list and preset, make a conversation title, and raise model-load events. Its members
 * match IInferenceEngine apart from Kind and CanHandle.
 */
using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

public interface IInferenceService : IDisposable
{
    /// <summary>
    /// Output arrives as an async stream of string chunks, and the extra stop tokens are optional.
    /// </summary>
    IAsyncEnumerable<string> GenerateAsync(
        LocalModel model,
        IList<Message> messages,
        ModelPreset preset,
        IReadOnlyList<string>? additionalStopTokens = null,
        CancellationToken ct = default);

    Task LoadModelAsync(LocalModel model, CancellationToken ct = default);

    void UnloadModel();

    bool IsModelLoaded { get; }

    Guid? LoadedModelId { get; }

    Task<string> GenerateTitleAsync(
        LocalModel model,
        string userMessage,
        string assistantMessage,
        CancellationToken ct = default);

    event Action<string>? ModelLoadingStarted;
    event Action? ModelLoadingCompleted;
    event Action<string>? ModelLoadFailed;
}
