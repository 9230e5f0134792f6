using System;

namespace Telvizo.Core.Models;

/// <summary>
/// A named system prompt a conversation can start from; built-in ones are seeded with the table.
/// </summary>
public class Persona
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string SystemPrompt { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Icon { get; set; } = "🤖";
    public bool IsBuiltIn { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
