/*
 * Wraps another tool executor so every tool call first passes through an approval gate; tool
 * definitions and the system prompt are forwarded from the wrapped executor unchanged, and only
 * the execution path is intercepted.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvizo.Services.Tools;

public class ApprovalAwareToolExecutor : IToolExecutor
{
    private readonly IToolExecutor _inner;
    private readonly IApprovalGate _gate;
    private readonly ILogger<ApprovalAwareToolExecutor> _logger;

    public ApprovalAwareToolExecutor(
        IToolExecutor inner,
        IApprovalGate gate,
        ILogger<ApprovalAwareToolExecutor> logger)
    {
        _inner = inner;
        _gate = gate;
        _logger = logger;
    }

    public IReadOnlyList<ToolDefinition> AvailableTools => _inner.AvailableTools;

    public string BuildToolSystemPrompt() => _inner.BuildToolSystemPrompt();

    public async Task<ToolResult> ExecuteToolAsync(
        ToolCall toolCall, string workingDirectory, CancellationToken ct = default)
    {
        var request = new ToolApprovalRequest
        {
            ToolName = toolCall.Name,
            Arguments = toolCall.Arguments,
            WorkingDirectory = workingDirectory,
        };

        // Exceptions or cancellation from the gate propagate, and the tool never runs.
        var decision = await _gate.DecideAsync(request, ct);
        // Only Deny stops the call; any other decision reaches the wrapped executor.
        if (decision == ApprovalDecision.Deny)
        {
            _logger.LogInformation("Approval denied for tool {ToolName}", toolCall.Name);
            // Carries the call id so the refusal pairs with its request; the message fills both
            // Output and ErrorMessage.
            return new ToolResult
            {
                ToolCallId = toolCall.Id,
                ToolName = toolCall.Name,
                Success = false,
                Output = "User declined this tool call.",
                ErrorMessage = "User declined this tool call.",
            };
        }

        return await _inner.ExecuteToolAsync(toolCall, workingDirectory, ct);
    }
}
