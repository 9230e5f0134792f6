/*
 * Chooses the inference engine for a model: the registered engine whose Kind equals the model's
 * EngineKind wins, otherwise the first one whose CanHandle accepts the model, and a model no
 * engine accepts throws.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Inference;

public class InferenceEngineFactory : IInferenceEngineFactory
{
    private readonly IReadOnlyList<IInferenceEngine> _engines;
    private readonly ILogger<InferenceEngineFactory> _logger;

    public InferenceEngineFactory(IEnumerable<IInferenceEngine> engines, ILogger<InferenceEngineFactory> logger)
    {
        // The list keeps registration order, which decides the winner when several engines match;
        // an empty registration fails here at construction rather than on the first Resolve.
        _engines = engines.ToList();
        _logger = logger;

        if (_engines.Count == 0)
            throw new InvalidOperationException("No inference engines registered.");
    }

    public IInferenceEngine Resolve(LocalModel model)
    {
        // Prefer the engine the model explicitly requested (set by scan/reconcile)…
        if (model.EngineKind.HasValue)
        {
            var requested = _engines.FirstOrDefault(e => e.Kind == model.EngineKind.Value);
            if (requested is not null)
                return requested;
            // An unmatched EngineKind does not fail, so an unregistered kind still resolves
            // through CanHandle.
            _logger.LogWarning("Model '{Name}' requests engine {Kind} but it is not registered; falling back to auto-detect.", model.Name, model.EngineKind.Value);
        }

        // …else the first engine that claims it (defensive: old rows, unknown extensions).
        var engine = _engines.FirstOrDefault(e => e.CanHandle(model));
        if (engine is not null)
            return engine;

        throw new InvalidOperationException($"No inference engine can handle model '{model.Name}' at '{model.FilePath}'.");
    }
}
