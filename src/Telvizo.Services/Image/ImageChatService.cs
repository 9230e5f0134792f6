using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Image;

/// <summary>
/// Orchestrates image generation within chat conversations. Handles model
/// loading, message persistence, and conversation management for the dedicated
/// image chat page. Separate from ChatService because the image workflow
/// (prompt → generate → display image) is fundamentally different from
/// text chat (send → stream tokens).
/// </summary>
public class ImageChatService
{
    private readonly IChatRepository _chatRepository;
    private readonly IImageGenerationService _imageGenerationService;
    private readonly IModelManager _modelManager;
    private readonly ILogger<ImageChatService> _logger;

    public ImageChatService(
        IChatRepository chatRepository,
        IImageGenerationService imageGenerationService,
        IModelManager modelManager,
        ILogger<ImageChatService> logger)
    {
        _chatRepository = chatRepository;
        _imageGenerationService = imageGenerationService;
        _modelManager = modelManager;
        _logger = logger;
    }

    /// <summary>
    /// Create a new image generation conversation and persist it.
    /// </summary>
    public async Task<Conversation> CreateConversationAsync(Guid? modelId, CancellationToken ct = default)
    {
        var conversation = new Conversation
        {
            ModelId = modelId,
            ConversationType = ConversationType.Image
        };
        await _chatRepository.CreateConversationAsync(conversation, ct);
        _logger.LogInformation("Created image conversation: {Id}", conversation.Id);
        return conversation;
    }

    /// <summary>
    /// Generate an image from a prompt, persisting both the user prompt and the
    /// generated image as messages in the conversation.
    /// </summary>
    public async Task<ImageGenerationResult> GenerateImageAsync(
        Guid conversationId,
        string prompt,
        ImageGenerationParams parameters,
        IProgress<ImageGenerationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Load the model for this conversation.
        var conversation = await _chatRepository.GetConversationAsync(conversationId, ct);
        if (conversation == null)
            throw new InvalidOperationException($"Conversation {conversationId} not found.");
        if (conversation.ModelId == null)
            throw new InvalidOperationException("No model selected for this conversation.");

        var model = await _modelManager.GetModelAsync(conversation.ModelId.Value, ct);
        if (model == null)
            throw new InvalidOperationException("Selected model not found.");

        // The model is loaded before anything is persisted, so a failed load leaves no orphan user
        // message in the conversation.
        await _imageGenerationService.LoadModelAsync(model, ct);

        // Persist the user's prompt as a message.
        var userMessage = new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.User,
            Content = prompt
        };
        // The prompt is saved before generation starts, so if generation throws or is cancelled
        // the conversation keeps the prompt with no assistant reply.
        await _chatRepository.AddMessageAsync(userMessage, ct);

        // Generate the image.
        var result = await _imageGenerationService.GenerateImageAsync(prompt, parameters, progress, ct);

        // Persist the assistant's image as a message. The content field stores
        // the generated image's path.
        var assistantMessage = new Message
        {
            ConversationId = conversationId,
            Role = MessageRole.Assistant,
            Content = result.ImagePath,
            ModelName = model.DisplayName
        };
        // Content holds the image path, not text, so readers of image conversations must treat
        // assistant content as a file path.
        await _chatRepository.AddMessageAsync(assistantMessage, ct);

        // Update conversation timestamp.
        conversation.UpdatedAt = DateTime.UtcNow;
        // The timestamp and last-used updates run only after both messages are saved; a failure
        // between them leaves the messages without a refreshed UpdatedAt.
        await _chatRepository.UpdateConversationAsync(conversation, ct);

        // Mark the model as recently used.
        await _modelManager.UpdateModelLastUsedAsync(model.Id, ct);

        return result;
    }

    /// <summary>
    /// Generate a short conversation title from the prompt: first 50 chars of
    /// the prompt, or the prompt itself if it's shorter.
    /// </summary>
    public string GenerateTitle(string prompt)
    {
        var trimmed = prompt.Trim();
        // Example: a 70-char trimmed prompt gives its first 50 chars plus "...", 53 in all; at 50
        // chars or fewer the trimmed prompt is returned unchanged.
        return trimmed.Length <= 50 ? trimmed : trimmed[..50] + "...";
    }

    public async Task UpdateTitleAsync(Guid conversationId, string title, CancellationToken ct = default)
    {
        var conv = await _chatRepository.GetConversationAsync(conversationId, ct);
        // A missing conversation is silently ignored here and in the other update helpers below,
        // unlike GenerateImageAsync, which throws.
        if (conv == null) return;
        conv.Title = title;
        await _chatRepository.UpdateConversationAsync(conv, ct);
    }

    public async Task<Conversation?> GetConversationAsync(Guid id, CancellationToken ct = default) =>
        await _chatRepository.GetConversationAsync(id, ct);

    public async Task DeleteConversationAsync(Guid id, CancellationToken ct = default) =>
        await _chatRepository.DeleteConversationAsync(id, ct);

    public async Task ToggleArchiveAsync(Guid id, CancellationToken ct = default)
    {
        var conv = await _chatRepository.GetConversationAsync(id, ct);
        if (conv == null) return;
        // This flips the flag rather than setting it, so two overlapping calls cancel each other
        // out.
        conv.IsArchived = !conv.IsArchived;
        await _chatRepository.UpdateConversationAsync(conv, ct);
    }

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
        conv.IsPinned = !conv.IsPinned;
        await _chatRepository.UpdateConversationAsync(conv, ct);
    }
}
