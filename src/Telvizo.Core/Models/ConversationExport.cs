/*
 * Serializable shapes for exporting conversations: a backup holds a list of conversations, and
 * each conversation holds its messages, with each role stored as a plain string.
 */
using System;
using System.Collections.Generic;

namespace Telvizo.Core.Models;

public class ConversationExport
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? SystemPrompt { get; set; }
    public List<MessageExport> Messages { get; set; } = new();
}

public class BackupExport
{
    /// <summary>
    /// A new backup defaults to version "1.0" and stamps ExportedAt with the current UTC time.
    /// </summary>
    public string Version { get; set; } = "1.0";
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;
    public List<ConversationExport> Conversations { get; set; } = new();
}

/// <summary>
/// One message of an export; Role is the MessageRole name.
/// </summary>
public class MessageExport
{
    public string Role { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an exported message may carry no token count.
    /// </summary>
    public int? TokenCount { get; set; }
    public DateTime CreatedAt { get; set; }
}
