using System;

namespace Telvizo.Core.Models;

/// <summary>
/// The sampling settings of one model; the defaults are used as they are by a new preset.
/// </summary>
public class ModelPreset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ModelId { get; set; }
    public string Name { get; set; } = "Default";
    public int MaxTokens { get; set; } = 2048;
    public float Temperature { get; set; } = 0.7f;
    public float TopP { get; set; } = 0.9f;
    public int TopK { get; set; } = 40;
    public float RepeatPenalty { get; set; } = 1.1f;
}
