// Stand-in for StableDiffusion.NET (the stable-diffusion.cpp renderer), which is not served: only the
// members Telvizo calls. It runs no diffusion network; each image is a pattern computed from the
// prompt, seed, sampler and CFG, and Progress is raised once per sampling step.
using HPPH;

namespace StableDiffusion.NET;

/// <summary>Sampling methods, under the names the callers use.</summary>
public enum Sampler
{
    Default,
    Euler,
    EulerA,
    Heun,
    Dpm2,
    DpmPlusPlus2sA,
    DpmPlusPlus2m,
    DpmPlusPlus2mV2,
    Lcm
}

public sealed class StableDiffusionProgressEventArgs(int step, int steps) : EventArgs
{
    public int Step { get; } = step;
    public int Steps { get; } = steps;
}

public static class StableDiffusionCpp
{
    /// <summary>Raised once per sampling step of any running generation.</summary>
    public static event EventHandler<StableDiffusionProgressEventArgs>? Progress;

    /// <summary>The stand-in raises <see cref="Progress"/> itself, so there is no native callback to hook.</summary>
    public static void InitializeEvents() { }

    internal static void RaiseProgress(int step, int steps) => Progress?.Invoke(null, new(step, steps));
}

/// <summary>Which files to load and how; the stand-in reads only the model paths.</summary>
public class DiffusionModelParameter
{
    public static DiffusionModelParameter Create() => new();

    public int ThreadCount { get; set; }
    public bool FlashAttention { get; set; }
    public bool VaeDecodeOnly { get; set; }
    public bool KeepClipOnCPU { get; set; }
    public bool KeepVaeOnCPU { get; set; }
    public bool VaeTiling { get; set; }
    public bool ForceSdxlVaeConvScale { get; set; }
    public bool OffloadParamsToCPU { get; set; }
    public bool FreeParamsImmediately { get; set; }
    public float FlowShift { get; set; }
    public string ModelPath { get; set; } = string.Empty;
    public string DiffusionModelPath { get; set; } = string.Empty;
    public string ClipLPath { get; set; } = string.Empty;
    public string ClipGPath { get; set; } = string.Empty;
    public string T5xxlPath { get; set; } = string.Empty;
    public string VaePath { get; set; } = string.Empty;
}

/// <summary>Settings shared by image and video generation; each With method returns the same instance.</summary>
public abstract class GenerationParameter<T> where T : GenerationParameter<T>
{
    public string Prompt { get; protected init; } = string.Empty;
    public string NegativePrompt { get; private set; } = string.Empty;
    public int Width { get; private set; } = 512;
    public int Height { get; private set; } = 512;
    public float Cfg { get; private set; } = 7f;
    public Sampler Sampler { get; private set; }
    public int Steps { get; private set; } = 20;
    public long Seed { get; private set; }

    public T WithSize(int width, int height) { Width = width; Height = height; return (T)this; }
    public T WithCfg(float cfg) { Cfg = cfg; return (T)this; }
    public T WithSampler(Sampler sampler) { Sampler = sampler; return (T)this; }
    public T WithSteps(int steps) { Steps = steps; return (T)this; }
    public T WithSeed(long seed) { Seed = seed; return (T)this; }
    public T WithNegativePrompt(string negativePrompt) { NegativePrompt = negativePrompt; return (T)this; }
}

public sealed class ImageGenerationParameter : GenerationParameter<ImageGenerationParameter>
{
    public static ImageGenerationParameter TextToImage(string prompt) => new() { Prompt = prompt };
}

public sealed class VideoGenerationParameter : GenerationParameter<VideoGenerationParameter>
{
    public static VideoGenerationParameter TextToVideo(string prompt) => new() { Prompt = prompt };

    public int FrameCount { get; private set; } = 1;

    /// <summary>The high-noise stage's settings; SampleSteps -1 means not set.</summary>
    public SampleParameter HighNoiseSampleParameter { get; } = new();

    public VideoGenerationParameter WithFrameCount(int frameCount) { FrameCount = frameCount; return this; }
}

public sealed class SampleParameter
{
    public int SampleSteps { get; set; } = -1;
}

/// <summary>A loaded model; construction fails when its model file is missing.</summary>
public sealed class DiffusionModel : IDisposable
{
    public DiffusionModel(DiffusionModelParameter parameter)
    {
        var path = string.IsNullOrEmpty(parameter.DiffusionModelPath) ? parameter.ModelPath : parameter.DiffusionModelPath;
        if (!File.Exists(path))
            throw new FileNotFoundException("Model file not found.", path);
    }

    public Image? GenerateImage(ImageGenerationParameter parameter)
    {
        Sample(parameter.Steps);
        return Render(parameter, Key(parameter), 0);
    }

    public Image[] GenerateVideo(VideoGenerationParameter parameter)
    {
        Sample(parameter.Steps);
        var key = Key(parameter);
        return Enumerable.Range(0, parameter.FrameCount).Select(f => Render(parameter, key, f)).ToArray();
    }

    public void Dispose() { }

    private static void Sample(int steps)
    {
        for (var step = 1; step <= steps; step++)
            StableDiffusionCpp.RaiseProgress(step, steps);
    }

    /// <summary>FNV-1a over everything that shapes the picture, so equal inputs give equal images.</summary>
    private static ulong Key<T>(GenerationParameter<T> p) where T : GenerationParameter<T>
    {
        var hash = 14695981039346656037UL;
        foreach (var c in $"{p.Prompt}|{p.NegativePrompt}|{p.Seed}|{p.Sampler}|{p.Cfg}")
            hash = (hash ^ c) * 1099511628211UL;
        return hash;
    }

    /// <summary>Diagonal colour bands whose hues and slopes come from the key, shifted by frame.</summary>
    private static Image Render<T>(GenerationParameter<T> p, ulong key, int frame) where T : GenerationParameter<T>
    {
        var rgb = new byte[p.Width * p.Height * 3];
        var (dx, dy) = (1 + (int)(key >> 56) % 7, 1 + (int)(key >> 48 & 0xFF) % 7);
        for (var y = 0; y < p.Height; y++)
            for (var x = 0; x < p.Width; x++)
            {
                var i = (y * p.Width + x) * 3;
                var band = (x * dx + y * dy + frame * 4) & 0xFF;
                rgb[i] = (byte)(band ^ (int)(key & 0xFF));
                rgb[i + 1] = (byte)(x * 255 / p.Width ^ (int)(key >> 8 & 0xFF));
                rgb[i + 2] = (byte)(y * 255 / p.Height ^ (int)(key >> 16 & 0xFF));
            }
        return new Image(p.Width, p.Height, rgb);
    }
}
