/*
 * Stores chats, their messages and tags through one EF Core context. Each write method commits its
 * change before returning. Reads either load a single conversation with its messages sorted by
 * CreatedAt, or return filtered lists. Deletes by id look the entity up first and do nothing when
 * it is absent. Search counts matches per conversation in one query, loads those conversations in
 * a second query, and joins the two in memory.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Telvizo.Infrastructure.Repositories;

public class ChatRepository : IChatRepository
{
    /// <summary>
    /// Every method shares this context, so entities loaded by one call stay tracked for later
    /// calls on the same repository instance.
    /// </summary>
    private readonly TelvizoDbContext _db;

    public ChatRepository(TelvizoDbContext db)
    {
        _db = db;
    }

    public async Task<Conversation> CreateConversationAsync(Conversation conversation, CancellationToken ct = default)
    {
        _db.Conversations.Add(conversation);
        await _db.SaveChangesAsync(ct);
        return conversation;
    }

    public async Task<Conversation?> GetConversationAsync(Guid id, CancellationToken ct = default)
    {
        // The filtered Include sorts each conversation's loaded Messages by CreatedAt. The method
        // returns null when no conversation has the id.
        return await _db.Conversations
            .Include(c => c.Messages.OrderBy(m => m.CreatedAt))
            .FirstOrDefaultAsync(c => c.Id == id, ct);
    }

    public async Task<IReadOnlyList<Conversation>> GetConversationsAsync(CancellationToken ct = default)
    {
        // Loads every conversation with its messages and its tag links, but not the Tag entities
        // themselves, with the most recently updated first.
        return await _db.Conversations
            .Include(c => c.Messages)
            .Include(c => c.ConversationTags)
            .OrderByDescending(c => c.UpdatedAt)
            .ToListAsync(ct);
    }

    public async Task UpdateConversationAsync(Conversation conversation, CancellationToken ct = default)
    {
        // The timestamp is set before saving, so the next GetConversationsAsync call lists this
        // conversation first.
        conversation.UpdatedAt = DateTime.UtcNow;
        _db.Conversations.Update(conversation);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteConversationAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync checks already-tracked entities before querying. An unknown id is a silent
        // no-op that makes no save.
        var conversation = await _db.Conversations.FindAsync([id], ct);
        if (conversation != null)
        {
            _db.Conversations.Remove(conversation);
            await _db.SaveChangesAsync(ct);
        }
    }

    public async Task<Message> AddMessageAsync(Message message, CancellationToken ct = default)
    {
        _db.Messages.Add(message);
        await _db.SaveChangesAsync(ct);
        return message;
    }

    public async Task<IReadOnlyList<Message>> GetMessagesAsync(Guid conversationId, CancellationToken ct = default)
    {
        return await _db.Messages
            .Where(m => m.ConversationId == conversationId)
            .OrderBy(m => m.CreatedAt)
            .ToListAsync(ct);
    }

    public async Task UpdateMessageAsync(Message message, CancellationToken ct = default)
    {
        _db.Messages.Update(message);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteMessageAsync(Guid messageId, CancellationToken ct = default)
    {
        var message = await _db.Messages.FindAsync([messageId], ct);
        if (message != null)
        {
            _db.Messages.Remove(message);
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Only messages strictly newer than afterTimestamp are removed. For messages at 10:00, 10:05
    /// and 10:10 with afterTimestamp 10:05, only the 10:10 message is deleted and its id is
    /// returned.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> DeleteMessagesAfterAsync(Guid conversationId, DateTime afterTimestamp, CancellationToken ct = default)
    {
        var toDelete = await _db.Messages
            .Where(m => m.ConversationId == conversationId && m.CreatedAt > afterTimestamp)
            .OrderBy(m => m.CreatedAt)
            .ToListAsync(ct);

        // Ids are captured before removal, in CreatedAt order. When nothing matches, an empty list
        // is returned and no save happens.
        var deletedIds = toDelete.Select(m => m.Id).ToList();

        if (toDelete.Count > 0)
        {
            _db.Messages.RemoveRange(toDelete);
            await _db.SaveChangesAsync(ct);
        }

        return deletedIds;
    }

    public async Task<IReadOnlyList<(Conversation Conv, int MatchCount)>> SearchMessagesAsync(string query, CancellationToken ct = default)
    {
        // The LIKE pattern wraps the query in %, so any message containing it counts. Grouping and
        // counting run in the database, yielding one row per conversation.
        var matchingIds = await _db.Messages
            .Where(m => EF.Functions.Like(m.Content, $"%{query}%"))
            .GroupBy(m => m.ConversationId)
            .Select(g => new { ConversationId = g.Key, MatchCount = g.Count() })
            .ToListAsync(ct);

        var conversationIds = matchingIds.Select(m => m.ConversationId).ToList();

        // This second query loads only the conversation rows, without messages or tags.
        var conversations = await _db.Conversations
            .Where(c => conversationIds.Contains(c.Id))
            .ToListAsync(ct);

        // The inner join drops any group whose conversation was not loaded. Results are sorted by
        // match count, so a conversation with 3 hits comes before one with 1.
        return matchingIds
            .Join(conversations, r => r.ConversationId, c => c.Id, (r, c) => (c, r.MatchCount))
            .OrderByDescending(x => x.MatchCount)
            .ToList();
    }

    public async Task<IReadOnlyList<Tag>> GetTagsAsync(CancellationToken ct = default)
    {
        return await _db.Tags.OrderBy(t => t.Name).ToListAsync(ct);
    }

    public async Task<Tag> CreateTagAsync(Tag tag, CancellationToken ct = default)
    {
        _db.Tags.Add(tag);
        await _db.SaveChangesAsync(ct);
        return tag;
    }

    public async Task DeleteTagAsync(Guid tagId, CancellationToken ct = default)
    {
        var tag = await _db.Tags.FindAsync([tagId], ct);
        if (tag != null)
        {
            _db.Tags.Remove(tag);
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Checking for an existing link first makes repeated calls idempotent: a second call returns
    /// without adding a row or saving.
    /// </summary>
    public async Task AddTagToConversationAsync(Guid conversationId, Guid tagId, CancellationToken ct = default)
    {
        var existing = await _db.ConversationTags
            .FirstOrDefaultAsync(ct2 => ct2.ConversationId == conversationId && ct2.TagId == tagId, ct);

        if (existing != null)
            return;

        _db.ConversationTags.Add(new ConversationTag
        {
            ConversationId = conversationId,
            TagId = tagId
        });
        await _db.SaveChangesAsync(ct);
    }

    public async Task RemoveTagFromConversationAsync(Guid conversationId, Guid tagId, CancellationToken ct = default)
    {
        var conversationTag = await _db.ConversationTags
            .FirstOrDefaultAsync(ct2 => ct2.ConversationId == conversationId && ct2.TagId == tagId, ct);

        // A missing link is ignored without saving.
        if (conversationTag != null)
        {
            _db.ConversationTags.Remove(conversationTag);
            await _db.SaveChangesAsync(ct);
        }
    }

    public async Task<IReadOnlyList<ConversationTag>> GetConversationTagsAsync(Guid conversationId, CancellationToken ct = default)
    {
        // The Tag navigation is included so callers can read each tag's details alongside the
        // link.
        return await _db.ConversationTags
            .Include(ct2 => ct2.Tag)
            .Where(ct2 => ct2.ConversationId == conversationId)
            .ToListAsync(ct);
    }
}
