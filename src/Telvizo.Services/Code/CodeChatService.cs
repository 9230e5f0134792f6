/*
 * Code-mode chat service that creates conversations, runs the code agent against them and keeps
 * their stored state current. A new conversation gets the tool system prompt both on the
 * conversation and as its first stored system message. SendMessageAsync stores the user's message
 * and reads the history. It then passes that same list to CodeAgentService and streams the agent's
 * events back. On tool-call, tool-result and done events it stores the latest matching message
 * from that list. Title generation asks the model for a title, cleans it and falls back to text
 * taken from the user's message; the management methods load a conversation, change it and save
 * it.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Code;

/// <summary>
/// Chat service for "Code Mode" — full code intelligence.
/// Composes the reusable CodeAgentService with code-specific context
/// (tool prompts, working directory, extended toolkit).
/// </summary>
public class CodeChatService
{
    private readonly IChatRepository _chatRepository;
    private readonly IInferenceService _inferenceService;
    private readonly IModelManager _modelManager;
    private readonly IToolExecutor _toolExecutor;
    private readonly CodeAgentService _agentService;
    private readonly ILogger<CodeChatService> _logger;

    public CodeChatService(
        IChatRepository chatRepository,
        IInferenceService inferenceService,
        IModelManager modelManager,
        IToolExecutor toolExecutor,
        CodeAgentService agentService,
        ILogger<CodeChatService> logger)
    {
        _chatRepository = chatRepository;
        _inferenceService = inferenceService;
        _modelManager = modelManager;
        _toolExecutor = toolExecutor;
        _agentService = agentService;
        _logger = logger;
    }

    /// <summary>
    /// Create a new conversation for code mode, with a system prompt that guides
    /// the model into developer-mode.
    /// </summary>
    public async Task<Conversation> CreateConversationAsync(
        Guid? modelId, string workingDirectory,
        ConversationType conversationType = ConversationType.Code,
        CancellationToken ct = default)
    {
        // The prompt is built once and used both as the conversation's SystemPrompt and as the
        // stored system message, so the two always match.
        var toolSystemPrompt = _toolExecutor.BuildToolSystemPrompt();

        var conversation = new Conversation
        {
            ModelId = modelId,
            SystemPrompt = toolSystemPrompt,
            ConversationType = conversationType,
            WorkingDirectory = workingDirectory,
        };

        // The system message below refers to conversation.Id, so it is added only after the
        // conversation itself has been stored.
        await _chatRepository.CreateConversationAsync(conversation, ct);

        _logger.LogInformation("Created code conversation: {Id} with working dir: {Dir}",
            conversation.Id, workingDirectory);

        var systemMessage = new Message
        {
            ConversationId = conversation.Id,
            Role = MessageRole.System,
            Content = toolSystemPrompt
        };
        await _chatRepository.AddMessageAsync(systemMessage, ct);

        return conversation;
    }

    /// <summary>
    /// Send a message and run the code agent loop — streaming events.
    /// Delegates to CodeAgentService and persists new messages.
    /// </summary>
    public async IAsyncEnumerable<AgentStreamEvent> SendMessageAsync(
        Guid conversationId, string userContent,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // This is an async iterator, so these checks and their exceptions run on the first
        // MoveNextAsync, not when the method is called.
        var conversation = await _chatRepository.GetConversationAsync(conversationId, ct)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found.");

        if (conversation.ModelId == null)
            throw new InvalidOperationException("No model selected for this conversation.");

        var model = await _modelManager.GetModelAsync(conversation.ModelId.Value, ct)
            ?? throw new InvalidOperationException("Selected model not found.");

        // Conversations with no stored directory run the agent in the user's profile folder.
        var workingDirectory = conversation.WorkingDirectory
            ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Persist user message
        var userMessage = new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.User,
            Content = userContent
        };

        // The user message is stored before the history is read, so the history handed to the
        // agent ends with it.
        await _chatRepository.AddMessageAsync(userMessage, ct);

        // Get conversation history
        var history = (await _chatRepository.GetMessagesAsync(conversationId, ct)).ToList();

        var preset = await _modelManager.GetOrCreatePresetAsync(model.Id, ct);

        // Collect new messages to persist
        var newMessages = new List<Message>();

        // Run the code agent loop (delegates to CodeAgentService)
        await foreach (var evt in _agentService.RunAgentLoopAsync(
            model, history, preset, workingDirectory, ct))
        {
            // Track and persist new assistant/tool messages
            if (evt.Type == AgentEventType.ToolCallStart)
            {
                // Find the tool call message in history
                var toolCallMsg = history.LastOrDefault(m =>
                    m.Role == MessageRole.Assistant && m.IsToolCall);
                // The Contains guard stops a message from being stored twice. If two ToolCallStart
                // events arrive while the latest tool-call message is still the same object, only
                // the first event stores it.
                if (toolCallMsg != null && !newMessages.Contains(toolCallMsg))
                {
                    toolCallMsg.ConversationId = conversationId;
                    // ModelName is stamped only on assistant messages; tool results below carry no
                    // model name.
                    toolCallMsg.ModelName = model.DisplayName;
                    await _chatRepository.AddMessageAsync(toolCallMsg, ct);
                    newMessages.Add(toolCallMsg);
                }
            }
            else if (evt.Type == AgentEventType.ToolResult)
            {
                // Each ToolResult event takes only the most recent Tool message in the list.
                var toolResultMsg = history.LastOrDefault(m =>
                    m.Role == MessageRole.Tool);
                if (toolResultMsg != null && !newMessages.Contains(toolResultMsg))
                {
                    toolResultMsg.ConversationId = conversationId;
                    await _chatRepository.AddMessageAsync(toolResultMsg, ct);
                    newMessages.Add(toolResultMsg);
                }
            }
            else if (evt.Type == AgentEventType.Done)
            {
                // Track the final assistant message
                var assistantMsg = history.LastOrDefault(m =>
                    m.Role == MessageRole.Assistant && !m.IsToolCall);
                // Done picks the last plain assistant reply, excluding tool-call messages, so the
                // final answer is stored once.
                if (assistantMsg != null && !newMessages.Contains(assistantMsg))
                {
                    assistantMsg.ConversationId = conversationId;
                    assistantMsg.ModelName = model.DisplayName;
                    await _chatRepository.AddMessageAsync(assistantMsg, ct);
                    newMessages.Add(assistantMsg);
                }
            }

            // Any matching message is stored before its event is yielded, so a consumer reacting
            // to an event can already load that message from the repository.
            yield return evt;
        }

        // Update conversation timestamp
        conversation.UpdatedAt = DateTime.UtcNow;
        // This runs only if the caller enumerates the stream to the end. If enumeration stops
        // early, neither the timestamp nor the model's last-used time is updated.
        await _chatRepository.UpdateConversationAsync(conversation, ct);

        await _modelManager.UpdateModelLastUsedAsync(model.Id, ct);
    }

    // ── Smart Title Generation ──

    /// <summary>
    /// Generate a concise title for the conversation using the LLM.
    /// </summary>
    public async Task<string> GenerateSmartTitleAsync(
        Guid conversationId, string userMessage, string assistantMessage,
        CancellationToken ct = default)
    {
        // Exceptions inside the try, cancellation included, are logged and turned into a fallback
        // title, so callers get a string back.
        try
        {
            var conversation = await _chatRepository.GetConversationAsync(conversationId, ct);
            // This covers both a missing conversation and one with no model selected.
            if (conversation?.ModelId == null)
                return FallbackTitle(userMessage);

            var model = await _modelManager.GetModelAsync(conversation.ModelId.Value, ct);
            if (model == null)
                return FallbackTitle(userMessage);

            var title = await _inferenceService.GenerateTitleAsync(model, userMessage, assistantMessage, ct);
            var cleaned = CleanTitle(title);

            // If the model's reply cleans down to nothing, the title is built from the user's
            // message instead.
            if (string.IsNullOrWhiteSpace(cleaned))
                cleaned = FallbackTitle(userMessage);

            // The title is saved only on this path; the early fallback returns and the catch block
            // do not store anything.
            conversation.Title = cleaned;
            await _chatRepository.UpdateConversationAsync(conversation, ct);

            return cleaned;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Smart title generation failed for code conversation {Id}", conversationId);
            return FallbackTitle(userMessage);
        }
    }

    // ── Conversation Management ──

    public async Task<IReadOnlyList<Conversation>> GetConversationsByTypeAsync(
        ConversationType type, CancellationToken ct = default)
    {
        var all = await _chatRepository.GetConversationsAsync(ct);
        // Every conversation is loaded and then filtered in memory by type.
        return all.Where(c => c.ConversationType == type).ToList();
    }

    public async Task<Conversation?> GetConversationAsync(Guid id, CancellationToken ct = default)
        => await _chatRepository.GetConversationAsync(id, ct);

    public async Task DeleteConversationAsync(Guid id, CancellationToken ct = default)
        => await _chatRepository.DeleteConversationAsync(id, ct);

    public async Task RenameConversationAsync(Guid id, string newTitle, CancellationToken ct = default)
    {
        var conv = await _chatRepository.GetConversationAsync(id, ct);
        // An unknown id is ignored without an error; the toggle methods below behave the same way.
        if (conv == null) return;
        conv.Title = newTitle;
        await _chatRepository.UpdateConversationAsync(conv, ct);
    }

    public async Task TogglePinAsync(Guid id, CancellationToken ct = default)
    {
        var conv = await _chatRepository.GetConversationAsync(id, ct);
        if (conv == null) return;
        conv.IsPinned = !conv.IsPinned;
        await _chatRepository.UpdateConversationAsync(conv, ct);
    }

    public async Task ToggleArchiveAsync(Guid id, CancellationToken ct = default)
    {
        var conv = await _chatRepository.GetConversationAsync(id, ct);
        if (conv == null) return;
        conv.IsArchived = !conv.IsArchived;
        await _chatRepository.UpdateConversationAsync(conv, ct);
    }

    // ── Helpers ──

    internal static string FallbackTitle(string userMessage)
    {
        // Example: "  1. <b>Fix</b> the   build" trims to "1. <b>Fix</b> the   build". Tag removal
        // gives "1. Fix the   build", the numbering prefix goes, and collapsing spaces gives "Fix
        // the build".
        var title = userMessage.Trim();
        // Think blocks are removed with their content before the generic tag strip, which would
        // otherwise leave the reasoning text behind.
        title = Regex.Replace(title, @"<think>[\s\S]*?</think>", "", RegexOptions.IgnoreCase);
        title = Regex.Replace(title, @"<[^>]+>", "");
        title = Regex.Replace(title, @"^\s*[\d]+\.\s+", "");
        title = Regex.Replace(title, @"^\s*[-*•]\s+", "");
        title = Regex.Replace(title, @"\s+", " ").Trim();

        // Input made only of tags, bullets or whitespace ends up here.
        if (string.IsNullOrWhiteSpace(title))
            return "New Conversation";

        if (title.Length > 50)
        {
            // LastIndexOf searches backward from index 50. A last space at 45 gives the first 45
            // characters plus "...", 48 in all. When there is no space beyond index 20, the text
            // is cut at 50 characters, giving 53.
            var lastSpace = title.LastIndexOf(' ', 50);
            title = lastSpace > 20 ? title[..lastSpace] + "..." : title[..50] + "...";
        }

        return title;
    }

    internal static string CleanTitle(string title)
    {
        title = Regex.Replace(title, @"<think>[\s\S]*?</think>", "", RegexOptions.IgnoreCase);
        title = Regex.Replace(title, @"<[^>]+>", "");
        // Example: "\"Title: Fixing builds.\"" loses its quotes, then the "Title:" prefix, then
        // the trailing period, leaving "Fixing builds". Curly quotes are trimmed as well.
        title = title.Trim().Trim('"', '\'', '\u201C', '\u201D');
        title = Regex.Replace(title, @"^(?:Title|Topic|Subject)\s*:\s*", "", RegexOptions.IgnoreCase);
        title = Regex.Replace(title, @"^\s*[\d]+\.\s+", "");
        // Only trailing punctuation is dropped here, so a question-style title loses its final
        // question mark.
        title = title.TrimEnd('.', '!', '?', ',', ';', ':');
        title = Regex.Replace(title, @"\s+", " ").Trim();

        // Unlike FallbackTitle, this cut adds no ellipsis and may split a word. An empty result is
        // returned as is and handled by the caller.
        if (title.Length > 60)
            title = title[..60];

        return title;
    }
}
