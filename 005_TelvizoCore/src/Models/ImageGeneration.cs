using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>
/// A finished image and the seed used, so the same image can be produced again.
/// </summary>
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
    /// Zero steps gives 0 instead of dividing by zero; step 5 of 20 gives 25.
    /// </summary>
    public float ProgressPercent => TotalSteps > 0 ? (float)CurrentStep / TotalSteps * 100 : 0;
}
