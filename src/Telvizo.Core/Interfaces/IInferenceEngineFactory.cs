using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// Picks an <see cref="IInferenceEngine"/> backend for a given model. Resolution order:
/// <list type="bullet">
///   <item>Explicit <c>model.EngineKind</c> wins when set.</item>
///   <item>Otherwise infer from the file extension via <c>PromptFormatDetector.InferEngineKind</c>
///         (text-only <c>.gguf</c> → <c>LlamaSharp</c>; <c>.safetensors</c> dir → <c>OpenAiCompatible</c>).</item>
///   <item>Falls back through <c>backend.CanHandle(model)</c> in registration order for ambiguous cases.</item>
/// </list>
/// <para>Resolution does NOT consult the user's <c>UseGpu</c> preference. Device selection lives in
/// each backend at <c>LoadModelAsync</c> time — <c>LlamaSharpBackend</c> reads
/// <c>CudaService.UseGpu</c>; a future <c>OpenAiCompatibleBackend</c> with a managed sidecar will
/// translate <c>model.GpuLayerCount</c> into its server-flag launch arguments at start.</para>
/// </summary>
public interface IInferenceEngineFactory
{
    /// <summary>
    /// Never returns null under the stated order: the CanHandle fallback is the last resort, so an
    /// unmatched model must fail loudly here rather than later.
    /// </summary>
    IInferenceEngine Resolve(LocalModel model);
}
