using System;
using System.Collections.Generic;

namespace Telvizo.Core.Models;

/// <summary>
/// A user-assigned label that conversations link to through ConversationTag.
/// </summary>
public class Tag
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#3B82F6";
    public List<ConversationTag> ConversationTags { get; set; } = new();
}
