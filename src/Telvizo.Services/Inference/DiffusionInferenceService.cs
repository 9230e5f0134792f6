using System.Diagnostics;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using StableDiffusion.NET;
using HPPH.SkiaSharp;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Inference;

public class DiffusionInferenceService : IImageGenerationService, IVideoGenerationService
{
    private readonly ILogger<DiffusionInferenceService> _logger;
    private readonly Settings.UserSettingsService _settingsService;
    private string _imagesPath;
    private string _videosPath;

    private DiffusionModel? _model;
    // Held while a worker runs the native model, so an unload waits instead of freeing it mid-run.
    private readonly object _modelLock = new();
    private bool _disposed;

    public bool IsModelLoaded => _model is not null;
    public Guid? LoadedModelId { get; private set; }

    public event Action<string>? ModelLoadingStarted;
    public event Action? ModelLoadingCompleted;
    // Fires with a user-facing message when a LoadModelAsync fails. Raised from LoadModelAsync right before
    // it throws, so the UI can toast without re-catching;
    // subscribers should guard against reentrancy (multiple loads in flight = multiple events).
    public event Action<string>? ModelLoadFailed;

    public DiffusionInferenceService(
        ILogger<DiffusionInferenceService> logger,
        Settings.UserSettingsService settingsService,
        string imagesPath,
        string videosPath)
    {
        _logger = logger;
        _settingsService = settingsService;
        var fallbackBase = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Telvizo");
        _imagesPath = string.IsNullOrWhiteSpace(imagesPath) ? Path.Combine(fallbackBase, "images") : imagesPath;
        _videosPath = string.IsNullOrWhiteSpace(videosPath) ? Path.Combine(fallbackBase, "videos") : videosPath;
        Directory.CreateDirectory(_imagesPath);
        Directory.CreateDirectory(_videosPath);
    }

    public void UpdateImagesPath(string newPath)
    {
        _imagesPath = newPath;
        Directory.CreateDirectory(_imagesPath);
        _logger.LogInformation("Images path updated to: {Path}", newPath);
    }

    public void UpdateVideosPath(string newPath)
    {
        _videosPath = newPath;
        Directory.CreateDirectory(_videosPath);
        _logger.LogInformation("Videos path updated to: {Path}", newPath);
    }

    public Task LoadModelAsync(LocalModel model, CancellationToken ct = default)
    {
        // Asking again for the model that is already loaded is a no-op and fires no loading
        // events.
        if (LoadedModelId == model.Id && _model is not null)
            return Task.CompletedTask;

        // The previous model is unloaded before validation, so a failed load leaves nothing loaded
        // rather than keeping the old model.
        UnloadModel();

        _logger.LogInformation(
            "Loading diffusion model: {Name} from {Path}",
            model.Name,
            model.FilePath);

        ModelLoadingStarted?.Invoke(model.Alias ?? model.Name);

        // Validate file before attempting native load — GGUF is an LLM format, not a diffusion format
        var ext = Path.GetExtension(model.FilePath).ToLowerInvariant();
        // The extension check is case-insensitive because of the lowering above; other extensions
        // go on to the native loader.
        if (ext == ".gguf")
        {
            var msg = $"'{model.Name}' is a GGUF file (LLM chat model), not a diffusion model. " +
                      "Only .safetensors files can be used for image/video generation. " +
                      "Check that you configured the correct model under the Video/Image tab in Settings.";
            _logger.LogError("Diffusion model validation failed: {Message}", msg);
            // This path throws before the try block, so ModelLoadingCompleted does not fire for a
            // GGUF file, unlike other failures.
            ModelLoadFailed?.Invoke(msg);
            throw new InvalidOperationException(msg);
        }

        try
        {
            var modelParameter = ConfigureModelParameters(model);

            // StableDiffusion.cpp calls exit(1) on fatal errors (missing GGUF magic, unsupported arch, etc.)
            // which would kill the entire process. We validate file format upfront above, so the most
            // common exit(1) cases are already prevented.
            _model = new DiffusionModel(modelParameter);
            // LoadedModelId is set only after construction succeeds, so it never names a model
            // that failed to load.
            LoadedModelId = model.Id;

            _logger.LogInformation("Diffusion model loaded successfully: {Name}", model.Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var friendlyMessage = ex switch
            {
                FileNotFoundException fnf => $"Model file not found: '{fnf.FileName ?? model.FilePath}'. It may have been moved or deleted.",
                OutOfMemoryException => "Not enough memory to load this model. Try a smaller model or close other applications.",
                DllNotFoundException => "Failed to initialize StableDiffusion.cpp. Required native libraries may be missing.",
                _ => $"Failed to load diffusion model: {ex.Message}. If this is a multi-file model (SD3/Flux/Wan), configure component paths (T5-XXL, VAE) in Settings.",
            };

            _logger.LogError(ex, "Diffusion model load failed: {Message}", friendlyMessage);
            ModelLoadFailed?.Invoke(friendlyMessage);
            throw new InvalidOperationException(friendlyMessage, ex);
        }
        finally
        {
            // Fires on success and on every exception caught inside the try block, so the UI can
            // always end its loading state.
            ModelLoadingCompleted?.Invoke();
        }

        return Task.CompletedTask;
    }

    public async Task<ImageGenerationResult> GenerateImageAsync(
        string prompt,
        ImageGenerationParams parameters,
        IProgress<ImageGenerationProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (_model is null)
            throw new InvalidOperationException("No diffusion model loaded.");

        var sw = Stopwatch.StartNew();

        // A negative seed means random. The result is limited to the non-negative int range, so it
        // fits the long seed either way.
        long seed = parameters.Seed < 0
            ? Random.Shared.Next(0, int.MaxValue)
            : parameters.Seed;

        var genParam = ImageGenerationParameter.TextToImage(prompt)
            .WithSize(parameters.Width, parameters.Height)
            .WithCfg(parameters.CfgScale)
            .WithSampler(MapSampler(parameters.Sampler))
            .WithSteps(parameters.Steps)
            .WithSeed(seed);

        if (!string.IsNullOrWhiteSpace(parameters.NegativePrompt))
            genParam = genParam.WithNegativePrompt(parameters.NegativePrompt);

        // Progress is a static library event, so the handler must be removed in finally; otherwise
        // later runs would keep reporting to this progress sink. Concurrent generations would each
        // see the other's steps.
        EventHandler<StableDiffusionProgressEventArgs>? progressHandler = null;
        if (progress is not null)
        {
            progressHandler = (_, e) =>
            {
                progress.Report(new ImageGenerationProgress
                {
                    CurrentStep = e.Step,
                    TotalSteps = e.Steps,
                });
            };
            StableDiffusionCpp.Progress += progressHandler;
        }

        try
        {
            // The model is copied to a local so that an unload during generation does not change
            // which instance the worker uses.
            var model = _model;
            var image = await Task.Run(() =>
            {
                // Cancellation is only checked before native generation starts; once the call is
                // running it is not interrupted.
                ct.ThrowIfCancellationRequested();
                // A model unloaded before the lock was taken has been disposed and is not used.
                lock (_modelLock)
                    return model == _model
                        ? model.GenerateImage(genParam)
                        : throw new InvalidOperationException("No diffusion model loaded.");
            }, ct);

            if (image is null)
                throw new InvalidOperationException("Image generation returned null. The model may not support the requested parameters.");

            // A GUID file name avoids overwriting earlier outputs in the shared images folder.
            var outputId = $"{Guid.NewGuid()}.png";
            var filePath = Path.Combine(_imagesPath, outputId);

            var pngData = image.ToPng();
            await File.WriteAllBytesAsync(filePath, pngData, ct);

            sw.Stop();

            var actualSeed = genParam.Seed;

            _logger.LogInformation(
                "Image generated: {Path} ({Width}x{Height}, {Steps} steps, {Time:F1}s)",
                filePath,
                parameters.Width,
                parameters.Height,
                parameters.Steps,
                sw.Elapsed.TotalSeconds);

            return new ImageGenerationResult
            {
                ImagePath = filePath,
                Seed = actualSeed,
                GenerationTimeSeconds = sw.Elapsed.TotalSeconds,
            };
        }
        finally
        {
            if (progressHandler is not null)
                StableDiffusionCpp.Progress -= progressHandler;
        }
    }

    public async Task<VideoGenerationResult> GenerateVideoAsync(
        string prompt,
        VideoGenerationParams parameters,
        IProgress<ImageGenerationProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (_model is null)
            throw new InvalidOperationException("No diffusion model loaded.");

        var sw = Stopwatch.StartNew();

        long seed = parameters.Seed < 0
            ? Random.Shared.Next(0, int.MaxValue)
            : parameters.Seed;

        // Wan 2.2 uses a two-stage MoE: high-noise model handles early denoising from pure noise,
        // low-noise model handles refinement. Pass the same num_inference_steps to both stages —
        // the library internally distributes steps based on timestep boundaries.
        var genParam = VideoGenerationParameter.TextToVideo(prompt)
            .WithSize(parameters.Width, parameters.Height)
            .WithCfg(parameters.CfgScale)
            .WithSampler(MapSampler(parameters.Sampler))
            .WithSteps(parameters.Steps)
            .WithSeed(seed)
            .WithFrameCount(parameters.FrameCount);

        if (!string.IsNullOrWhiteSpace(parameters.NegativePrompt))
            genParam = genParam.WithNegativePrompt(parameters.NegativePrompt);

        // High-noise model must get the same steps as low-noise — library expects both set
        if (genParam.HighNoiseSampleParameter.SampleSteps <= 0)
            genParam.HighNoiseSampleParameter.SampleSteps = parameters.Steps;

        _logger.LogInformation(
            "Video generation params: {W}x{H}, Steps={Steps}, CFG={Cfg}, Seed={Seed}, Frames={Frames}",
            parameters.Width, parameters.Height, parameters.Steps, parameters.CfgScale, seed, parameters.FrameCount);

        EventHandler<StableDiffusionProgressEventArgs>? progressHandler = null;
        if (progress is not null)
        {
            progressHandler = (_, e) =>
            {
                progress.Report(new ImageGenerationProgress
                {
                    CurrentStep = e.Step,
                    TotalSteps = e.Steps,
                });
            };
            StableDiffusionCpp.Progress += progressHandler;
        }

        try
        {
            var frameDir = Path.Combine(_videosPath, Guid.NewGuid().ToString());
            // Each video gets its own GUID folder of numbered frames; the folder is created before
            // generation, so a failure can leave it empty or partly filled.
            Directory.CreateDirectory(frameDir);

            var model = _model;
            var frames = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                // A model unloaded before the lock was taken has been disposed and is not used.
                lock (_modelLock)
                    return model == _model
                        ? model.GenerateVideo(genParam)
                        : throw new InvalidOperationException("No diffusion model loaded.");
            }, ct);

            if (frames is null || frames.Length == 0)
                throw new InvalidOperationException("Video generation returned no frames. The model may not support video generation.");

            for (int i = 0; i < frames.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                // D3 pads the index to three digits (frame_007.png) so frames sort in order by
                // name up to 1000 frames.
                var framePath = Path.Combine(frameDir, $"frame_{i:D3}.png");
                var pngData = frames[i].ToPng();
                await File.WriteAllBytesAsync(framePath, pngData, ct);
            }

            sw.Stop();

            var actualSeed = genParam.Seed;

            _logger.LogInformation(
                "Video generated: {Dir} ({FrameCount} frames, {Width}x{Height}, {Steps} steps, {Time:F1}s)",
                frameDir,
                frames.Length,
                parameters.Width,
                parameters.Height,
                parameters.Steps,
                sw.Elapsed.TotalSeconds);

            return new VideoGenerationResult
            {
                FrameDirectory = frameDir,
                FrameCount = frames.Length,
                Seed = actualSeed,
                GenerationTimeSeconds = sw.Elapsed.TotalSeconds,
            };
        }
        finally
        {
            if (progressHandler is not null)
                StableDiffusionCpp.Progress -= progressHandler;
        }
    }

    private DiffusionModelParameter ConfigureModelParameters(LocalModel model)
    {
        var parameter = DiffusionModelParameter.Create();

        // Half the logical cores, with at least one; for example 16 gives 8 and 1 gives 1.
        parameter.ThreadCount = Math.Max(1, Environment.ProcessorCount / 2);
        parameter.FlashAttention = true;
        parameter.VaeDecodeOnly = true;  // text-to-image only — no VAE encoder misconfiguration warnings

        var userSettings = _settingsService.Current;
        parameter.KeepClipOnCPU = userSettings.KeepClipOnCpu;
        parameter.KeepVaeOnCPU = userSettings.KeepVaeOnCpu;
        parameter.VaeTiling = userSettings.VaeTiling;

        // SDXL models need ForceSdxlVaeConvScale to prevent black VAE decode
        var fileNameLower = Path.GetFileName(model.FilePath).ToLowerInvariant();
        // SDXL is detected only from the file name, so a renamed SDXL file will not get the VAE
        // fix.
        if (fileNameLower.Contains("sdxl") || fileNameLower.Contains("sd_xl"))
        {
            parameter.ForceSdxlVaeConvScale = true;
            _logger.LogInformation("SDXL model detected — enabling ForceSdxlVaeConvScale (FP16 VAE fix)");
        }

        // Wan/Wan2.2 models require specific tuning for quality and stability:
        //   - FlowShift should match the model's training schedule (Wan uses 3.0).
        //   - OffloadParamsToCPU moves parameters to RAM during forward passes, which is
        //     critical for 14B models where weights + latents barely fit in 16GB VRAM.
        //   - FreeParamsImmediately reclaims memory after each module runs.
        if (IsWanModel(fileNameLower))
        {
            parameter.FlowShift = 3.0f;
            parameter.OffloadParamsToCPU = true;
            parameter.FreeParamsImmediately = true;
            _logger.LogInformation("Wan model detected — setting FlowShift=3.0, enabling CPU offload");
        }

        var clipLPath = model.ClipLPath;
        var clipGPath = model.ClipGPath;
        var t5xxlPath = model.T5xxlPath;
        var vaePath = model.VaePath;

        // SDXL models use CLIP-L + CLIP-G (no T5-XXL). If the scanner misdetected a ~4.9GB
        // T5-XXL encoder in an SDXL model, reassign the large file to CLIP-G.
        if (!string.IsNullOrEmpty(t5xxlPath) && string.IsNullOrEmpty(clipGPath) && File.Exists(t5xxlPath))
        {
            var fileSize = new FileInfo(t5xxlPath).Length;
            // The threshold is 4 GiB, which is 4,294,967,296 bytes; for example a 1.4 GiB file
            // listed as T5-XXL is moved to CLIP-G.
            if (fileSize < 4L * 1024 * 1024 * 1024) // < 4 GB — not a real T5-XXL
            {
                _logger.LogWarning(
                    "T5-XXL path ({Path}, {Size:F1} GB) is too small — reassigning to CLIP-G (SDXL model)",
                    t5xxlPath, fileSize / (1024.0 * 1024.0 * 1024.0));
                clipGPath = t5xxlPath;
                t5xxlPath = null;
            }
        }

        // Only text-encoder paths decide this; a VAE path alone does not switch to multi-file
        // mode.
        var hasSeparateComponents = !string.IsNullOrEmpty(clipLPath) || !string.IsNullOrEmpty(clipGPath) || !string.IsNullOrEmpty(t5xxlPath);

        // Component paths are used only when the file name also looks UNet-only; for a full
        // checkpoint they are ignored, apart from the VAE.
        if (hasSeparateComponents && IsUnetOnlyModel(model.FilePath))
        {
            parameter.DiffusionModelPath = model.FilePath;

            if (!string.IsNullOrEmpty(clipLPath))
                parameter.ClipLPath = clipLPath;
            if (!string.IsNullOrEmpty(clipGPath))
                parameter.ClipGPath = clipGPath;
            if (!string.IsNullOrEmpty(t5xxlPath))
                parameter.T5xxlPath = t5xxlPath;
            if (!string.IsNullOrEmpty(vaePath))
                parameter.VaePath = vaePath;

            _logger.LogInformation(
                "Loading in multi-file mode: ClipL={ClipL}, ClipG={ClipG}, T5xxl={T5xxl}, Vae={Vae}",
                clipLPath ?? "(none)", clipGPath ?? "(none)", t5xxlPath ?? "(none)", vaePath ?? "(none)");
        }
        else
        {
            parameter.ModelPath = model.FilePath;

            if (!string.IsNullOrEmpty(vaePath))
                parameter.VaePath = vaePath;

            if (hasSeparateComponents)
                _logger.LogInformation("Loading in single-file mode (complete checkpoint, ignoring component paths): {Path}", model.FilePath);
            else
                _logger.LogInformation("Loading in single-file mode: {Path}", model.FilePath);
        }

        return parameter;
    }

    /// <summary>
    /// Detects UNet-only model files that need CLIP/T5/VAE companions loaded separately.
    /// </summary>
    private static bool IsUnetOnlyModel(string filePath)
    {
        // The match is on substrings, so names that happen to contain "dit" or "transformer" are
        // also treated as UNet-only.
        var fileName = Path.GetFileName(filePath).ToLowerInvariant();

        // Explicit UNet patterns
        if (fileName.Contains("unet") || fileName.Contains("u-net") || fileName.Contains("transformer")
            || fileName.Contains("dit") || fileName.Contains("mmdit") || fileName.Contains("diffusion_model"))
            return true;

        // Architecture-based detection: models WITHOUT embedded CLIP/T5/VAE
        if (fileName.Contains("flux"))
            return true;

        // SD3 base models (not -incl_clips variant)
        if (fileName.Contains("sd3") && !fileName.Contains("incl_clips"))
            return true;

        // Wan video models (diffusion_models/Wan2.x/, vae/, google/umt5-* layout from Comfy-Org/Wan_2.x_*_ComfyUI)
        if (IsWanModel(fileName))
            return true;

        // HuggingFace-style single UNet file (in diffusion_models/ or unet/ directory)
        if (fileName.StartsWith("diffusion_pytorch_model"))
            return true;

        return false;
    }

    /// <summary>
    /// Detects Wan (video-diffusion) model files from their filename. Wan 2.1 and Wan 2.2 checkpoints
    /// distributed by Comfy-Org use the naming convention "wan2.1_t2v_*" / "wan2.2_t2v_*".
    /// </summary>
    private static bool IsWanModel(string fileNameLower)
    {
        // Match both dotted and underscored naming: "wan2.1", "wan2_1", "wan_2.1", "wan_2_1", "wan2.2", ...
        return fileNameLower.Contains("wan2") || fileNameLower.Contains("wan_2");
    }

    /// <summary>
    /// Any sampler not listed here falls back to the library default instead of throwing.
    /// </summary>
    private static Sampler MapSampler(DiffusionSampler sampler) => sampler switch
    {
        DiffusionSampler.EulerA => Sampler.EulerA,
        DiffusionSampler.Euler => Sampler.Euler,
        DiffusionSampler.Heun => Sampler.Heun,
        DiffusionSampler.DPM2 => Sampler.Dpm2,
        DiffusionSampler.DPMPlusPlus2sA => Sampler.DpmPlusPlus2sA,
        DiffusionSampler.DPMPlusPlus2m => Sampler.DpmPlusPlus2m,
        DiffusionSampler.DPMPlusPlus2mv2 => Sampler.DpmPlusPlus2mV2,
        DiffusionSampler.LCM => Sampler.Lcm,
        _ => Sampler.Default,
    };

    public void UnloadModel()
    {
        if (_model is not null)
        {
            _logger.LogInformation("Unloading diffusion model");
            // Waits for a running generation, which holds the lock while it uses the model.
            lock (_modelLock)
            {
                _model.Dispose();
                _model = null;
            }
        }

        // Reset even when nothing was loaded, so LoadedModelId is null whenever _model is null.
        LoadedModelId = default;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        UnloadModel();
        GC.SuppressFinalize(this);
    }
}
