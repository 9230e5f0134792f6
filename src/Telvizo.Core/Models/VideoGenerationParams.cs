/*
 * Carries settings into a video generation and its result back out, with the generated frames
 * written to a directory.
 */
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

public class VideoGenerationParams
{
    /// <summary>
    /// The defaults give a 480×320 clip of 9 frames at 20 steps and CFG scale 6.
    /// </summary>
    public int Width { get; set; } = 480;
    public int Height { get; set; } = 320;
    public int Steps { get; set; } = 20;
    public float CfgScale { get; set; } = 6f;
    public long Seed { get; set; } = -1;
    public DiffusionSampler Sampler { get; set; }
    public string NegativePrompt { get; set; } = string.Empty;
    public int FrameCount { get; set; } = 9;
}

public class VideoGenerationResult
{
    public string FrameDirectory { get; set; } = string.Empty;
    public int FrameCount { get; set; }
    public long Seed { get; set; }
    public double GenerationTimeSeconds { get; set; }
}
