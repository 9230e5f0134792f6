using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

/// <summary>
/// Decides whether a tool call may run. The policy comes from user preferences via
/// <c>AppPreferences.ApprovalPolicyFor(toolName)</c>; under <see cref="ApprovalPolicy.Ask"/> the gate awaits an
/// in-chat yes/no/always response. A call auto-denies if that response doesn't arrive within the configured
/// timeout (60s default). Allow-always escalates to the session set; allow-once never persists.
/// </summary>
public interface IApprovalGate
{
    /// <summary>
    /// Reads the stored preference only; it never prompts, so callers can show the policy without
    /// side effects.
    /// </summary>
    ApprovalPolicy PolicyFor(string toolName);

    /// <summary>
    /// Under Ask this waits on the user; a missed response within the timeout yields Deny, and
    /// cancelling ct ends the wait early.
    /// </summary>
    Task<ApprovalDecision> DecideAsync(ToolApprovalRequest request, CancellationToken ct = default);
}
