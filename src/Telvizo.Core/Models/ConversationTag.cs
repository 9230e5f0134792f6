/*
 * Links one conversation to one tag by both ids, with navigation properties to each.
 */
using System;

namespace Telvizo.Core.Models;

public class ConversationTag
{
    public Guid ConversationId { get; set; }
    public Guid TagId { get; set; }

    public Conversation Conversation { get; set; } = null!;
    public Tag Tag { get; set; } = null!;
}
