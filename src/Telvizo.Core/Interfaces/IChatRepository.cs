using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// Conversation and message persistence.
/// </summary>
public interface IChatRepository
{
    // Conversations
    Task<Conversation> CreateConversationAsync(Conversation conversation, CancellationToken ct = default);
    /// <summary>
    /// Null when the id is unknown, including after a delete.
    /// </summary>
    Task<Conversation?> GetConversationAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Conversation>> GetConversationsAsync(CancellationToken ct = default);
    /// <summary>
    /// Overwrites the stored row with the passed object, so fields the caller left stale are
    /// persisted too.
    /// </summary>
    Task UpdateConversationAsync(Conversation conversation, CancellationToken ct = default);
    /// <summary>
    /// Callers that index messages for embeddings should purge them separately; this returns no
    /// message ids.
    /// </summary>
    Task DeleteConversationAsync(Guid id, CancellationToken ct = default);

    // Messages
    Task<Message> AddMessageAsync(Message message, CancellationToken ct = default);
    /// <summary>
    /// Order of the returned messages is fixed by the implementation; the prompt builder relies on
    /// it being chronological.
    /// </summary>
    Task<IReadOnlyList<Message>> GetMessagesAsync(Guid conversationId, CancellationToken ct = default);
    Task UpdateMessageAsync(Message message, CancellationToken ct = default);
    /// <summary>
    /// Unlike DeleteMessagesAfterAsync this returns nothing, so any embedding for the message must
    /// be purged by id.
    /// </summary>
    Task DeleteMessageAsync(Guid messageId, CancellationToken ct = default);
    /// <summary>Deletes every message in the conversation whose timestamp is after <paramref name="afterTimestamp"/>, returning their ids so the caller can purge embeddings.</summary>
    Task<IReadOnlyList<Guid>> DeleteMessagesAfterAsync(Guid conversationId, DateTime afterTimestamp, CancellationToken ct = default);

    // Cross-conversation search: case-insensitive match of query against message content. Returns
    // each matching conversation paired with its match count, ordered by UpdatedAt desc.
    Task<IReadOnlyList<(Conversation Conv, int MatchCount)>> SearchMessagesAsync(string query, CancellationToken ct = default);

    // Tags: user-assigned, cross-cutting labels (distinct from the auto DetectedTags).
    Task<IReadOnlyList<Tag>> GetTagsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the stored tag, which may carry values assigned on insert.
    /// </summary>
    Task<Tag> CreateTagAsync(Tag tag, CancellationToken ct = default);
    /// <summary>
    /// Deleting a tag should also drop its conversation links, or GetConversationTagsAsync may
    /// return dangling rows.
    /// </summary>
    Task DeleteTagAsync(Guid tagId, CancellationToken ct = default);
    /// <summary>
    /// Adding a pair that already exists is an edge case the implementation must decide on.
    /// </summary>
    Task AddTagToConversationAsync(Guid conversationId, Guid tagId, CancellationToken ct = default);
    Task RemoveTagFromConversationAsync(Guid conversationId, Guid tagId, CancellationToken ct = default);
    /// <summary>
    /// Only user-assigned tags appear here, never DetectedTags.
    /// </summary>
    Task<IReadOnlyList<ConversationTag>> GetConversationTagsAsync(Guid conversationId, CancellationToken ct = default);
}
