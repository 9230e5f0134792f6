/*
 * Loads an ONNX GenAI model directory into a native Model, a Tokenizer and an optional chat
 * template, all held in fields, and streams generated text for a conversation. GenerateAsync calls
 * LoadModelAsync first, so callers need not load beforehand. A repeat load of the same id returns
 * at once, while a different id unloads the current model first. The prompt comes from the model's
 * own chat template when tokenizer_config.json supplies one, else from PromptTemplateRegistry.
 * Output is cut at the earliest stop string, and any tail that could still become one is held
 * back. GenerateTitleAsync reuses that stream with a short preset.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntimeGenAI;

namespace Telvizo.Services.Inference;

/// <summary>
/// IInferenceEngine backed by Microsoft.ML.OnnxRuntimeGenAI.
/// Loads ONNX GenAI model bundles from a directory and streams token generation.
/// </summary>
public class OnnxGenAiInferenceEngine : IInferenceEngine, IDisposable
{
    private readonly ILogger<OnnxGenAiInferenceEngine> _logger;
    /// <summary>
    /// Set together in LoadModelAsync and cleared together in UnloadModel; IsModelLoaded depends
    /// only on _model.
    /// </summary>
    private Model? _model;
    private Tokenizer? _tokenizer;
    /// <summary>
    /// Null means GenerateAsync uses the PromptTemplateRegistry fallback.
    /// </summary>
    private string? _chatTemplate;

    public InferenceEngineKind Kind => InferenceEngineKind.OnnxGenAi;

    /// <summary>
    /// Lets Dispose run its work once even if called repeatedly.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// FilePath must be a directory that contains genai_config.json; a path to a single file fails
    /// the Directory.Exists check.
    /// </summary>
    public bool CanHandle(LocalModel model) =>
        !string.IsNullOrEmpty(model.FilePath) &&
        Directory.Exists(model.FilePath) &&
        File.Exists(Path.Combine(model.FilePath!, "genai_config.json"));

    public OnnxGenAiInferenceEngine(ILogger<OnnxGenAiInferenceEngine> logger)
    {
        _logger = logger;
    }

    public bool IsModelLoaded => _model != null;
    /// <summary>
    /// Assigned only after a load succeeds and reset by UnloadModel.
    /// </summary>
    public Guid? LoadedModelId { get; private set; }

    public event Action<string>? ModelLoadingStarted;
    public event Action? ModelLoadingCompleted;
    public event Action<string>? ModelLoadFailed;

    public async Task LoadModelAsync(LocalModel model, CancellationToken ct = default)
    {
        // Returns before any events fire, so a repeat call for the loaded model is cheap and
        // silent.
        if (LoadedModelId == model.Id && _model != null)
        {
            return;
        }

        // Checked before UnloadModel, so an unsupported model leaves the current one loaded.
        if (!CanHandle(model))
        {
            throw new InvalidOperationException(
                $"ONNX engine cannot handle '{model.FilePath}'. Expected a directory containing genai_config.json.");
        }

        UnloadModel();
        _logger.LogInformation("Loading ONNX model: {Name} from {Path}", model.Name, model.FilePath);
        ModelLoadingStarted?.Invoke(model.Alias ?? model.Name);

        try
        {
            // The token is only observed before the delegate starts; once native construction
            // begins it runs to completion. A cancellation before start skips the catch below,
            // leaving nothing loaded.
            await Task.Run(() =>
            {
                _model = new Model(model.FilePath!);
                _tokenizer = new Tokenizer(_model);
                _chatTemplate = TryLoadChatTemplate(model.FilePath!);
            }, ct);
            LoadedModelId = model.Id;
            _logger.LogInformation("ONNX model loaded: {Name} (chat template: {Source})",
                model.Name, _chatTemplate != null ? "native" : "fallback");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Maps known exception types to user-facing text, which is raised in ModelLoadFailed
            // and used as the message of the rethrown exception.
            var message = ex switch
            {
                OutOfMemoryException => "Not enough memory to load this ONNX model. Try a smaller variant or close other applications.",
                DirectoryNotFoundException _ => $"ONNX model directory not found: '{model.FilePath}'.",
                FileNotFoundException fnf => $"ONNX model is missing a required file: {fnf.FileName ?? fnf.Message}",
                DllNotFoundException _ => "Failed to initialize ONNX Runtime. Required native libraries may be missing.",
                _ => $"Failed to load ONNX model: {ex.Message}",
            };
            _logger.LogError(ex, "ONNX model load failed: {Message}", message);
            ModelLoadFailed?.Invoke(message);
            // Clears partial state, for example a Model that was built before the Tokenizer
            // constructor threw.
            UnloadModel();
            throw new InvalidOperationException(message, ex);
        }
        finally
        {
            // Runs after success, failure and cancellation alike, so every ModelLoadingStarted is
            // paired with a completion.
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
        await LoadModelAsync(model, ct);

        if (_model == null || _tokenizer == null)
        {
            throw new InvalidOperationException("ONNX model failed to load.");
        }

        string prompt;
        List<string> stopList;

        // The native template path uses only the caller's extra stop strings; the fallback path
        // below also adds the template's own stop tokens.
        if (_chatTemplate != null && TryApplyChatTemplate(_chatTemplate, messages, out var nativePrompt))
        {
            prompt = nativePrompt!;
            stopList = (additionalStopTokens ?? Array.Empty<string>())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            _logger.LogInformation("ONNX prompt built via native chat template ({Length} chars)", prompt.Length);
        }
        else
        {
            // A null PromptFormat becomes the enum's default value.
            var promptFormat = model.PromptFormat.GetValueOrDefault();
            var template = PromptTemplateRegistry.GetTemplate(promptFormat);
            prompt = PromptTemplateRegistry.BuildPrompt(messages, promptFormat);
            stopList = template.StopTokens
                .Concat(additionalStopTokens ?? Array.Empty<string>())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToList();
            _logger.LogInformation("ONNX prompt built via {Format} fallback ({Length} chars)",
                promptFormat, prompt.Length);
        }

        using var seqs = _tokenizer.Encode(prompt);
        using var gen = new GeneratorParams(_model);
        // Encode returns one sequence for the single prompt; its length counts the prompt tokens.
        int promptTokenCount = seqs[0].Length;
        // max_length counts prompt and new tokens together, e.g. 500 prompt tokens with MaxTokens
        // 25 gives 525.
        gen.SetSearchOption("max_length", (double)(promptTokenCount + preset.MaxTokens));
        gen.SetSearchOption("temperature", (double)preset.Temperature);
        gen.SetSearchOption("top_p", (double)preset.TopP);
        gen.SetSearchOption("repetition_penalty", (double)preset.RepeatPenalty);

        using var generator = new Generator(_model, gen);
        generator.AppendTokenSequences(seqs);

        // Buffer recent text so we can detect stop tokens that span chunk boundaries.
        using var tokenizerStream = _tokenizer.CreateStream();
        var buffer = new StringBuilder();
        // Bounds how much tail text must be held back while waiting for a possible stop string.
        int maxStopLen = stopList.Count > 0 ? stopList.Max(s => s.Length) : 0;

        // On cancellation the loop exits and the enumeration ends without throwing.
        while (!ct.IsCancellationRequested)
        {
            generator.GenerateNextToken();
            if (generator.IsDone())
            {
                // Generation has finished, so held-back text can no longer complete a stop string
                // and is released.
                if (buffer.Length > 0)
                {
                    yield return buffer.ToString();
                }
                yield break;
            }

            if (!TryReadFirstToken(generator, out var tokenId))
            {
                continue;
            }
            // The stream decoder works token by token and can return an empty string while a
            // multi-token character is incomplete.
            var text = tokenizerStream.Decode(tokenId);
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            buffer.Append(text);
            // The buffer holds only text not yet yielded plus the new piece.
            var bufferStr = buffer.ToString();

            // Find earliest stop token match anywhere in the current buffer.
            int matchIndex = -1;
            // Picks the earliest position over all stop strings, not the first stop in list order.
            foreach (var stop in stopList)
            {
                int idx = bufferStr.IndexOf(stop, StringComparison.Ordinal);
                if (idx >= 0 && (matchIndex < 0 || idx < matchIndex))
                {
                    matchIndex = idx;
                }
            }

            if (matchIndex >= 0)
            {
                // Text before the stop is emitted; the stop and anything after it are dropped, and
                // generation ends.
                if (matchIndex > 0)
                {
                    yield return bufferStr.Substring(0, matchIndex);
                }
                yield break;
            }

            // No match — yield the safe portion (everything except a tail that could be the
            // start of a match in a future chunk).
            int safeTail = ComputeUnsafeTailLength(bufferStr, stopList, maxStopLen);
            int safeLen = bufferStr.Length - safeTail;
            if (safeLen > 0)
            {
                yield return bufferStr.Substring(0, safeLen);
                // Leaves only the held-back tail in the buffer for the next token.
                buffer.Remove(0, safeLen);
            }
        }
    }

    /// <summary>
    /// Returns the length of the longest buffer suffix that is a proper prefix of some stop string.
    /// Lengths are tried from maxStopLen - 1 downward, so the first hit is the longest.
    /// One-character stops can never be partial, hence the early return when maxStopLen is at most
    /// 1.
    /// </summary>
    private static int ComputeUnsafeTailLength(string buffer, IReadOnlyList<string> stopTokens, int maxStopLen)
    {
        if (maxStopLen <= 1 || buffer.Length == 0)
        {
            return 0;
        }
        for (int unsafeLen = Math.Min(maxStopLen - 1, buffer.Length); unsafeLen >= 1; unsafeLen--)
        {
            var tail = buffer.AsSpan(buffer.Length - unsafeLen);
            foreach (var stop in stopTokens)
            {
                // Stops no longer than the tail are skipped, since a full match would already have
                // been found by IndexOf.
                if (stop.Length > unsafeLen && stop.AsSpan(0, unsafeLen).SequenceEqual(tail))
                {
                    return unsafeLen;
                }
            }
        }
        return 0;
    }

    private const string TitleSystemPrompt = "You are a conversation title generator. Given a user question and an assistant answer, write a short descriptive title (3-8 words) that captures the main topic.\r\nRules:\r\n- Output ONLY the title text, nothing else\r\n- Do NOT use quotes around the title\r\n- Do NOT include numbering or bullet points\r\n- Summarize the topic, not the exact words";

    public async Task<string> GenerateTitleAsync(LocalModel model, string userMessage, string assistantMessage,
        CancellationToken ct = default)
    {
        // Both sides are cleaned and cut to 300 characters, and the trailing "Title:" cues the
        // model to answer with the title alone.
        var messages = new List<Message>
        {
            new() { Role = MessageRole.System, Content = TitleSystemPrompt },
            new() { Role = MessageRole.User, Content = $"User: {Truncate(CleanForTitle(userMessage), 300)}\nAssistant: {Truncate(CleanForTitle(assistantMessage), 300)}\nTitle:" },
        };

        // A 25-token limit and low temperature keep the title short and steady.
        var preset = new ModelPreset
        {
            MaxTokens = 25,
            Temperature = 0.3f,
            TopP = 0.9f,
            RepeatPenalty = 1.0f,
        };

        var sb = new StringBuilder();
        // The newline stop keeps only the first line of output.
        await foreach (var chunk in GenerateAsync(model, messages, preset, new[] { "\n" }, ct))
        {
            sb.Append(chunk);
        }
        return sb.ToString().Trim();
    }

    private static string CleanForTitle(string text)
    {
        // Think blocks are removed before the general tag strip so their inner text goes too; the
        // numbering and bullet patterns have no Multiline option, so they match only at the start
        // of the whole text.
        text = Regex.Replace(text, @"<think>[\s\S]*?</think>", "", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<[^>]+>", "");
        text = Regex.Replace(text, @"^\s*\d+\.\s+", "");
        text = Regex.Replace(text, @"^\s*[-*•]\s+", "");
        text = Regex.Replace(text, @"\s+", " ");
        return text.Trim();
    }

    /// <summary>
    /// Cuts by UTF-16 code units, keeping the first max characters.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length <= max ? text : text.Substring(0, max);

    public void UnloadModel()
    {
        // No-op when nothing is loaded, which also keeps the log quiet.
        if (_model == null && _tokenizer == null)
        {
            return;
        }
        _logger.LogInformation("Unloading ONNX model");
        // The tokenizer is disposed before the Model it was created from.
        _tokenizer?.Dispose();
        _model?.Dispose();
        _tokenizer = null;
        _model = null;
        _chatTemplate = null;
        LoadedModelId = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        UnloadModel();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Extract the first next-token id from the generator, or false if there is none.
    /// </summary>
    private static bool TryReadFirstToken(Generator generator, out int tokenId)
    {
        // Only the first entry is used, since one sequence is generated.
        var tokens = generator.GetNextTokens();
        if (tokens.Length == 0)
        {
            tokenId = 0;
            return false;
        }
        tokenId = tokens[0];
        return true;
    }

    /// <summary>
    /// Read tokenizer_config.json in the model directory and return its chat_template string,
    /// or null if missing/malformed.
    /// </summary>
    private string? TryLoadChatTemplate(string modelDir)
    {
        var configPath = Path.Combine(modelDir, "tokenizer_config.json");
        // A missing file quietly selects the fallback; read or parse errors are logged below.
        if (!File.Exists(configPath))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(configPath));
            if (doc.RootElement.TryGetProperty("chat_template", out var ct)
                && ct.ValueKind == JsonValueKind.String)
            {
                var s = ct.GetString();
                // A blank template counts as absent.
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read tokenizer_config.json from {Path}; will use template fallback", configPath);
        }
        return null;
    }

    /// <summary>
    /// Convert our Messages array into a json string and call the tokenizer's
    /// ApplyChatTemplate. Returns false if the tokenizer is unavailable or the call
    /// throws - the caller falls back to PromptTemplateRegistry.
    /// </summary>
    private bool TryApplyChatTemplate(string template, IList<Message> messages, out string? prompt)
    {
        prompt = null;
        if (_tokenizer == null)
        {
            return false;
        }

        try
        {
            // Builds a JSON array of role/content objects; roles outside the four known values are
            // sent as "user".
            var json = JsonSerializer.Serialize(messages.Select(m => new
            {
                role = m.Role switch
                {
                    MessageRole.System => "system",
                    MessageRole.User => "user",
                    MessageRole.Assistant => "assistant",
                    MessageRole.Tool => "tool",
                    _ => "user",
                },
                content = m.Content,
            }));
            // An empty result counts as failure, so the caller uses the registry fallback.
            prompt = _tokenizer.ApplyChatTemplate(template, json, null, true);
            return !string.IsNullOrEmpty(prompt);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ApplyChatTemplate failed; falling back to PromptTemplateRegistry");
            return false;
        }
    }
}
