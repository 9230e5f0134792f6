/*
 * Declares running a tool call in a working directory and listing the available tool definitions.
 */
using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

public interface IToolExecutor
{
    IReadOnlyList<ToolDefinition> AvailableTools { get; }

    Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, string workingDirectory, CancellationToken ct = default);

    string BuildToolSystemPrompt();
}
