/*
 * Carries settings into an image generation, and its progress and result back out; defaults are
 * 512×512, 20 steps and CFG scale 7.
 */
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

public class ImageGenerationResult
{
    public string ImagePath { get; set; } = string.Empty;
    public long Seed { get; set; }
    public double GenerationTimeSeconds { get; set; }
}

public class ImageGenerationProgress
{
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
    /// <summary>
    /// Step 5 of 20 gives 25; zero total steps gives 0, which avoids dividing by zero.
    /// </summary>
    public float ProgressPercent => TotalSteps > 0 ? (float)CurrentStep / TotalSteps * 100 : 0;
}

public class ImageGenerationParams
{
    public int Width { get; set; } = 512;
    public int Height { get; set; } = 512;
    public int Steps { get; set; } = 20;
    public float CfgScale { get; set; } = 7f;
    public long Seed { get; set; } = -1;
    public DiffusionSampler Sampler { get; set; }
    public string NegativePrompt { get; set; } = string.Empty;
}
