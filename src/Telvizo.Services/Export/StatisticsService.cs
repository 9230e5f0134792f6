/*
 * Counts a conversation's messages by role, sums their token counts (treating a missing count as
 * zero), and takes the earliest and latest message times as the date range. A passed message list
 * replaces conversation.Messages. When there are no messages, the range falls back to the
 * conversation's created and updated times.
 */
using Telvizo.Core.Enums;
using Telvizo.Core.Models;

namespace Telvizo.Services.Export;

public class StatisticsService
{
    public ConversationStatistics CalculateStatistics(Conversation conversation, IReadOnlyList<Message>? messages = null)
    {
        var msgs = messages ?? conversation.Messages;

        return new ConversationStatistics
        {
            MessageCount = msgs.Count,
            UserMessageCount = msgs.Count(m => m.Role == MessageRole.User),
            AssistantMessageCount = msgs.Count(m => m.Role == MessageRole.Assistant),
            SystemMessageCount = msgs.Count(m => m.Role == MessageRole.System),
            TotalTokens = msgs.Sum(m => m.TokenCount ?? 0),
            StartDate = msgs.Any() ? msgs.Min(m => m.CreatedAt) : conversation.CreatedAt,
            EndDate = msgs.Any() ? msgs.Max(m => m.CreatedAt) : conversation.UpdatedAt
        };
    }
}
