using System.IO;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Inference.Sidecar;

/// <summary>
/// Shared implementation of an OpenAI-compatible chat-completions client.
/// Concrete subclasses pin to a specific <see cref="InferenceEngineKind"/>
/// and set the display name used in error messages. The wire protocol
/// is identical for both Ollama and LM Studio — only the URL and the
/// optional Bearer token differ; <see cref="RemoteEndpointConfig"/>
/// captures those plus the model name.
///
/// No subprocess. No native DLL. Streams tokens from
/// <c>/v1/chat/completions</c> as SSE; queries <c>/v1/models</c> on
/// load as a reachability probe so unreachable servers fail fast
/// instead of stalling on the first chat turn.
/// </summary>
public abstract class OpenAICompatibleEngineBase : IInferenceEngine
{
    private readonly ILogger _logger;
    private readonly HttpClient _http;
    private bool _disposed;

    private const string TitleSystemPrompt =
        "You are a conversation title generator. Given a user question and an assistant answer, write a short descriptive title (3-8 words) that captures the main topic.\r\n" +
        "Rules:\r\n" +
        "- Output ONLY the title text, nothing else\r\n" +
        "- Do NOT use quotes around the title\r\n" +
        "- Do NOT include numbering or bullet points\r\n" +
        "- Summarize the topic, not the exact words";

    /// <summary>
    /// Which engine kind this implementation handles. Stamped on the
    /// <see cref="LocalModel"/> at install time so reopens route here.
    /// </summary>
    public abstract InferenceEngineKind Kind { get; }

    /// <summary>
    /// Pretty name used in error messages and load completion events.
    /// </summary>
    protected abstract string DisplayName { get; }

    // ─── IInferenceEngine ─────────────────────────────────────────

    public bool CanHandle(LocalModel model) =>
        model.EngineKind == Kind && TryReadConfig(model.EngineConfigJson, out _);

    /// <summary>
    /// True only after a probe has succeeded, and unaffected by whether a chat request has worked
    /// since.
    /// </summary>
    public bool IsModelLoaded => LoadedModelId is not null;
    public Guid? LoadedModelId { get; private set; }

    public event Action<string>? ModelLoadingStarted;
    public event Action? ModelLoadingCompleted;
    public event Action<string>? ModelLoadFailed;

    protected OpenAICompatibleEngineBase(ILogger logger)
    {
        _logger = logger;
        // One client serves the whole engine lifetime, so connections are reused between the probe
        // and chat requests.
        _http = new HttpClient
        {
            // Generation can be slow on big models; tolerate up to 10
            // minutes of no-bytes-received before giving up.
            Timeout = TimeSpan.FromMinutes(10),
        };
    }

    public async Task LoadModelAsync(LocalModel model, CancellationToken ct = default)
    {
        // This skips the probe when the same model is already marked loaded. Call UnloadModel to
        // force a fresh probe, for example after the endpoint config changes.
        if (LoadedModelId == model.Id)
        {
            return;
        }

        if (!TryReadConfig(model.EngineConfigJson, out var cfg) || cfg is null)
        {
            throw new InvalidOperationException(
                $"{DisplayName} model has no endpoint configured. Set the URL and model name in Model Configuration.");
        }

        _logger.LogInformation(
            "Verifying {Engine} endpoint for {Name}: {Url} (model={ModelName})",
            DisplayName, model.Name, cfg.BaseUrl, cfg.ModelName);
        // The alias is shown in preference to the name, and is used only for the event payload.
        ModelLoadingStarted?.Invoke(model.Alias ?? model.Name);

        try
        {
            // Probe /v1/models — cheap, well-supported by both Ollama
            // and LM Studio, and fails with a clear error if the URL
            // is wrong or the API key is rejected. We don't actually
            // use the response body; we just need a successful round
            // trip to mark the engine as "loaded".
            using var req = new HttpRequestMessage(HttpMethod.Get, ResolveUrl(cfg.BaseUrl, "/v1/models"));
            ApplyAuth(req, cfg);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

            // Some servers (older LM Studio, proxies) don't implement
            // /v1/models — accept 404 here so the engine still becomes
            // ready and let the actual chat request surface the real
            // error if the model itself is what's wrong.
            if (!resp.IsSuccessStatusCode && resp.StatusCode != System.Net.HttpStatusCode.NotFound)
            {
                throw new InvalidOperationException(
                    $"{DisplayName} endpoint returned {(int)resp.StatusCode} {resp.StatusCode}.");
            }

            // This is set only after a successful probe. A 404 also counts, so "loaded" means
            // reachable, not that the model exists. Loading a different model simply replaces the
            // id.
            LoadedModelId = model.Id;
            _logger.LogInformation("{Engine} endpoint reachable for {Name}", DisplayName, model.Name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var msg = ex switch
            {
                HttpRequestException => $"Could not reach {DisplayName} endpoint at {cfg.BaseUrl}. Is the server running and reachable from this machine?",
                TaskCanceledException => $"{DisplayName} endpoint at {cfg.BaseUrl} timed out. Server may be loading the model.",
                _ => $"Failed to verify {DisplayName} endpoint: {ex.Message}",
            };
            _logger.LogError(ex, "{Engine} load failed: {Message}", DisplayName, msg);
            ModelLoadFailed?.Invoke(msg);
            throw new InvalidOperationException(msg, ex);
        }
        finally
        {
            // This fires on every path that reaches the try, including after ModelLoadFailed and
            // before the rethrow, so listeners must not treat it as success. The early return for
            // an already loaded model raises no events at all.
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
        // This runs on every generation. It costs nothing when the id matches, and otherwise it
        // probes and may throw before any request is sent.
        await LoadModelAsync(model, ct);

        // The config is parsed again because LoadModelAsync keeps no copy. Under the same JSON
        // this branch is unreachable once loading has succeeded.
        if (!TryReadConfig(model.EngineConfigJson, out var cfg) || cfg is null)
        {
            throw new InvalidOperationException($"{DisplayName} endpoint not configured.");
        }

        // Null and empty stop strings are dropped. When none remain, Stop stays null and
        // WhenWritingNull omits the field from the request.
        var stops = (additionalStopTokens ?? Array.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();

        var request = new ChatCompletionsRequest(
            Model: cfg.ModelName ?? model.Name,
            Messages: messages.Select(ToOpenAiMessage).ToList(),
            Stream: true,
            MaxTokens: preset.MaxTokens,
            Temperature: preset.Temperature,
            TopP: preset.TopP,
            Stop: stops.Count > 0 ? stops : null);

        await foreach (var token in StreamChatAsync(cfg, request, ct))
        {
            yield return token;
        }
    }

    public async Task<string> GenerateTitleAsync(
        LocalModel model,
        string userMessage,
        string assistantMessage,
        CancellationToken ct = default)
    {
        var titleMessages = new List<Message>
        {
            new() { Role = MessageRole.System, Content = TitleSystemPrompt },
            new()
            {
                Role = MessageRole.User,
                Content = $"User: {Truncate(userMessage, 300)}\nAssistant: {Truncate(assistantMessage, 300)}\nTitle:",
            },
        };

        // Low temperature keeps titles stable across runs. RepeatPenalty is set on the preset but
        // is not part of the request sent here.
        var titlePreset = new ModelPreset
        {
            MaxTokens = 25,
            Temperature = 0.3f,
            TopP = 0.9f,
            RepeatPenalty = 1.0f,
        };

        var sb = new StringBuilder();
        // The "\n" stop ends the title at its first line break, and MaxTokens 25 caps runaway
        // output.
        await foreach (var token in GenerateAsync(model, titleMessages, titlePreset, new[] { "\n" }, ct))
        {
            sb.Append(token);
        }

        // Trim removes the leading space or newline that models often emit before the title.
        return sb.ToString().Trim();
    }

    public void UnloadModel()
    {
        LoadedModelId = null;
    }

    public void Dispose()
    {
        // Dispose is idempotent. The HttpClient belongs to this instance and is disposed with it,
        // after which no request can be sent.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _http.Dispose();
        GC.SuppressFinalize(this);
    }

    // ─── HTTP / SSE plumbing ─────────────────────────────────────

    /// <summary>
    /// POST /v1/chat/completions with stream=true. Parses the SSE
    /// stream into per-token strings until the server emits
    /// <c>data: [DONE]</c> (or, as a last-resort safety net, EOF).
    /// </summary>
    private async IAsyncEnumerable<string> StreamChatAsync(
        RemoteEndpointConfig cfg,
        ChatCompletionsRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        using var httpReq = new HttpRequestMessage(HttpMethod.Post, ResolveUrl(cfg.BaseUrl, "/v1/chat/completions"))
        {
            Content = JsonContent.Create(request, options: SerializerOptions),
        };
        httpReq.Headers.Accept.ParseAdd("text/event-stream");
        ApplyAuth(httpReq, cfg);

        using var resp = await _http
            .SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, ct);

        if (!resp.IsSuccessStatusCode)
        {
            // The error body is read so the server's own message reaches the caller, capped at 500
            // characters.
            var errBody = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException(
                $"{DisplayName} /v1/chat/completions returned {(int)resp.StatusCode}: {Truncate(errBody, 500)}");
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        while (!reader.EndOfStream)
        {
            // Cancellation is checked between lines, so a stalled read waits on the ReadLineAsync
            // token.
            ct.ThrowIfCancellationRequested();

            // SSE delivery is line-oriented; we don't need to buffer
            // partial events since OpenAI always sends one event per
            // line (data: {...}\n).
            var line = await reader.ReadLineAsync(ct);
            // Blank lines are SSE event separators and carry no data.
            if (string.IsNullOrEmpty(line))
            {
                continue;
            }

            // Standard SSE preamble is "data: ". Some servers omit
            // the space; tolerate both.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // Both "data: {...}" and "data:{...}" produce "{...}" here.
            var payload = line.AsSpan("data:".Length).TrimStart();
            var payloadStr = payload.ToString();

            if (payloadStr == "[DONE]")
            {
                // Returning here releases the response before EOF, even if the server keeps the
                // connection open.
                yield break;
            }

            ChatCompletionsChunk? chunk;
            try
            {
                chunk = JsonSerializer.Deserialize<ChatCompletionsChunk>(payloadStr, SerializerOptions);
            }
            catch (JsonException ex)
            {
                // A bad chunk is dropped rather than ending the stream, so one malformed event
                // loses only its own text.
                _logger.LogDebug(ex, "Skipping unparseable SSE payload: {Payload}", Truncate(payloadStr, 200));
                continue;
            }

            // Only the first choice is streamed. Role-only or finish chunks, and events without
            // choices (errors, usage), carry no content and are skipped.
            var delta = chunk?.Choices?.FirstOrDefault()?.Delta?.Content;
            if (string.IsNullOrEmpty(delta))
            {
                continue;
            }

            yield return delta;
        }
    }

    /// <summary>
    /// Unknown roles fall back to "user" so a message is never dropped from the conversation.
    /// </summary>
    private static OpenAiMessage ToOpenAiMessage(Message m) => m.Role switch
    {
        MessageRole.System => new OpenAiMessage("system", m.Content),
        MessageRole.User => new OpenAiMessage("user", m.Content),
        MessageRole.Assistant => new OpenAiMessage("assistant", m.Content),
        MessageRole.Tool => new OpenAiMessage("tool", m.Content),
        _ => new OpenAiMessage("user", m.Content),
    };

    /// <summary>
    /// The key is appended as-is after "Bearer ", so a configured key must not include that prefix
    /// itself.
    /// </summary>
    private static void ApplyAuth(HttpRequestMessage req, RemoteEndpointConfig cfg)
    {
        // Ollama: no auth — empty Authorization is fine.
        // LM Studio: no auth required by default, but accepts a
        // sentinel like "lm-studio" — we let the user configure it
        // and only send when non-empty so a missing key doesn't
        // accidentally pass an empty Bearer.
        if (!string.IsNullOrEmpty(cfg.ApiKey))
        {
            // TryAddWithoutValidation skips the strict Bearer-token
            // syntax check on the header value. Needed because some
            // servers (notably Ollama's OpenAI-compat shim) accept
            // arbitrary Authorization values — including ones with
            // spaces or punctuation the strict validator rejects.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.ApiKey);
        }
    }

    private static string ResolveUrl(string baseUrl, string path)
    {
        var trimmedBase = baseUrl.TrimEnd('/');
        // We expect a base like http://localhost:1234 (no /v1).
        return path.StartsWith('/')
            ? trimmedBase + path
            : trimmedBase + "/" + path;
    }

    // ─── Config helpers ──────────────────────────────────────────

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private static bool TryReadConfig(string? json, out RemoteEndpointConfig? config)
    {
        config = null;
        // Null, empty or whitespace JSON means "not configured" rather than a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            config = JsonSerializer.Deserialize<RemoteEndpointConfig>(json, SerializerOptions);
            // A config without base_url is treated like a missing one, which also makes CanHandle
            // return false.
            return config is not null && !string.IsNullOrWhiteSpace(config.BaseUrl);
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as unconfigured instead of throwing, so CanHandle never
            // throws on bad config.
            return false;
        }
    }

    /// <summary>
    /// Counts UTF-16 chars. For example, a 600-character text with max 500 keeps the first 500.
    /// </summary>
    private static string Truncate(string text, int max) =>
        text.Length > max ? text[..max] : text;

    // ─── JSON wire models ────────────────────────────────────────

    /// <summary>
    /// Endpoint configuration, JSON-serialized onto
    /// <see cref="LocalModel.EngineConfigJson"/> at install time.
    /// </summary>
    public record RemoteEndpointConfig(
        [property: JsonPropertyName("base_url")] string BaseUrl,
        [property: JsonPropertyName("model_name")] string? ModelName,
        [property: JsonPropertyName("api_key")] string? ApiKey);

    /// <summary>
    /// One message in the OpenAI chat-completions format. We don't
    /// send tool calls, function definitions, or vision content.
    /// </summary>
    private record OpenAiMessage(string Role, string Content);

    /// <summary>
    /// The snake_case policy would already produce max_tokens and top_p. The explicit names pin the
    /// wire format regardless of the options used.
    /// </summary>
    private record ChatCompletionsRequest(
        string Model,
        List<OpenAiMessage> Messages,
        bool Stream,
        [property: JsonPropertyName("max_tokens")] int MaxTokens,
        float Temperature,
        [property: JsonPropertyName("top_p")] float TopP,
        List<string>? Stop);

    /// <summary>
    /// One SSE event payload. We only care about choices[0].delta.content;
    /// finish_reason is decoded but ignored here.
    /// </summary>
    private record ChatCompletionsChunk(
        [property: JsonPropertyName("choices")] List<ChatCompletionChoice>? Choices);

    private record ChatCompletionChoice(
        [property: JsonPropertyName("delta")] ChatCompletionDelta? Delta,
        [property: JsonPropertyName("finish_reason")] string? FinishReason);

    private record ChatCompletionDelta(
        [property: JsonPropertyName("role")] string? Role,
        [property: JsonPropertyName("content")] string? Content);
}
