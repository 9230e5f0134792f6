using Telvizo.Core.Enums;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Inference.Sidecar;

/// <summary>
/// Ipiya AI engine (InferenceEngineKind.PelrenoAi). Uses the OpenAI-compatible HTTP protocol base;
/// only the display name and the engine kind tag differ.
/// </summary>
public class IpiyaAiInferenceEngine : OpenAICompatibleEngineBase
{
    public override InferenceEngineKind Kind => InferenceEngineKind.PelrenoAi;
    protected override string DisplayName => "Ipiya AI";

    public IpiyaAiInferenceEngine(ILogger<IpiyaAiInferenceEngine> logger) : base(logger)
    {
    }
}
