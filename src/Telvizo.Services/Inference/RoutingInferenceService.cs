/*
 * Every generate or load call routes through Activate, which resolves the engine for the model,
 * unloads the previously active engine under a lock when a different one is chosen, and records
 * the new one as active. Load state is then read from that active engine. Title generation
 * resolves an engine without activating it. Events from every engine are forwarded to this
 * service's own events.
 */
using System.Runtime.CompilerServices;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Inference;

/// <summary>
/// The app's one <see cref="IInferenceService"/>: picks the engine for each model through the
/// factory, unloads the previous engine when another one takes over, and relays the engines'
/// loading events.
/// </summary>
public class RoutingInferenceService : IInferenceService
{
    private readonly IInferenceEngineFactory _factory;
    private readonly IReadOnlyList<IInferenceEngine> _engines;
    private readonly ILogger<RoutingInferenceService> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Set only by Activate and null until the first generate or load, so IsModelLoaded reports
    /// false and LoadedModelId null before then.
    /// </summary>
    private IInferenceEngine? _active;
    private bool _disposed;

    public event Action<string>? ModelLoadingStarted;
    public event Action? ModelLoadingCompleted;
    public event Action<string>? ModelLoadFailed;

    public RoutingInferenceService(
        IInferenceEngineFactory factory,
        IEnumerable<IInferenceEngine> engines,
        ILogger<RoutingInferenceService> logger)
    {
        _factory = factory;
        _engines = engines.ToList();
        _logger = logger;

        // Each handler reads this service's event when it fires, so subscribers added later still
        // hear every engine, whether or not it is active.
        foreach (var engine in _engines)
        {
            engine.ModelLoadingStarted += name => ModelLoadingStarted?.Invoke(name);
            engine.ModelLoadingCompleted += () => ModelLoadingCompleted?.Invoke();
            engine.ModelLoadFailed += message => ModelLoadFailed?.Invoke(message);
        }
    }

    public bool IsModelLoaded => _active?.IsModelLoaded ?? false;

    public Guid? LoadedModelId => _active?.LoadedModelId;

    public async IAsyncEnumerable<string> GenerateAsync(
        LocalModel model,
        IList<Message> messages,
        ModelPreset preset,
        IReadOnlyList<string>? additionalStopTokens = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The body of an async iterator runs only on the first MoveNextAsync, so the engine switch
        // happens when enumeration starts, not when GenerateAsync is called.
        var engine = Activate(model);
        await foreach (var token in engine.GenerateAsync(model, messages, preset, additionalStopTokens, ct))
        {
            yield return token;
        }
    }

    public Task LoadModelAsync(LocalModel model, CancellationToken ct = default) =>
        Activate(model).LoadModelAsync(model, ct);

    public void UnloadModel()
    {
        lock (_lock)
        {
            _active?.UnloadModel();
        }
    }

    /// <summary>
    /// Skips Activate, so the active engine and its loaded model stay as they are.
    /// </summary>
    public Task<string> GenerateTitleAsync(
        LocalModel model,
        string userMessage,
        string assistantMessage,
        CancellationToken ct = default) =>
        _factory.Resolve(model).GenerateTitleAsync(model, userMessage, assistantMessage, ct);

    /// <summary>
    /// Makes the model's engine the active one; a different engine that held a model unloads it
    /// first, so only one backend keeps weights in memory.
    /// </summary>
    private IInferenceEngine Activate(LocalModel model)
    {
        var engine = _factory.Resolve(model);
        lock (_lock)
        {
            // Instances are compared, so if the factory returns the same object as the active
            // engine, nothing is unloaded.
            if (_active is not null && !ReferenceEquals(_active, engine))
            {
                _logger.LogInformation("Switching inference engine from {From} to {To}", _active.Kind, engine.Kind);
                _active.UnloadModel();
            }
            _active = engine;
        }
        return engine;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposes every engine given to the constructor, including ones that were never
        // activated.
        foreach (var engine in _engines)
            engine.Dispose();
        GC.SuppressFinalize(this);
    }
}
