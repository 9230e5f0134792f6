namespace Telvizo.Core.Models;

/// <summary>Per-tool policy: <c>Auto</c> runs without asking, <c>Ask</c> prompts each time,
/// <c>Deny</c> refuses without asking.</summary>
public enum ApprovalPolicy
{
    /// <summary>
    /// Runs with no prompt, so DecideAsync returns without user input.
    /// </summary>
    Auto,
    Ask,
    /// <summary>
    /// Refuses without asking; DecideAsync returns Deny with no prompt.
    /// </summary>
    Deny
}

/// <summary>The user's answer to an approval prompt: yes once, yes always for this session (this
/// tool's escalation), or no.</summary>
public enum ApprovalDecision
{
    /// <summary>
    /// Applies to this single call only and is never stored.
    /// </summary>
    AllowOnce,
    /// <summary>
    /// Allows the tool for the rest of the session without further prompts; it is not written to
    /// preferences.
    /// </summary>
    AllowAlways,
    /// <summary>
    /// The tool does not run; the agent still receives a result, so it can answer without the tool.
    /// </summary>
    Deny
}
