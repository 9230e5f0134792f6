using System.Text;
using Microsoft.Extensions.Logging;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Tools;

namespace Telvizo.Services.Code;

/// <summary>
/// Runs generate, tool call and feed-back rounds until the model answers without a tool, an error
/// occurs, or MaxIterations rounds pass.
/// </summary>
public class CodeAgentService
{
    private readonly IInferenceService _inferenceService;
    private readonly IToolExecutor _toolExecutor;
    private readonly ILogger<CodeAgentService> _logger;
    private const int MaxIterations = 5;
    /// <summary>
    /// Tool output beyond this many chars is cut before it enters the history, to keep later
    /// prompts within the context window.
    /// </summary>
    private const int MaxToolResultChars = 12000;

    public CodeAgentService(
        IInferenceService inferenceService,
        IToolExecutor toolExecutor,
        ILogger<CodeAgentService> logger)
    {
        _inferenceService = inferenceService;
        _toolExecutor = toolExecutor;
        _logger = logger;
    }

    // Stop tokens that signal the end of a tool call in raw model output
    private static readonly IReadOnlyList<string> ToolStopTokens = ["</tool_call>", "</arguments>"];

    /// <summary>
    /// Appends assistant, tool and system messages to messages in place, so the caller's list holds
    /// the full exchange afterwards.
    /// </summary>
    public async IAsyncEnumerable<AgentStreamEvent> RunAgentLoopAsync(
        LocalModel model,
        IList<Message> messages,
        ModelPreset preset,
        string workingDirectory,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        for (var iteration = 0; iteration < MaxIterations; iteration++)
        {
            _logger.LogInformation("Agent iteration {Iteration}/{Max}", iteration + 1, MaxIterations);

            var responseBuilder = new StringBuilder();
            var hitStopToken = false;
            string? contextError = null;

            // The enumerator is driven by hand so MoveNextAsync can sit in its own try/catch,
            // since a yield return cannot appear inside a try with a catch.
            var enumerator = _inferenceService.GenerateAsync(model, messages, preset, additionalStopTokens: ToolStopTokens, ct).GetAsyncEnumerator(ct);
            try
            {
                while (true)
                {
                    bool hasNext;
                    try
                    {
                        hasNext = await enumerator.MoveNextAsync();
                    }
                    catch (Exception ex) when (ex.Message.Contains("NoKvSlot", StringComparison.OrdinalIgnoreCase)
                                            || ex.Message.Contains("context", StringComparison.OrdinalIgnoreCase)
                                            || ex.Message.Contains("llama_decode", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning(ex, "Context window exhausted during agent iteration {Iteration}", iteration + 1);
                        contextError = "Context window full. Try increasing the model's context size in Settings > Models > Edit, or start a new conversation.";
                        break;
                    }
                    if (!hasNext) break;

                    var token = enumerator.Current;
                    responseBuilder.Append(token);
                    yield return new AgentStreamEvent
                    {
                        Type = AgentEventType.Token,
                        Text = token
                    };

                    // Check if we've received a complete tool call (closing tag)
                    var soFar = responseBuilder.ToString();
                    // The whole buffer is rechecked each token because a closing tag can be split
                    // across tokens; the stop-token list may not end generation by itself.
                    if (soFar.Contains("</tool_call>") || soFar.Contains("</arguments>"))
                    {
                        _logger.LogInformation("Agent detected stop token in streamed text, breaking");
                        hitStopToken = true;
                        break;
                    }
                }
            }
            finally
            {
                // Disposing stops the underlying generation even when the loop breaks early.
                await enumerator.DisposeAsync();
            }

            if (contextError != null)
            {
                yield return new AgentStreamEvent
                {
                    Type = AgentEventType.Error,
                    ErrorMessage = contextError
                };
                // Nothing from a round cut short by a context error is added to messages.
                yield break;
            }

            // Don't create a message yet — defer until we know what's in the response
            // This prevents raw <tool_call> XML from being persisted as assistant text

            var fullResponse = responseBuilder.ToString();

            // If we hit a stop token, the model may not have closed all XML tags.
            if (hitStopToken)
            {
                // Find the earliest stop token and truncate after it
                foreach (var stop in ToolStopTokens)
                {
                    // Tokens are checked in list order, so "</tool_call>" is preferred whenever it
                    // appears, even if "</arguments>" occurs earlier.
                    var stopIdx = fullResponse.IndexOf(stop, StringComparison.Ordinal);
                    if (stopIdx >= 0)
                    {
                        // Anything after the closing tag is dropped, e.g. "a</tool_call>b" keeps
                        // "a</tool_call>".
                        fullResponse = fullResponse[..(stopIdx + stop.Length)];
                        break;
                    }
                }
            }

            // Check if response contains a tool call
            if (ToolCallParser.ContainsToolCall(fullResponse))
            {
                var textBefore = ToolCallParser.ExtractTextBeforeToolCall(fullResponse);
                var toolCall = ToolCallParser.Parse(fullResponse);
                if (toolCall == null)
                {
                    _logger.LogWarning("Failed to parse tool call from response");
                    // Fall through - save as text response
                    messages.Add(new Message { Role = MessageRole.Assistant, Content = fullResponse });
                    yield return new AgentStreamEvent { Type = AgentEventType.Done };
                    yield break;
                }

                // Close any unclosed XML tags so the stored content has balanced tags.
                // This is important for future message history where the model reads its own past output.
                var assistantContent = fullResponse;
                if (!assistantContent.Contains("<tool_call>"))
                {
                    // XML-style: <function=name><parameter=x>y</parameter></function> — no <tool_call> wrapper
                    // Wrap the function portion in tool_call tags
                    var textBeforeTc = ToolCallParser.ExtractTextBeforeToolCall(assistantContent);
                    // Everything after the leading narrative is taken as the call markup and
                    // wrapped, so it reads as a normal tool call later.
                    var tcXml = assistantContent[textBeforeTc.Length..].Trim();
                    assistantContent = string.IsNullOrEmpty(textBeforeTc)
                        ? $"<tool_call>{tcXml}</tool_call>"
                        : $"{textBeforeTc}\n<tool_call>{tcXml}</tool_call>";
                }
                else if (!assistantContent.Contains("</tool_call>"))
                {
                    // A response cut at "</arguments>" has an open <tool_call>; closing it keeps
                    // stored content balanced.
                    assistantContent += "</tool_call>";
                }

                // Persist the full assistant message (narrative + tool call XML)
                messages.Add(new Message
                {
                    Role = MessageRole.Assistant,
                    Content = assistantContent,
                    IsToolCall = true,
                    ToolName = toolCall.Name,
                    ToolCallId = toolCall.Id
                });

                yield return new AgentStreamEvent
                {
                    Type = AgentEventType.ToolCallStart,
                    ToolName = toolCall.Name,
                    ToolCallId = toolCall.Id,
                    ToolArguments = toolCall.Arguments,
                    Iteration = iteration + 1,
                    MaxIterations = MaxIterations
                };

                // Execute the tool
                var result = await _toolExecutor.ExecuteToolAsync(toolCall, workingDirectory, ct);

                var resultContent = result.Success
                    ? result.Output
                    : $"Error: {result.ErrorMessage}\n{result.Output}";

                // Truncate large tool results to stay within context window
                if (resultContent.Length > MaxToolResultChars)
                {
                    // The note reports the untruncated length, e.g. a 20000-char output keeps
                    // 12000 chars plus a note saying 20000.
                    resultContent = resultContent[..MaxToolResultChars] + $"\n\n[Truncated: output was {resultContent.Length} chars, showing first {MaxToolResultChars}]";
                    // Logs the raw output length, which differs from resultContent when an error
                    // prefix was added.
                    _logger.LogInformation("Truncated tool result from {Original} to {Max} chars", result.Output.Length, MaxToolResultChars);
                }

                // Add tool result as a tool message
                messages.Add(new Message
                {
                    Role = MessageRole.Tool,
                    Content = resultContent,
                    IsToolResult = true,
                    ToolName = toolCall.Name,
                    ToolCallId = toolCall.Id
                });

                yield return new AgentStreamEvent
                {
                    Type = AgentEventType.ToolResult,
                    ToolName = toolCall.Name,
                    ToolCallId = toolCall.Id,
                    Text = resultContent, // Include tool output so it persists correctly
                    Success = result.Success,
                    ErrorMessage = result.ErrorMessage
                };

                // After several iterations, hint to the model to wrap up instead of calling more tools
                if (iteration >= 3)
                {
                    messages.Add(new Message
                    {
                        Role = MessageRole.System,
                        Content = "You have used several tools. Please provide your final answer now based on the information gathered. Do not call any more tools."
                    });
                }

                // Continue the loop - model will see tool result and can call another tool or produce final answer
                continue;
            }
            else
            {
                // No tool call - this is the final response
                messages.Add(new Message { Role = MessageRole.Assistant, Content = fullResponse });

                // A plain-text response is the only normal finish; any answer containing a tool
                // call starts another round.
                yield return new AgentStreamEvent { Type = AgentEventType.Done };
                yield break;
            }
        }

        // If we hit max iterations, emit a warning
        _logger.LogWarning("Agent reached maximum iterations ({Max})", MaxIterations);
        // Reached only when every round ended in a tool call; the last tool result is in messages
        // without a model reply.
        yield return new AgentStreamEvent
        {
            Type = AgentEventType.Error,
            ErrorMessage = $"Reached maximum tool call iterations ({MaxIterations})"
        };
    }
}
