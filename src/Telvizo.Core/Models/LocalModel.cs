using System;
using System.Collections.Generic;
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>
/// A model file found on disk, plus user settings, presets and image components.
/// </summary>
public class LocalModel
{
    /// <summary>
    /// A fresh id per instance; loading overwrites it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    // Optional user-supplied name. When set, the UI shows this and the preset
    // flow uses it as the preset name; the original filename-derived Name is kept.
    public string? Alias { get; set; }
    /// <summary>
    /// Full path to the model file; the image component paths below are separate files.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? QuantType { get; set; }
    public string? Parameters { get; set; }
    // Separated so one blob can't silently wipe the other: ContextSize is the
    // user's effective value (what the app sends at load), MaxContextSize is
    // the model's own n_ctx_train (capacity metadata, written at load time).
    public int? ContextSize { get; set; }
    /// <summary>
    /// Null until the model has been loaded once and its training context read.
    /// </summary>
    public int? MaxContextSize { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastUsed { get; set; }
    /// <summary>
    /// Null leaves the prompt format for the engine or caller to choose.
    /// </summary>
    public PromptFormat? PromptFormat { get; set; }
    /// <summary>
    /// Defaults to chat, so a model added without a purpose appears as a chat model.
    /// </summary>
    public ModelPurpose ModelPurpose { get; set; } = ModelPurpose.Chat;
    /// <summary>
    /// Null means no engine chosen; EngineLabel then returns null too.
    /// </summary>
    public InferenceEngineKind? EngineKind { get; set; }
    /// <summary>
    /// Engine-specific settings kept as raw JSON so each engine can hold its own shape.
    /// </summary>
    public string? EngineConfigJson { get; set; }
    public List<ModelPreset> Presets { get; set; } = new();
    // Image-model components (paths). Only meaningful for the per-model diffusion engine.
    public string? ClipLPath { get; set; }
    public string? ClipGPath { get; set; }
    public string? T5xxlPath { get; set; }
    public string? VaePath { get; set; }

    /// <summary>What every surface shows for this model: the user's name when they set
    /// one, the filename-derived name otherwise.</summary>
    public string DisplayName => Alias ?? Name;

    /// <summary>A short label for the engine that runs the model. Null when no engine is set.</summary>
    public string? EngineLabel => EngineKind switch
    {
        InferenceEngineKind.Llama => "GGUF",
        InferenceEngineKind.OnnxGenAi => "ONNX",
        InferenceEngineKind.VLlm => "vLLM",
        InferenceEngineKind.ExLlamaV2 => "ExL2",
        InferenceEngineKind.TensorRtLlm => "TRT-LLM",
        InferenceEngineKind.PelrenoAi => "Pelreno",
        _ => null,
    };

    /// <summary>The picker's single line of text: the display name plus the engine label,
    /// when there is one.</summary>
    public string DisplayWithEngine => EngineLabel is { } label
        ? $"{DisplayName}  •  {label}"
        : DisplayName;
}
