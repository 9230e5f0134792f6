using System;
using System.Collections.Generic;
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>
/// A chat or code session with its messages, tags and optional persona.
/// </summary>
public class Conversation
{
    /// <summary>
    /// A new id is made on construction; loading from storage overwrites it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "New Conversation";
    /// <summary>
    /// Both timestamps are UTC, so any local display must convert them.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null when no model has been picked for this conversation.
    /// </summary>
    public Guid? ModelId { get; set; }
    public string? SystemPrompt { get; set; }
    /// <summary>Pinned conversations sort to the top of the sidebar list.</summary>
    public bool IsPinned { get; set; }
    /// <summary>Archived conversations are hidden from the default sidebar list and can be restored from the archive dialog.</summary>
    public bool IsArchived { get; set; }
    public Guid? PersonaId { get; set; }
    /// <summary>
    /// Navigation for PersonaId; the two should point at the same persona.
    /// </summary>
    public Persona? Persona { get; set; }
    public List<Message> Messages { get; set; } = new();
    /// <summary>
    /// Join rows linking this conversation to its tags.
    /// </summary>
    public List<ConversationTag> ConversationTags { get; set; } = new();

    /// <summary>Chat (default) vs Code.</summary>
    public ConversationType ConversationType { get; set; }

    /// <summary>The folder the Code agent's tools run in; null for Chat.</summary>
    public string? WorkingDirectory { get; set; }
}
