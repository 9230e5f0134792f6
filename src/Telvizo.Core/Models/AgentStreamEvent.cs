using System.Collections.Generic;
using Telvizo.Core.Enums;

namespace Telvizo.Core.Models;

/// <summary>
/// One event in an agent's streamed run; which fields are filled depends on Type, and Iteration
/// against MaxIterations lets the UI show how far the run has gone.
/// </summary>
public class AgentStreamEvent
{
    public AgentEventType Type { get; set; }
    public string Text { get; set; } = "";
    public string? ToolName { get; set; }
    public string? ToolCallId { get; set; }
    public Dictionary<string, string>? ToolArguments { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int Iteration { get; set; }
    public int MaxIterations { get; set; }
}

/// <summary>
/// Shown before the agent runs a sensitive tool so the user can allow or deny it.
/// </summary>
public class ToolApprovalRequest
{
    /// <summary>
    /// The tool the agent wants to run; empty only when the request was built without one.
    /// </summary>
    public string ToolName { get; init; } = "";
    public Dictionary<string, string> Arguments { get; init; } = new();

    /// <summary>The conversation's working directory. Null for callers with no conversation context.</summary>
    public string? WorkingDirectory { get; init; }
}
