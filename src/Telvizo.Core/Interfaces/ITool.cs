using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// A single callable tool. Local-only: every tool runs on this machine. There is no cloud-search or
/// other cloud tool; cross-program tools call only their own localhost peer.
/// </summary>
public interface ITool
{
    /// <summary>
    /// Must match Definition's name, since tool calls are routed by this string.
    /// </summary>
    string Name { get; }
    ToolDefinition Definition { get; }

    /// <summary>
    /// Arguments arrive as strings and the tool parses them; workingDirectory is the workspace file
    /// and shell tools resolve paths against.
    /// </summary>
    Task<ToolResult> ExecuteAsync(
        Dictionary<string, string> arguments,
        string workingDirectory,
        CancellationToken ct = default);
}
