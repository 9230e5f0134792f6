using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using LLama;
using LLama.Common;
using LLama.Native;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Inference;

public class LlamaInferenceEngine : IInferenceEngine
{
    private readonly ILogger<LlamaInferenceEngine> _logger;
    private LLamaWeights? _model;
    private ModelParams? _modelParams;
    private bool _disposed;
    private uint _contextSize = 2048;
    private int _gpuLayerCount = -1;

    public InferenceEngineKind Kind => InferenceEngineKind.Llama;

    public bool CanHandle(LocalModel model) =>
        !string.IsNullOrEmpty(model.FilePath) &&
        model.FilePath.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase);

    public bool IsModelLoaded => _model is not null;
    public Guid? LoadedModelId { get; private set; }

    public event Action<string>? ModelLoadingStarted;
    public event Action? ModelLoadingCompleted;
    public event Action<string>? ModelLoadFailed;

    public LlamaInferenceEngine(ILogger<LlamaInferenceEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>Total context window in tokens. Changing it unloads the current model.</summary>
    public uint ContextSize
    {
        get => _contextSize;
        set
        {
            if (_contextSize != value)
            {
                _contextSize = value;
                // Unloading forces the next load to rebuild the parameters with the new value.
                if (_model is not null) UnloadModel();
            }
        }
    }

    /// <summary>Number of model layers to offload to GPU. Changing it unloads the current model.</summary>
    public int GpuLayerCount
    {
        get => _gpuLayerCount;
        set
        {
            if (_gpuLayerCount != value)
            {
                _gpuLayerCount = value;
                // Unloading forces the next load to rebuild the parameters with the new value.
                if (_model is not null) UnloadModel();
            }
        }
    }

    public async Task LoadModelAsync(LocalModel model, CancellationToken ct = default)
    {
        // Prefer the model's own context size; otherwise use the configured one.
        var ctxSize = (uint)(model.ContextSize is > 0 ? model.ContextSize.Value : (int)_contextSize);

        // Skip reload if already loaded with same model and context size. The configured size stays
        // as it is, so a later model without its own size still gets it.
        if (LoadedModelId == model.Id && _model is not null && _modelParams?.ContextSize == ctxSize)
            return;

        // Unloading here also clears LoadedModelId, so a failed load leaves the engine with no
        // model rather than the previous one.
        UnloadModel();

        _logger.LogInformation(
            "Loading model: {Name} from {Path} (ctx={ContextSize}, gpu={GpuLayers})",
            model.Name, model.FilePath, ctxSize, _gpuLayerCount);

        ModelLoadingStarted?.Invoke(model.Alias ?? model.Name);

        _modelParams = new ModelParams(model.FilePath)
        {
            ContextSize = ctxSize,
            GpuLayerCount = _gpuLayerCount,
            FlashAttention = true,
        };

        // Clear native log buffer before each load so a failure surfaces only
        // output produced by THIS attempt.
        NativeLlamaLog.ClearBuffer();

        try
        {
            _model = await LLamaWeights.LoadFromFileAsync(_modelParams, ct);
            LoadedModelId = model.Id;
            _logger.LogInformation("Model loaded successfully: {Name}", model.Name);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is, so it is never reported through ModelLoadFailed or
            // wrapped as a load failure.
            throw;
        }
        catch (Exception ex)
        {
            // Snapshot the most recent native llama.cpp lines so the UI can
            // show the actual reason the load failed.
            var nativeTail = NativeLlamaLog.SnapshotRecent(maxLines: 10);
            string reason;
            if (ex is OutOfMemoryException)
            {
                reason = "Not enough memory to load this model. Try a smaller quantization (Q4_0, Q2_K) or close other applications.";
            }
            else if (ex is FileNotFoundException)
            {
                reason = $"Model file not found: '{model.FilePath}'. It may have been moved or deleted.";
            }
            else if (ex is DllNotFoundException)
            {
                reason = "Failed to initialize the inference engine. Required native libraries may be missing.";
            }
            else
            {
                // Native lines are only used for the generic case; the three known exception types
                // get a fixed message instead.
                reason = string.IsNullOrEmpty(nativeTail)
                    ? $"Failed to load model: {ex.Message}"
                    : $"Failed to load model '{Path.GetFileName(model.FilePath)}'.\nllama.cpp: {nativeTail}";
            }

            _logger.LogError(ex, "Model load failed: {Message}", reason);
            ModelLoadFailed?.Invoke(reason);
            // Callers get the user-facing reason as the message with the original exception kept
            // as the inner one.
            throw new InvalidOperationException(reason, ex);
        }
        finally
        {
            // Raised on success, failure and cancellation alike, so listeners can always leave
            // their loading state.
            ModelLoadingCompleted?.Invoke();
        }
    }

    public async IAsyncEnumerable<string> GenerateAsync(
        LocalModel model,
        IList<Message> messages,
        ModelPreset preset,
        IReadOnlyList<string>? additionalStopTokens = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Every call goes through LoadModelAsync, which returns at once when the same model and
        // context size are already loaded.
        await LoadModelAsync(model, ct);

        if (_model is null || _modelParams is null)
            throw new InvalidOperationException("Model failed to load.");

        // The full prompt is built here, so a stateless executor just runs it and yields tokens.
        var executor = new LLama.StatelessExecutor(_model, _modelParams);

        var promptFormat = model.PromptFormat ?? Core.Enums.PromptFormat.ChatML;
        var template = PromptTemplateRegistry.GetTemplate(promptFormat);
        var prompt = PromptTemplateRegistry.BuildPrompt(messages, promptFormat);

        _logger.LogInformation("Prompt length: {Length} chars, format: {Format}",
            prompt.Length, promptFormat);

        // Combine default stop tokens with per-model additional stop tokens
        var antipromptList = template.StopTokens.ToList();
        if (additionalStopTokens is not null)
            antipromptList.AddRange(additionalStopTokens);

        var inferenceParams = new InferenceParams
        {
            MaxTokens = preset.MaxTokens,
            AntiPrompts = antipromptList,
            SamplingPipeline = new LLama.Sampling.DefaultSamplingPipeline
            {
                Temperature = preset.Temperature,
                TopP = preset.TopP,
                RepeatPenalty = preset.RepeatPenalty,
            },
        };

        await foreach (var token in executor.InferAsync(prompt, inferenceParams, ct))
        {
            // Check cancellation before yielding
            if (ct.IsCancellationRequested)
                yield break;

            // Cut the token off at the first stop token it contains
            var tokenToYield = token;
            // A stop marker can arrive inside a token, so the text before it is still yielded;
            // only the first matching marker in list order is used.
            foreach (var stop in antipromptList)
            {
                var idx = tokenToYield.IndexOf(stop, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    tokenToYield = tokenToYield[..idx];
                    break;
                }
            }

            // Tokens that were only a stop marker become empty and are dropped.
            if (tokenToYield.Length > 0)
                yield return tokenToYield;
        }
    }

    public async Task<string> GenerateTitleAsync(
        LocalModel model,
        string userMessage,
        string assistantMessage,
        CancellationToken ct = default)
    {
        await LoadModelAsync(model, ct);

        if (_model is null || _modelParams is null)
            throw new InvalidOperationException("Model failed to load.");

        // Clean content: strip <think> blocks, chart XML tags, list markers
        var cleanUser = CleanContentForTitle(userMessage);
        var cleanAssistant = CleanContentForTitle(assistantMessage);

        // Truncate to keep title prompt fast
        var truncUser = Truncate(cleanUser, 300);
        var truncAssistant = Truncate(cleanAssistant, 300);

        var promptFormat = model.PromptFormat ?? Core.Enums.PromptFormat.ChatML;

        var titlePrompt = """
You are a conversation title generator. Given a user question and an assistant answer, write a short descriptive title (3-8 words) that captures the main topic.
Rules:
- Output ONLY the title text, nothing else
- Do NOT use quotes around the title
- Do NOT include numbering or bullet points
- Summarize the topic, not the exact words
Examples:
User: What is the fastest animal?
Assistant: The cheetah is the fastest land animal...
Title: Fastest Animal in the World

User: How do I make pancakes?
Assistant: Here is a simple pancake recipe...
Title: Simple Pancake Recipe

User: Explain quantum computing
Assistant: Quantum computing uses qubits...
Title: Quantum Computing Explained
"""
;

        var prompt = PromptTemplateRegistry.BuildPrompt(new List<Message>
        {
            new() { Role = MessageRole.System, Content = titlePrompt },
            new() { Role = MessageRole.User, Content = $"User: {truncUser}\nAssistant: {truncAssistant}\nTitle:" },
        }, promptFormat);

        // A stateless executor runs the prompt without keeping conversation state.
        var executor = new LLama.StatelessExecutor(_model, _modelParams);
        var template = PromptTemplateRegistry.GetTemplate(promptFormat);

        var inferenceParams = new InferenceParams
        {
            MaxTokens = 25,
            AntiPrompts = new[] { "\n" }.Concat(template.StopTokens).ToList(),
            SamplingPipeline = new LLama.Sampling.DefaultSamplingPipeline
            {
                Temperature = 0.3f,
            },
        };

        var sb = new System.Text.StringBuilder();
        await foreach (var token in executor.InferAsync(prompt, inferenceParams, ct))
        {
            sb.Append(token);
        }

        // Trimmed because the model often starts with a space after "Title:".
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Clean content for title generation: strip think blocks, chart XML tags, list markers.
    /// </summary>
    private static string CleanContentForTitle(string text)
    {
        // Remove <think>...</think> blocks
        text = System.Text.RegularExpressions.Regex.Replace(text, @"<think>[\s\S]*?</think>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Remove any <... > tags (chart/xaxis/yaxis/series/value)
        text = System.Text.RegularExpressions.Regex.Replace(text, @"<[^>]+>", "");
        // Remove a numbered list marker like "1. " at the start
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^\s*\d+\.\s+", "");
        // Remove bullet markers
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^\s*[-*•]\s+", "");
        // Collapse multiple spaces
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
        return text.Trim();
    }

    /// <summary>Truncate to maxLength chars.</summary>
    private static string Truncate(string text, int maxLength)
    {
        if (text.Length > maxLength)
            return text[..maxLength];
        return text;
    }

    public void UnloadModel()
    {
        if (_model is not null)
        {
            _logger.LogInformation("Unloading model");
            _model.Dispose();
            _model = null;
        }
        // Cleared even when no model was loaded, keeping the three fields consistent.
        _modelParams = null;
        LoadedModelId = null;
    }

    public void Dispose()
    {
        // Repeated Dispose calls are ignored.
        if (_disposed) return;
        _disposed = true;
        UnloadModel();
        GC.SuppressFinalize(this);
    }
}
