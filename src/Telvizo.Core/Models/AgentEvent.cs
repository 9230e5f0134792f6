namespace Telvizo.Core.Models;

/// <summary>
/// One event in the agent loop's output stream (<see cref="Services.AgentService.RunAsync"/> yields these;
/// also the unit a local program consumes). The host transport renders them: the desktop UI
/// streams <c>Token</c> into the chat bubble and raises tool-call cards; a cross-program peer reads the
/// terminal <c>Done.Response</c> or <c>Error</c>.
/// </summary>
public sealed record AgentEvent(
    AgentEventType Type,
    string? Content = null,
    string? ToolName = null,
    Dictionary<string, string>? Arguments = null,
    string? ToolOutput = null,
    bool Success = true,
    string? Error = null);

/// <summary>
/// Every run ends in exactly one Done or Error; peers wait for that terminal event.
/// </summary>
public enum AgentEventType
{
    /// <summary>A streamed chunk of native assistant text for the current turn.</summary>
    Token,
    /// <summary>The model requested a tool call (emitted after the BEFORE_TOOL_USE hook).</summary>
    ToolCallStart,
    /// <summary>The result of the most recent tool call (emitted after the plugin transform).</summary>
    ToolResult,
    /// <summary>The loop ended without producing another tool call. <c>Content</c> holds the final response.</summary>
    Done,
    /// <summary>An exception escaped the loop body; <c>Content</c> holds the exception text.</summary>
    Error
}
