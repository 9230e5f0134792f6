using System;
using System.ComponentModel;
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>
/// One message of a conversation. Content raises PropertyChanged, so a reply streamed into a
/// message that is already listed shows as it grows.
/// </summary>
public class Message : INotifyPropertyChanged
{
    private string _content = string.Empty;

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ConversationId { get; set; }
    public MessageRole Role { get; set; }

    public string Content
    {
        get => _content;
        set
        {
            if (_content == value) return;
            _content = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Content)));
        }
    }

    public int? TokenCount { get; set; }
    /// <summary>UTC, like the conversation's timestamps.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>The display name of the model that wrote an assistant message.</summary>
    public string? ModelName { get; set; }

    public bool IsToolCall { get; set; }
    public bool IsToolResult { get; set; }
    public string? ToolName { get; set; }
    public string? ToolCallId { get; set; }
    public string? ToolArguments { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
