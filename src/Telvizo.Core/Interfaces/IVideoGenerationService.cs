using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// Service for generating short video clips. Implementations load a local multi-file
/// text-to-video model (HunyuanVideo or WAN 2.2 T2V) and produce a video saved under
/// <see cref="Models.UserSettings.VideosPath"/>. Lives alongside
/// <see cref="IImageGenerationService"/> rather than extending it, because the output is a video file
/// (not a PNG) and may one day run on its own service/process like the image renderer.
/// </summary>
public interface IVideoGenerationService : IDisposable
{
    /// <summary>Loads a text-to-video model's components for generation.</summary>
    Task LoadModelAsync(LocalModel model, CancellationToken ct = default);

    /// <summary>Unloads the currently loaded video model.</summary>
    void UnloadModel();

    /// <summary>Whether a video model is currently loaded.</summary>
    bool IsModelLoaded { get; }

    /// <summary>The ID of the currently loaded video model, or null.</summary>
    Guid? LoadedModelId { get; }

    /// <summary>Generates a video from the prompt and parameters, saved to the Generated Videos folder.</summary>
    Task<VideoGenerationResult> GenerateVideoAsync(
        string prompt,
        VideoGenerationParams parameters,
        IProgress<ImageGenerationProgress>? progress = null,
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
