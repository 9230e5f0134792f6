namespace Telvizo.Core.Enums;

/// <summary>
/// Chat and Code are the conversation kinds the other models name; values may be stored, so append
/// new members at the end.
/// </summary>
public enum ConversationType
{
    Chat,
    Code,
    Image,
    Video
}

/// <summary>
/// Tool marks results of agent tool calls fed back to the model.
/// </summary>
public enum MessageRole
{
    System,
    User,
    Assistant,
    Tool
}

public enum ModelStatus
{
    Available,
    Loading,
    Loaded,
    Error
}

public enum ModelPurpose
{
    Chat,
    Code,
    Image,
    Video
}

/// <summary>
/// Member order is kept, since values may be stored as numbers.
/// </summary>
public enum DiffusionSampler
{
    Euler,
    EulerA,
    Heun,
    DPM2,
    DPMPlusPlus2sA,
    DPMPlusPlus2m,
    DPMPlusPlus2mv2,
    LCM
}

/// <summary>Whether generation is allowed. New UX code reads this via <c>IAccessGate</c>.</summary>
public enum AccessMode
{
    /// <summary>Generation is allowed.</summary>
    Full,

    /// <summary>Open-only; <see cref="Telvizo.Core.Models.AccessState.Cause"/> says why.</summary>
    ReadOnly,
}

/// <summary>Why <see cref="AccessMode.ReadOnly"/> is read-only.</summary>
public enum ReadOnlyCause
{
    /// <summary>
    /// The only cause used when access is full.
    /// </summary>
    None,
    TrialEnded,
    /// <summary>The Belrorel plan doesn't include desktop apps.</summary>
    PlanWithoutDesktopApps,
    /// <summary>The Belrorel plan has ended.</summary>
    PlanEnded,
    /// <summary>The Belrorel plan couldn't be confirmed for too long.</summary>
    OfflineTooLong,
}

/// <summary>The way access got proven. See <c>IAccessGate</c>.</summary>
public enum AccessSource
{
    /// <summary>No source grants access.</summary>
    None,

    /// <summary>The 30-day trial.</summary>
    Trial,

    /// <summary>A permanent Telvizo license key, locked to a Telvizo major version.</summary>
    PermanentLicense,

    /// <summary>A Belrorel plan of the signed-in account.</summary>
    BelrorelPlan,
}

/// <summary>
/// LegacyActivation and Signed match the two signature field sets in the license file.
/// </summary>
public enum LicenseKind
{
    None,
    LegacyActivation,
    Signed,
}

public enum ThemeMode
{
    Dark,
    Light
}

/// <summary>
/// Each member maps to a label in LocalModel.EngineLabel; a new member needs one there too or it
/// shows no label.
/// </summary>
public enum InferenceEngineKind
{
    Llama,
    OnnxGenAi,
    /// <summary>vLLM-compatible HTTP server serving Safetensors checkpoints.</summary>
    VLlm,
    /// <summary>exllamav2 OpenAI-compatible server serving .exl2.</summary>
    ExLlamaV2,
    /// <summary>NVIDIA TensorRT-LLM (Linux container, trtllm-serve) serving prebuilt engine checkpoints.</summary>
    TensorRtLlm,
    PelrenoAi,
}

/// <summary>
/// Raw sends text without any role wrapping.
/// </summary>
public enum PromptFormat
{
    ChatML,
    Llama2,
    Alpaca,
    Mistral,
    Phi3,
    Zephyr,
    Raw
}

public enum ToastLevel { Info, Success, Warning, Error }
