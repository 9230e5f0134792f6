/*
 * Runs plain chat turns over a repository, a model manager and an inference service. Sending and
 * regenerating both resolve the conversation and its model and change the stored history. They
 * then hand off to one private generator that reads the whole history back, streams tokens from
 * the model, and stores the reply when the stream ends, stops or is cancelled. The user's message
 * must be stored before that read so that it is part of the prompt. Titles, forks, pins, tags and
 * search are thin calls onto the repository, with title cleanup and fallbacks from
 * CodeChatService.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Code;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Chat;

/// <summary>
/// Chat service for plain text chat: conversations, streamed replies that are stored as they
/// finish, titles, tags, search and forks.
/// </summary>
public class ChatService
{
    /// <summary>
    /// The service holds only these injected dependencies; stored data lives behind the repository.
    /// </summary>
    private readonly IChatRepository _chatRepository;
    private readonly IInferenceService _inferenceService;
    private readonly IModelManager _modelManager;
    private readonly ILogger<ChatService> _logger;

    public ChatService(
        IChatRepository chatRepository,
        IInferenceService inferenceService,
        IModelManager modelManager,
        ILogger<ChatService> logger)
    {
        _chatRepository = chatRepository;
        _inferenceService = inferenceService;
        _modelManager = modelManager;
        _logger = logger;
    }

    /// <summary>
    /// A given system prompt is kept on the conversation and stored as its first message.
    /// </summary>
    public async Task<Conversation> CreateConversationAsync(
        Guid? modelId, string? systemPrompt, Guid? personaId = null, CancellationToken ct = default)
    {
        // A blank or whitespace-only prompt such as "  " becomes null, so no system message is
        // stored.
        var conversation = new Conversation
        {
            ModelId = modelId,
            SystemPrompt = string.IsNullOrWhiteSpace(systemPrompt) ? null : systemPrompt,
            PersonaId = personaId,
            ConversationType = ConversationType.Chat,
        };
        // The conversation row is created first so that the system message's ConversationId refers
        // to it.
        await _chatRepository.CreateConversationAsync(conversation, ct);

        if (conversation.SystemPrompt != null)
        {
            await _chatRepository.AddMessageAsync(new Message
            {
                ConversationId = conversation.Id,
                Role = MessageRole.System,
                Content = conversation.SystemPrompt,
            }, ct);
        }

        _logger.LogInformation("Created conversation: {Id}", conversation.Id);
        return conversation;
    }

    /// <summary>
    /// Stores the user's message, streams the reply and stores it. A cancelled reply keeps what
    /// was streamed so far, then the cancellation is thrown.
    /// </summary>
    public async IAsyncEnumerable<string> SendMessageAsync(
        Guid conversationId, string userContent, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // As an async iterator, none of this runs until the caller starts enumerating. A missing
        // conversation or model then throws before the user message is stored.
        var (conversation, model) = await GetConversationAndModelAsync(conversationId, ct);

        // Stored before GenerateReplyAsync reads the history, so the reply answers this message.
        await _chatRepository.AddMessageAsync(new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.User,
            Content = userContent,
        }, ct);

        await foreach (var token in GenerateReplyAsync(conversation, model, ct))
            yield return token;
    }

    /// <summary>
    /// Drops everything after the last user message and answers it again; with no user message
    /// there is nothing to regenerate and the stream is empty.
    /// </summary>
    public async IAsyncEnumerable<string> RegenerateLastAsync(
        Guid conversationId, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var (conversation, model) = await GetConversationAndModelAsync(conversationId, ct);

        // Takes the last user message in the order the repository returns the messages.
        var lastUser = (await _chatRepository.GetMessagesAsync(conversationId, ct))
            .LastOrDefault(m => m.Role == MessageRole.User);
        // Returning here leaves the conversation untouched.
        if (lastUser == null)
            yield break;
        // The cut is made by timestamp, using the user message's CreatedAt, not by message id.
        await _chatRepository.DeleteMessagesAfterAsync(conversationId, lastUser.CreatedAt, ct);

        await foreach (var token in GenerateReplyAsync(conversation, model, ct))
            yield return token;
    }

    /// <summary>
    /// Each of the three lookups throws InvalidOperationException with its own message when it
    /// fails.
    /// </summary>
    private async Task<(Conversation, LocalModel)> GetConversationAndModelAsync(Guid conversationId, CancellationToken ct)
    {
        var conversation = await _chatRepository.GetConversationAsync(conversationId, ct)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found.");
        if (conversation.ModelId == null)
            throw new InvalidOperationException("No model selected for this conversation.");
        var model = await _modelManager.GetModelAsync(conversation.ModelId.Value, ct)
            ?? throw new InvalidOperationException("Selected model not found.");
        return (conversation, model);
    }

    private async IAsyncEnumerable<string> GenerateReplyAsync(
        Conversation conversation, LocalModel model, [EnumeratorCancellation] CancellationToken ct)
    {
        // The full stored history, including any system message, goes to the model.
        var history = (await _chatRepository.GetMessagesAsync(conversation.Id, ct)).ToList();
        var preset = await _modelManager.GetOrCreatePresetAsync(model.Id, ct);

        var reply = new StringBuilder();
        try
        {
            // The token is passed to the inference call, so cancelling stops generation as well as
            // this loop.
            await foreach (var token in _inferenceService.GenerateAsync(model, history, preset, ct: ct))
            {
                // Appended before the yield, so any token the caller received is in the saved
                // reply even if the caller stops there.
                reply.Append(token);
                yield return token;
            }
        }
        finally
        {
            // Saved on cancellation too, without the cancelled token, so what the user saw stays.
            if (reply.Length > 0)
            {
                // The finally also runs when the caller leaves its await foreach early and
                // disposes this iterator, so a partial reply is saved then too; an empty reply
                // saves nothing. CancellationToken.None keeps an already-cancelled token from
                // aborting these writes.
                await _chatRepository.AddMessageAsync(new Message
                {
                    ConversationId = conversation.Id,
                    Role = MessageRole.Assistant,
                    Content = reply.ToString(),
                    ModelName = model.DisplayName,
                }, CancellationToken.None);
                await _chatRepository.UpdateConversationAsync(conversation, CancellationToken.None);
                await _modelManager.UpdateModelLastUsedAsync(model.Id, CancellationToken.None);
            }
        }
        // Reached only when the stream ran out. If generation ended quietly after cancellation,
        // this still surfaces OperationCanceledException to the caller.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Asks the model for a short title and stores it; any failure gives a title made from the
    /// user's text.
    /// </summary>
    public async Task<string> GenerateSmartTitleAsync(
        Guid conversationId, string userMessage, string assistantMessage, CancellationToken ct = default)
    {
        // The catch takes every exception, cancellation included, so a failure or cancellation
        // still yields the fallback title.
        try
        {
            var conversation = await _chatRepository.GetConversationAsync(conversationId, ct);
            // With no conversation or no model, the fallback is returned but not stored.
            if (conversation?.ModelId == null)
                return CodeChatService.FallbackTitle(userMessage);
            var model = await _modelManager.GetModelAsync(conversation.ModelId.Value, ct);
            if (model == null)
                return CodeChatService.FallbackTitle(userMessage);

            var title = CodeChatService.CleanTitle(
                await _inferenceService.GenerateTitleAsync(model, userMessage, assistantMessage, ct));
            // A cleaned title that is empty is replaced by the fallback, which is then stored.
            if (string.IsNullOrWhiteSpace(title))
                title = CodeChatService.FallbackTitle(userMessage);

            conversation.Title = title;
            await _chatRepository.UpdateConversationAsync(conversation, ct);
            return title;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Smart title generation failed for conversation {Id}", conversationId);
            return CodeChatService.FallbackTitle(userMessage);
        }
    }

    public async Task SwitchModelAsync(Guid conversationId, Guid modelId, CancellationToken ct = default)
    {
        var conversation = await _chatRepository.GetConversationAsync(conversationId, ct);
        // A missing conversation is ignored. The model id is stored without checking that the
        // model exists.
        if (conversation == null) return;
        conversation.ModelId = modelId;
        await _chatRepository.UpdateConversationAsync(conversation, ct);
    }

    /// <summary>
    /// Copies a conversation up to and including one message into a new conversation.
    /// </summary>
    public async Task<Conversation> ForkConversationAsync(Guid conversationId, Guid messageId, CancellationToken ct = default)
    {
        var source = await _chatRepository.GetConversationAsync(conversationId, ct)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found.");
        // The position is counted in the order of the loaded Messages list.
        var cut = source.Messages.FindIndex(m => m.Id == messageId);
        if (cut < 0)
            throw new InvalidOperationException("The message to fork from is not in this conversation.");

        // A source titled "Trip plans" gives "Trip plans (fork)". Only the fields set here are
        // carried over, and the rest keep their defaults.
        var fork = new Conversation
        {
            Title = $"{source.Title} (fork)",
            ModelId = source.ModelId,
            SystemPrompt = source.SystemPrompt,
            PersonaId = source.PersonaId,
            ConversationType = source.ConversationType,
            WorkingDirectory = source.WorkingDirectory,
        };
        await _chatRepository.CreateConversationAsync(fork, ct);

        // Take(cut + 1) includes the chosen message, so a cut of 2 copies the first three
        // messages.
        foreach (var message in source.Messages.Take(cut + 1))
        {
            // Each copy gets a new Id and the fork's ConversationId but keeps CreatedAt, so the
            // copies sort as the originals did.
            await _chatRepository.AddMessageAsync(new Message
            {
                ConversationId = fork.Id,
                Role = message.Role,
                Content = message.Content,
                TokenCount = message.TokenCount,
                CreatedAt = message.CreatedAt,
                ModelName = message.ModelName,
                IsToolCall = message.IsToolCall,
                IsToolResult = message.IsToolResult,
                ToolName = message.ToolName,
                ToolCallId = message.ToolCallId,
                ToolArguments = message.ToolArguments,
            }, ct);
        }
        return fork;
    }

    // ── Conversation Management ──

    /// <summary>Every conversation of every type, newest first, with messages in order.</summary>
    public async Task<IReadOnlyList<Conversation>> GetConversationsAsync(CancellationToken ct = default)
    {
        var conversations = await _chatRepository.GetConversationsAsync(ct);
        foreach (var conversation in conversations)
            conversation.Messages.Sort((a, b) => a.CreatedAt.CompareTo(b.CreatedAt));
        return conversations;
    }

    public async Task<Conversation?> GetConversationAsync(Guid id, CancellationToken ct = default)
        => await _chatRepository.GetConversationAsync(id, ct);

    public async Task DeleteConversationAsync(Guid id, CancellationToken ct = default)
        => await _chatRepository.DeleteConversationAsync(id, ct);

    public async Task RenameConversationAsync(Guid id, string newTitle, CancellationToken ct = default)
    {
        var conv = await _chatRepository.GetConversationAsync(id, ct);
        if (conv == null) return;
        conv.Title = newTitle;
        await _chatRepository.UpdateConversationAsync(conv, ct);
    }

    public async Task TogglePinAsync(Guid id, CancellationToken ct = default)
    {
        var conv = await _chatRepository.GetConversationAsync(id, ct);
        if (conv == null) return;
        // Flips the stored flag; a missing conversation is ignored, as in rename and archive.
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

    // ── Search and Tags ──

    public Task<IReadOnlyList<(Conversation Conv, int MatchCount)>> SearchMessagesAsync(string query, CancellationToken ct = default)
        => _chatRepository.SearchMessagesAsync(query, ct);

    public Task<IReadOnlyList<Tag>> GetTagsAsync(CancellationToken ct = default)
        => _chatRepository.GetTagsAsync(ct);

    /// <summary>
    /// The new tag gets a fresh Id from its property default.
    /// </summary>
    public Task<Tag> CreateTagAsync(string name, string color, CancellationToken ct = default)
        => _chatRepository.CreateTagAsync(new Tag { Name = name, Color = color }, ct);

    public Task DeleteTagAsync(Guid tagId, CancellationToken ct = default)
        => _chatRepository.DeleteTagAsync(tagId, ct);

    public Task AddTagToConversationAsync(Guid conversationId, Guid tagId, CancellationToken ct = default)
        => _chatRepository.AddTagToConversationAsync(conversationId, tagId, ct);

    public Task RemoveTagFromConversationAsync(Guid conversationId, Guid tagId, CancellationToken ct = default)
        => _chatRepository.RemoveTagFromConversationAsync(conversationId, tagId, ct);
}
