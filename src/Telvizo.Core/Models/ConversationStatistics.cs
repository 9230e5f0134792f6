/*
 * A plain data holder with no logic: settable message counts split by role, a token total, and
 * start and end times.
 */
using System;

namespace Telvizo.Core.Models;

public class ConversationStatistics
{
    public int MessageCount { get; set; }
    public int UserMessageCount { get; set; }
    public int AssistantMessageCount { get; set; }
    public int SystemMessageCount { get; set; }
    public int TotalTokens { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}
