/*
 * Holds prefix and suffix strings for system, user and assistant turns, plus a list of stop
 * tokens; every piece is empty by default.
 */
using System.Collections.Generic;

namespace Telvizo.Core.Models;

public class PromptTemplate
{
    public string SystemPrefix { get; init; } = string.Empty;
    public string SystemSuffix { get; init; } = string.Empty;
    public string UserPrefix { get; init; } = string.Empty;
    public string UserSuffix { get; init; } = string.Empty;
    public string AssistantPrefix { get; init; } = string.Empty;
    public string AssistantSuffix { get; init; } = string.Empty;
    public List<string> StopTokens { get; init; } = new();
}
