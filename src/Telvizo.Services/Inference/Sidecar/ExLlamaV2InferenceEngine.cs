using Telvizo.Core.Enums;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Inference.Sidecar;

/// <summary>
/// ExLlamaV2 engine (an OpenAI-compatible server such as TabbyAPI serving .exl2). Uses the
/// OpenAI-compatible HTTP protocol base; only the display name and the engine kind tag differ.
/// </summary>
public class ExLlamaV2InferenceEngine : OpenAICompatibleEngineBase
{
    public override InferenceEngineKind Kind => InferenceEngineKind.ExLlamaV2;
    protected override string DisplayName => "ExLlamaV2";

    public ExLlamaV2InferenceEngine(ILogger<ExLlamaV2InferenceEngine> logger) : base(logger)
    {
    }
}
