using Telvizo.Core.Enums;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Inference.Sidecar;

/// <summary>
/// NVIDIA TensorRT-LLM engine. Uses the OpenAI-compatible HTTP protocol base;
/// override-only differences are the display name and the engine kind tag.
/// </summary>
public class TensorRtLlmInferenceEngine : OpenAICompatibleEngineBase
{
    /// <summary>
    /// Kind and DisplayName are the only members this engine overrides, so all request handling
    /// comes from OpenAICompatibleEngineBase.
    /// </summary>
    public override InferenceEngineKind Kind => InferenceEngineKind.TensorRtLlm;
    protected override string DisplayName => "TensorRT-LLM";

    public TensorRtLlmInferenceEngine(ILogger<TensorRtLlmInferenceEngine> logger) : base(logger)
    {
    }
}
