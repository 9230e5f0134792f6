/*
 * Manages video conversations on top of the chat repository: it creates them with the Video type,
 * runs a generation that stores the prompt and result as a user and assistant message pair, and
 * edits title, archive and pin flags. Each edit method loads the conversation, changes one field
 * and saves it, doing nothing when the id is unknown.
 */
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Video;

public class VideoChatService(
    IChatRepository chatRepository,
    IVideoGenerationService videoGenerationService,
    IModelManager modelManager,
    ILogger<VideoChatService> logger)
{
    /// <summary>
    /// modelId may be null; GenerateVideoAsync then refuses to run until a model is set.
    /// </summary>
    public async Task<Conversation> CreateConversationAsync(Guid? modelId, CancellationToken ct = default)
    {
        var conversation = new Conversation
        {
            ModelId = modelId,
            ConversationType = ConversationType.Video
        };
        await chatRepository.CreateConversationAsync(conversation, ct);
        logger.LogInformation("Created video conversation: {Id}", conversation.Id);
        return conversation;
    }

    public async Task<VideoGenerationResult> GenerateVideoAsync(
        Guid conversationId,
        string prompt,
        VideoGenerationParams parameters,
        IProgress<ImageGenerationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Three lookups must succeed before anything is saved: the conversation, its model id and
        // the model record; each failure throws InvalidOperationException.
        var conversation = await chatRepository.GetConversationAsync(conversationId, ct)
            ?? throw new InvalidOperationException($"Conversation {conversationId} not found.");

        if (conversation.ModelId is null)
            throw new InvalidOperationException("No model selected for this conversation.");

        var model = await modelManager.GetModelAsync(conversation.ModelId.Value, ct)
            ?? throw new InvalidOperationException("Selected model not found.");

        // Loading comes before the user message is stored, so a load failure leaves no trace in
        // the conversation.
        await videoGenerationService.LoadModelAsync(model, ct);

        // Save user message
        var userMessage = new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.User,
            Content = prompt
        };
        await chatRepository.AddMessageAsync(userMessage, ct);

        // If generation throws, the user message already saved stays without an assistant reply,
        // and the timestamps below are not updated.
        var result = await videoGenerationService.GenerateVideoAsync(prompt, parameters, progress, ct);

        // Save assistant message with frame directory and metadata
        var assistantMessage = new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.Assistant,
            Content = result.FrameDirectory,
            ModelName = model.DisplayName
        };
        // The reply's Content is the result's frame directory, not text, and ModelName records
        // which model produced it.
        await chatRepository.AddMessageAsync(assistantMessage, ct);

        // Touching UpdatedAt and the model's last-used time happens only after both messages are
        // saved.
        conversation.UpdatedAt = DateTime.UtcNow;
        await chatRepository.UpdateConversationAsync(conversation, ct);
        await modelManager.UpdateModelLastUsedAsync(model.Id, ct);

        return result;
    }

    public string GenerateTitle(string prompt)
    {
        var trimmed = prompt.Trim();
        // Example: a 60-char trimmed prompt becomes its first 50 chars plus "...", 53 in all; 50
        // chars or fewer come back trimmed but whole.
        return trimmed.Length <= 50 ? trimmed : trimmed[..50] + "...";
    }

    public async Task UpdateTitleAsync(Guid conversationId, string title, CancellationToken ct = default)
    {
        var conv = await chatRepository.GetConversationAsync(conversationId, ct);
        if (conv is null) return;
        conv.Title = title;
        await chatRepository.UpdateConversationAsync(conv, ct);
    }

    public async Task<Conversation?> GetConversationAsync(Guid id, CancellationToken ct = default)
        => await chatRepository.GetConversationAsync(id, ct);

    public async Task DeleteConversationAsync(Guid id, CancellationToken ct = default)
        => await chatRepository.DeleteConversationAsync(id, ct);

    /// <summary>
    /// Flips the stored flag, so two calls in a row restore the original state.
    /// </summary>
    public async Task ToggleArchiveAsync(Guid id, CancellationToken ct = default)
    {
        var conv = await chatRepository.GetConversationAsync(id, ct);
        if (conv is null) return;
        conv.IsArchived = !conv.IsArchived;
        await chatRepository.UpdateConversationAsync(conv, ct);
    }

    public async Task RenameConversationAsync(Guid id, string newTitle, CancellationToken ct = default)
    {
        var conv = await chatRepository.GetConversationAsync(id, ct);
        if (conv is null) return;
        conv.Title = newTitle;
        await chatRepository.UpdateConversationAsync(conv, ct);
    }

    public async Task TogglePinAsync(Guid id, CancellationToken ct = default)
    {
        var conv = await chatRepository.GetConversationAsync(id, ct);
        if (conv is null) return;
        conv.IsPinned = !conv.IsPinned;
        await chatRepository.UpdateConversationAsync(conv, ct);
    }
}
