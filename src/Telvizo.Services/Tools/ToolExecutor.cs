/*
 * Holds the ITool instances keyed by name, ignoring case, and sends each parsed ToolCall to the
 * matching tool. AvailableTools captures every tool's Definition once, at construction.
 * BuildToolSystemPrompt turns that list into instruction text that describes each tool and the
 * <tool_call> format the model must answer in. ExecuteToolAsync returns unknown names and
 * exceptions thrown by tools as failed ToolResults instead of throwing, and it sets the call's Id
 * and Name on every result.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

/// <summary>
/// Executes tools by name and manages the tool registry.
/// </summary>
public class ToolExecutor : IToolExecutor
{
    private readonly Dictionary<string, ITool> _tools;
    private readonly ILogger<ToolExecutor> _logger;

    public IReadOnlyList<ToolDefinition> AvailableTools { get; }

    public ToolExecutor(IEnumerable<ITool> tools, ILogger<ToolExecutor> logger)
    {
        _logger = logger;

        // ToDictionary throws if two tools have names that differ only in case, so tool names must
        // be unique when case is ignored.
        _tools = tools.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        // The shown tools build a new Definition each time the property is read, so this list is
        // built once and reused by BuildToolSystemPrompt.
        AvailableTools = _tools.Values.Select(t => t.Definition).ToList();
    }

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, string workingDirectory, CancellationToken ct = default)
    {
        // The lookup ignores case, so Run_Command reaches run_command. For an unknown name, the
        // error text lists every registered tool name.
        if (!_tools.TryGetValue(toolCall.Name, out var tool))
        {
            _logger.LogWarning("Unknown tool requested: {ToolName}", toolCall.Name);
            return new ToolResult
            {
                ToolCallId = toolCall.Id,
                ToolName = toolCall.Name,
                Success = false,
                ErrorMessage = $"Unknown tool: {toolCall.Name}. Available tools: {string.Join(", ", _tools.Keys)}"
            };
        }

        _logger.LogInformation("Executing tool {ToolName} with {ArgCount} arguments",
            toolCall.Name, toolCall.Arguments.Count);

        try
        {
            var result = await tool.ExecuteAsync(toolCall.Arguments, workingDirectory, ct);
            // This replaces the tool's own ToolName with the name as the caller spelled it, and
            // links the result to the call's Id.
            result.ToolCallId = toolCall.Id;
            result.ToolName = toolCall.Name;

            _logger.LogInformation("Tool {ToolName} completed: Success={Success}, OutputLength={Length}",
                toolCall.Name, result.Success, result.Output.Length);

            return result;
        }
        catch (Exception ex)
        {
            // A tool exception, cancellation included, is logged and turned into a failed result,
            // so callers only have to check Success.
            _logger.LogError(ex, "Tool {ToolName} threw exception", toolCall.Name);
            return new ToolResult
            {
                ToolCallId = toolCall.Id,
                ToolName = toolCall.Name,
                Success = false,
                ErrorMessage = $"Tool execution error: {ex.Message}"
            };
        }
    }

    public string BuildToolSystemPrompt()
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are a code assistant with access to tools. You can read files, write files, list directories, search code, and run shell commands in the user's project.");
        sb.AppendLine();
        sb.AppendLine("## Available Tools");
        sb.AppendLine();

        foreach (var tool in AvailableTools)
        {
            sb.AppendLine($"### {tool.Name}");
            sb.AppendLine(tool.Description);
            // A tool with no parameters gets no Parameters heading. Each parameter line reads, for
            // example, '  - command: The shell command to execute (required)'.
            if (tool.Parameters.Count > 0)
            {
                sb.AppendLine("Parameters:");
                foreach (var param in tool.Parameters)
                {
                    var reqStr = param.Required ? " (required)" : " (optional)";
                    sb.AppendLine($"  - {param.Name}: {param.Description}{reqStr}");
                }
            }
            sb.AppendLine();
        }

        sb.AppendLine("## How to use tools");
        sb.AppendLine();
        sb.AppendLine("To use a tool, respond with a tool_call block in exactly this format:");
        sb.AppendLine();
        // This sample block matches the <tool_call> form that ToolCallParser.Parse tries first.
        // The name and argument tags inside it are what ParseXmlFormat reads.
        sb.AppendLine("<tool_call>");
        sb.AppendLine("<name>tool_name</name>");
        sb.AppendLine("<arguments>");
        sb.AppendLine("<param_name>value</param_name>");
        sb.AppendLine("</arguments>");
        sb.AppendLine("</tool_call>");
        sb.AppendLine();
        sb.AppendLine("After you use a tool, you will receive the result. You can then use more tools or provide your final answer.");
        sb.AppendLine("Always explain what you're doing before calling a tool. Use tools to gather information before answering questions about code.");

        return sb.ToString();
    }
}
