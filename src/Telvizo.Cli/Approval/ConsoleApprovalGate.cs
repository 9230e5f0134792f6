using Telvizo.Cli.Helpers;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Cli.Approval;

/// <summary>
/// Interactive approval gate that prints a preview and prompts y/a/n on stdin.
/// Holds a HashSet of 'always-approved' tool names for this CLI session; resets
/// when the process exits.
///
/// Threading: the prompt and the update of the always-approve set are guarded
/// by a lock in case tools are dispatched in parallel.
/// </summary>
public class ConsoleApprovalGate : IApprovalGate
{
    /// <summary>
    /// How non-interactive (piped) invocations are handled. Empty/blank stdin is
    /// already fail-closed inside <see cref="ReadChoice"/>; these modes give
    /// scripted runs an explicit, auditable override.
    /// </summary>
    public NonInteractiveMode NonInteractive { get; set; } = NonInteractiveMode.Disabled;

    /// <summary>Per-session allow set. Lost when the CLI exits.</summary>
    private readonly HashSet<string> _alwaysAllowed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Serialises the preview and prompt so two tool calls cannot interleave their output or stdin
    /// reads.
    /// </summary>
    private readonly object _ioLock = new();

    /// <summary>Default policy used when no explicit one is configured for a tool.</summary>
    private static readonly Dictionary<string, ApprovalPolicy> DefaultPolicies = new(StringComparer.OrdinalIgnoreCase)
    {
        // Read-only tools are always allowed without prompting
        ["read_file"] = ApprovalPolicy.Auto,
        ["list_directory"] = ApprovalPolicy.Auto,
        ["project_structure"] = ApprovalPolicy.Auto,
        ["search_code"] = ApprovalPolicy.Auto,

        // Mutation tools require approval
        ["write_file"] = ApprovalPolicy.Ask,
        ["edit_file"] = ApprovalPolicy.Ask,
        ["delete_file"] = ApprovalPolicy.Ask,
        ["run_command"] = ApprovalPolicy.Ask
    };

    /// <summary>
    /// Tools absent from the default table resolve to Ask, so an unknown tool is never silently
    /// allowed.
    /// </summary>
    public ApprovalPolicy PolicyFor(string toolName)
        => DefaultPolicies.TryGetValue(toolName, out var policy) ? policy : ApprovalPolicy.Ask;

    /// <summary>
    /// Order matters: fixed policies first, then the non-interactive mode, then the session allow
    /// set, and only then an interactive prompt.
    /// </summary>
    public Task<ApprovalDecision> DecideAsync(ToolApprovalRequest request, CancellationToken ct = default)
    {
        var policy = PolicyFor(request.ToolName);

        if (policy == ApprovalPolicy.Auto)
            return Task.FromResult(ApprovalDecision.AllowOnce);

        if (policy == ApprovalPolicy.Deny)
            return Task.FromResult(ApprovalDecision.Deny);

        // Ask-policy tool. Explicit non-interactive modes resolve without prompting.
        switch (NonInteractive)
        {
            // These modes apply only to Ask-policy tools; the Deny policy has already returned Deny
            // above.
            case NonInteractiveMode.AutoApprove:
                return Task.FromResult(ApprovalDecision.AllowOnce);
            case NonInteractiveMode.AutoDeny:
                return Task.FromResult(ApprovalDecision.Deny);
        }

        // Already-allowed for this session?
        if (_alwaysAllowed.Contains(request.ToolName))
            return Task.FromResult(ApprovalDecision.AllowOnce);

        // The session set is written only while holding the lock.
        lock (_ioLock)
        {
            RenderPreview(request);
            var decision = ReadChoice(request.ToolName);
            // "Always" is remembered by tool name, so later calls of that tool skip the prompt for
            // the rest of the process.
            if (decision == ApprovalDecision.AllowAlways)
                _alwaysAllowed.Add(request.ToolName);
            return Task.FromResult(decision);
        }
    }

    // ── Preview rendering ─────────────────────────────────────────────────

    private const int MaxDiffLines = 30;
    private const int MaxWritePreviewLines = 8;

    /// <summary>
    /// Wraps a tool-specific preview between yellow box top and bottom lines.
    /// </summary>
    private static void RenderPreview(ToolApprovalRequest request)
    {
        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("╭─ Approval needed: " + request.ToolName);
        Console.ResetColor();

        // Matched case-insensitively, like the policy table.
        switch (request.ToolName.ToLowerInvariant())
        {
            case "run_command":
                RenderRunCommand(request);
                break;
            case "edit_file":
                RenderEditFile(request);
                break;
            case "write_file":
                RenderWriteFile(request);
                break;
            case "delete_file":
                RenderDeleteFile(request);
                break;
            default:
                RenderGeneric(request);
                break;
        }

        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("╰─");
        Console.ResetColor();
    }

    private static void RenderRunCommand(ToolApprovalRequest req)
    {
        var command = Get(req, "command");
        WriteBoxLine("command:", ConsoleColor.DarkGray);
        WriteBoxLine("  $ " + command, ConsoleColor.Cyan);
    }

    private static void RenderEditFile(ToolApprovalRequest req)
    {
        var path = Get(req, "path");
        var oldStr = Get(req, "old_text");
        var newStr = Get(req, "new_text");
        // Header reports the diff size before any truncation, e.g. "+3 -1" even when only part of
        // the diff is displayed.
        var (added, removed) = DiffRenderer.Stats(oldStr, newStr);

        WriteBoxLine($"edit {path}  ·  +{added} -{removed}", ConsoleColor.DarkGray);

        var lines = DiffRenderer.Render(oldStr, newStr);
        var emitted = 0;
        foreach (var line in lines)
        {
            // At most 30 diff lines are printed; with 45 lines the last printed row reads "… 15
            // more line(s)".
            if (emitted >= MaxDiffLines)
            {
                WriteBoxLine($"  … {lines.Count - emitted} more line(s)", ConsoleColor.DarkGray);
                break;
            }
            var (prefix, color) = line.Kind switch
            {
                DiffLineKind.Add => ("+ ", ConsoleColor.Green),
                DiffLineKind.Remove => ("- ", ConsoleColor.Red),
                _ => ("  ", ConsoleColor.DarkGray)
            };
            WriteBoxLine("  " + prefix + line.Text, color);
            emitted++;
        }
    }

    private static void RenderWriteFile(ToolApprovalRequest req)
    {
        var path = Get(req, "path");
        var content = Get(req, "content");
        // The size shown is the UTF-8 byte count, not the character count.
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(content);
        WriteBoxLine("write " + path + "  ·  " + ConsoleFormat.FormatBytes(byteCount), ConsoleColor.DarkGray);

        // Only the first 8 lines are previewed; content of 20 lines shows 8 and "… 12 more
        // line(s)".
        var all = content.Split('\n');
        var show = Math.Min(MaxWritePreviewLines, all.Length);
        for (var i = 0; i < show; i++)
        {
            WriteBoxLine("  + " + all[i], ConsoleColor.Green);
        }
        if (all.Length > show)
            WriteBoxLine($"  … {all.Length - show} more line(s)", ConsoleColor.DarkGray);
    }

    private static void RenderDeleteFile(ToolApprovalRequest req)
    {
        var path = Get(req, "path");
        WriteBoxLine("delete " + path, ConsoleColor.Red);
    }

    /// <summary>
    /// Unknown tools show at most six arguments, each value cut to 100 characters.
    /// </summary>
    private static void RenderGeneric(ToolApprovalRequest req)
    {
        foreach (var kv in req.Arguments.Take(6))
        {
            var value = kv.Value.Length > 100 ? kv.Value[..100] + "…" : kv.Value;
            WriteBoxLine("  " + kv.Key + ": " + value, ConsoleColor.DarkGray);
        }
    }

    private static void WriteBoxLine(string text, ConsoleColor color)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Write("│ ");
        Console.ForegroundColor = color;
        Console.WriteLine(text);
        Console.ResetColor();
    }

    /// <summary>
    /// A missing key and a null value both become an empty string, so renderers never receive null.
    /// </summary>
    private static string Get(ToolApprovalRequest req, string key)
        => req.Arguments.TryGetValue(key, out var v) ? v ?? string.Empty : string.Empty;

    /// <summary>
    /// Loops until a recognised answer; blank input or end of input counts as Deny, so the prompt
    /// fails closed.
    /// </summary>
    private static ApprovalDecision ReadChoice(string toolName)
    {
        while (true)
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write("Allow " + toolName + "? [");
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("y");
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write("]es / [");
            Console.ForegroundColor = ConsoleColor.Green; Console.Write("a");
            Console.ForegroundColor = ConsoleColor.DarkGray; Console.Write("]lways / [");
            Console.ForegroundColor = ConsoleColor.Red; Console.Write("n");
            Console.ForegroundColor = ConsoleColor.DarkGray; Console.Write("]o (default n) > ");
            Console.ResetColor();

            var raw = Console.ReadLine()?.Trim().ToLowerInvariant() ?? string.Empty;
            switch (raw)
            {
                case "y":
                case "yes":
                    return ApprovalDecision.AllowOnce;
                case "a":
                case "always":
                    return ApprovalDecision.AllowAlways;
                case "n":
                case "no":
                case "":
                    return ApprovalDecision.Deny;
                default:
                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    Console.WriteLine("  (please answer y, a, or n)");
                    Console.ResetColor();
                    break;
            }
        }
    }
}

/// <summary>How an Ask-policy tool call resolves when stdin is not an interactive TTY.</summary>
public enum NonInteractiveMode
{
    /// <summary>Prompt on stdin as usual; a blank answer is a Deny (the default).</summary>
    Disabled = 0,

    /// <summary>Auto-approve Ask-policy calls. Explicit opt-in for trusted scripts.</summary>
    AutoApprove = 1,

    /// <summary>Auto-deny Ask-policy calls (fail closed).</summary>
    AutoDeny = 2,
}
