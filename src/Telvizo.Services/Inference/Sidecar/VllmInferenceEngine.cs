using Telvizo.Core.Enums;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Inference.Sidecar;

/// <summary>
/// vLLM engine. Uses the OpenAI-compatible HTTP protocol base; the only
/// override-only differences are the display name and the engine kind tag.
/// </summary>
public class VllmInferenceEngine : OpenAICompatibleEngineBase
{
    /// <summary>
    /// Kind and DisplayName are the only overrides, so vLLM behaves exactly as the
    /// OpenAI-compatible base does.
    /// </summary>
    public override InferenceEngineKind Kind => InferenceEngineKind.VLlm;
    protected override string DisplayName => "vLLM";

    public VllmInferenceEngine(ILogger<VllmInferenceEngine> logger) : base(logger)
    {
    }
}
