using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// Service for generating images using Stable Diffusion models.
/// </summary>
public interface IImageGenerationService : IDisposable
{
    /// <summary>
    /// Loads a Stable Diffusion model for image generation.
    /// </summary>
    /// <param name="model">The model to load.</param>
    /// <param name="ct">Optional cancellation token.</param>
    Task LoadModelAsync(LocalModel model, CancellationToken ct = default);

    /// <summary>
    /// Unloads the currently loaded model.
    /// </summary>
    void UnloadModel();

    /// <summary>
    /// Whether a model is currently loaded.
    /// </summary>
    bool IsModelLoaded { get; }

    /// <summary>
    /// The ID of the currently loaded model, or null if no model is loaded.
    /// </summary>
    Guid? LoadedModelId { get; }

    /// <summary>
    /// Generates an image based on the prompt and parameters.
    /// </summary>
    /// <param name="prompt">The text prompt describing the image to generate.</param>
    /// <param name="parameters">Generation parameters (steps, CFG scale, dimensions, etc.).</param>
    /// <param name="progress">Optional progress reporting.</param>
    /// <param name="ct">Optional cancellation token.</param>
    Task<ImageGenerationResult> GenerateImageAsync(
        string prompt,
        ImageGenerationParams parameters,
        IProgress<ImageGenerationProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Fires when a model load has begun.
    /// </summary>
    event Action<string>? ModelLoadingStarted;

    /// <summary>
    /// Fires when a model has finished loading.
    /// </summary>
    event Action? ModelLoadingCompleted;

    /// <summary>
    /// Fires when a model load fails.
    /// </summary>
    event Action<string>? ModelLoadFailed;
}
