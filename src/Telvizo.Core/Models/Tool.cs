using System;
using System.Collections.Generic;

namespace Telvizo.Core.Models;

/// <summary>
/// What a tool tells the model about itself: its name, purpose and arguments.
/// </summary>
public class ToolDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<ToolParameter> Parameters { get; set; } = new();
}

public class ToolParameter
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "string";
    public string Description { get; set; } = string.Empty;
    public bool Required { get; set; }
}

/// <summary>
/// A tool call read from the model's output. The parser sets no id, so each call gets a new one.
/// </summary>
public class ToolCall
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public Dictionary<string, string> Arguments { get; set; } = new();
}

/// <summary>
/// The outcome of one tool call; the executor fills ToolCallId and ToolName after the tool returns.
/// </summary>
public class ToolResult
{
    public string? ToolCallId { get; set; }
    public string ToolName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Output { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}
