/*
 * Implements the `run` command, which sends one message and exits. `RunAsync` first checks access,
 * then validates the output mode, prompt and working directory. It sets the console approval gate
 * to auto-approve or auto-deny. It then either continues an existing Code conversation, taking its
 * model and stored directory, or creates a new one with a chosen model. The message's event stream
 * from `CodeChatService.SendMessageAsync` is consumed by the text or JSON mode. Once past the
 * access check, every path ends the process through `Environment.Exit` with code 0, 1 or 2.
 */
using System.CommandLine;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telvizo.Cli.Approval;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Code;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Telvizo.Cli.Commands;

/// <summary>
/// Headless, single-turn agentic run. Designed for scripting — runs a Code turn
/// against a working directory, optionally reusing an existing conversation, and exits.
/// </summary>
public static class RunCommand
{
    /// <summary>
    /// Properties are camelCase and indented, and nulls are dropped. A successful run therefore has
    /// no "error" key, and a turn with no text has no "text" key.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// `Content` concatenates every token of the run, while `Turns` splits the same text and tool
    /// calls per iteration.
    /// </summary>
    private sealed class RunResult
    {
        public bool Ok { get; set; }
        public string Content { get; set; } = string.Empty;
        public string? Error { get; set; }
        public string? ConversationId { get; set; }
        public string? Model { get; set; }
        public List<RunTurn> Turns { get; set; } = new();
    }
    /// <summary>
    /// `Text` stays null until the first token of the turn arrives, so a turn made only of tool
    /// calls serializes without text.
    /// </summary>
    private sealed class RunTurn
    {
        public string? Text { get; set; }
        public List<RunToolCall> ToolCalls { get; set; } = new();
    }
    /// <summary>
    /// Result and IsError stay null until a matching ToolResult arrives, so a call still pending
    /// at an error keeps no result in the trace.
    /// </summary>
    private sealed class RunToolCall
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public Dictionary<string, string>? Input { get; set; }
        public string? Result { get; set; }
        public bool? IsError { get; set; }
    }

    public static Command Create(IHost host)
    {
        // With `ZeroOrOne` arity and a null default, omitting the prompt passes null, and
        // `ResolvePromptAsync` then reads stdin.
        var promptArg = new Argument<string>(
            "prompt",
            getDefaultValue: () => null!,
            description: "The user prompt. Omit to read from stdin.")
        { Arity = ArgumentArity.ZeroOrOne };
        var modelOption = new Option<string>(
            aliases: ["--model", "-m"],
            description: "Model name, alias, or ID prefix (defaults to the first available chat model)");
        var continueOption = new Option<string>(
            aliases: ["--continue", "-c"],
            description: "Continue a Code conversation by ID prefix");
        var cwdOption = new Option<string>(
            aliases: ["--cwd", "-w"],
            description: "Working directory for tools (defaults to the current shell directory)");
        // The parser accepts any string here. Only "text" and "json" pass the check in `RunAsync`.
        var outputOption = new Option<string>(
            aliases: ["--output", "-o"],
            getDefaultValue: () => "text",
            description: "Output format: text | json");
        var yesOption = new Option<bool>(
            aliases: ["--yes", "-y"],
            description: "Auto-approve writes and shell commands (default: deny)");

        var command = new Command("run",
            "Run a single agentic turn non-interactively and exit. Streams the answer to stdout.")
        {
            promptArg, modelOption, continueOption, cwdOption, outputOption, yesOption
        };

        // The handler's parameter order must match the order of the symbols passed after it.
        command.SetHandler(async (string prompt, string modelQuery, string continueId, string cwd, string output, bool yes) =>
        {
            await RunAsync(host, prompt, modelQuery, continueId, cwd, output, yes);
        }, promptArg, modelOption, continueOption, cwdOption, outputOption, yesOption);

        return command;
    }

    private static async Task RunAsync(
        IHost host,
        string? promptArg,
        string modelQuery,
        string continueId,
        string cwdOverride,
        string outputMode,
        bool yes)
    {
        // When access is refused, this returns normally without calling `Environment.Exit`, unlike
        // the failures below.
        if (!await CliAccess.EnsureCanGenerateAsync(host))
        {
            return;
        }

        // -o is a closed set. Reject anything else rather than guessing.
        if (outputMode != OutputText && outputMode != OutputJson)
        {
            Console.Error.WriteLine($"error: --output must be '{OutputText}' or '{OutputJson}' (got '{outputMode}')");
            // `Environment.Exit` does not return. The `return` only satisfies flow analysis.
            Environment.Exit(ExitUserError);
            return;
        }

        var prompt = await ResolvePromptAsync(promptArg);
        if (string.IsNullOrWhiteSpace(prompt))
        {
            Console.Error.WriteLine("error: provide a prompt as the argument or pipe one to stdin.");
            Environment.Exit(ExitUserError);
            return;
        }

        string workingDirectory;
        try
        {
            // `GetFullPath` can throw on malformed input, and a missing directory throws
            // `DirectoryNotFoundException`. Both become exit code 2.
            workingDirectory = ResolveWorkingDirectory(cwdOverride);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"error: {ex.Message}");
            Environment.Exit(ExitUserError);
            // This `return` keeps `workingDirectory` definitely assigned below, even though the
            // process has already ended.
            return;
        }

        // Build a scope for the chat call so EF + entity-bound services live
        // for the right lifetime. The IHost itself is the long-lived owner.
        // Headless runs never prompt: --yes grants writes and shell commands, the default denies.
        if (host.Services.GetRequiredService<IApprovalGate>() is ConsoleApprovalGate cliGate)
        {
            // A gate of any other type is left unchanged. The gate is taken from the root
            // provider, not from the scope created next.
            cliGate.NonInteractive = yes ? NonInteractiveMode.AutoApprove : NonInteractiveMode.AutoDeny;
        }

        using var scope = host.Services.CreateScope();
        var codeService = scope.ServiceProvider.GetRequiredService<CodeChatService>();
        var modelManager = scope.ServiceProvider.GetRequiredService<IModelManager>();

        Conversation? conversation;
        LocalModel? model;

        if (!string.IsNullOrEmpty(continueId))
        {
            // `ResolveContinuationAsync` has already printed why it failed. A bad or ambiguous
            // prefix exits with 1, not the usage code 2.
            conversation = await ResolveContinuationAsync(codeService, continueId);
            if (conversation is null)
            {
                Environment.Exit(ExitRuntimeError);
                return;
            }
            var attachedId = conversation.ModelId;
            if (attachedId is null)
            {
                Console.Error.WriteLine("error: conversation has no model attached.");
                Environment.Exit(ExitRuntimeError);
                return;
            }
            // The conversation's own model is used. Any `--model` value is ignored on this path.
            model = await modelManager.GetModelAsync(attachedId.Value);
            if (model is null)
            {
                Console.Error.WriteLine("error: model for this conversation is no longer available.");
                Environment.Exit(ExitRuntimeError);
                return;
            }
            // Reuse the conversation's working directory when it has one.
            workingDirectory = conversation.WorkingDirectory ?? workingDirectory;
        }
        else
        {
            // Returns null after printing its own error, either for an unresolved query or when no
            // chat model exists.
            model = await ResolveOrPickModelAsync(modelManager, modelQuery);
            if (model is null)
            {
                Environment.Exit(ExitRuntimeError);
                return;
            }
            // A new Code conversation gets the resolved working directory, which is `--cwd` or the
            // shell's current directory.
            conversation = await codeService.CreateConversationAsync(model.Id, workingDirectory, ConversationType.Code);
        }

        // Choose the output path after the conversation is resolved, so the JSON envelope
        // can carry the conversationId.
        int exitCode;
        if (outputMode == OutputJson)
        {
            // JSON mode also takes the model, to put its `DisplayName` into the envelope.
            exitCode = await RunJsonModeAsync(codeService, conversation.Id, prompt, model);
        }
        else
        {
            exitCode = await RunTextModeAsync(codeService, conversation.Id, prompt);
        }
        Environment.Exit(exitCode);
    }

    // -----------------------------------------------------------------
    // Output modes
    // -----------------------------------------------------------------

    // Exit codes: 0 ok · 1 agent/runtime error · 2 usage error (bad/missing args or stdin).
    private const int ExitOk = 0;
    /// <summary>
    /// Used for failed lookups of conversations or models, Error events and exceptions while
    /// streaming.
    /// </summary>
    private const int ExitRuntimeError = 1;
    /// <summary>
    /// Used for a bad `--output`, an empty prompt and a working directory that cannot be resolved.
    /// </summary>
    private const int ExitUserError = 2;

    private const string OutputText = "text";
    private const string OutputJson = "json";

    /// <summary>
    /// Answer tokens go to stdout and tool progress goes to stderr, so piping stdout captures only
    /// the answer text. Returns 0 on Done, or when the stream ends without one, and 1 on
    /// an Error event or an exception.
    /// </summary>
    private static async Task<int> RunTextModeAsync(
        CodeChatService codeService,
        Guid conversationId,
        string prompt)
    {
        // The stream is never cancelled from here. The run ends when the events end, an Error
        // arrives or the process stops.
        var ct = CancellationToken.None;
        var allText = new StringBuilder();
        // Records whether any answer text reached stdout, which decides if a trailing newline is
        // owed.
        var sawAssistantToken = false;

        try
        {
            await foreach (var evt in codeService.SendMessageAsync(conversationId, prompt, ct))
            {
                switch (evt.Type)
                {
                    case AgentEventType.Token:
                        Console.Out.Write(evt.Text);
                        allText.Append(evt.Text);
                        sawAssistantToken = true;
                        break;

                    case AgentEventType.ToolCallStart:
                        // The blank line keeps the tool log from continuing a half-written answer
                        // line when stdout and stderr share a terminal.
                        Console.Error.WriteLine();
                        Console.Error.WriteLine(
                            $"→ {evt.ToolName} {FormatArgsForLog(evt.ToolName ?? string.Empty, evt.ToolArguments)} " +
                            $"(iter {evt.Iteration}/{evt.MaxIterations})");
                        break;

                    case AgentEventType.ToolResult:
                        // Each finished tool prints "ok" or "error", followed by its message on a
                        // second line when one is given.
                        Console.Error.WriteLine($"← {evt.ToolName} " + (evt.Success ? "ok" : "error"));
                        if (!evt.Success && !string.IsNullOrEmpty(evt.ErrorMessage))
                        {
                            Console.Error.WriteLine($"  {evt.ErrorMessage}");
                        }
                        break;

                    case AgentEventType.Done:
                        // Ensure the final stdout line ends with a newline so
                        // the shell prompt returns to column zero.
                        if (sawAssistantToken && allText.Length > 0 && allText[^1] != '\n')
                        {
                            Console.Out.WriteLine();
                        }
                        break;

                    case AgentEventType.Error:
                        if (sawAssistantToken)
                        {
                            // Closes the partial answer line before the error goes to stderr.
                            Console.Out.WriteLine();
                        }
                        Console.Error.WriteLine($"error: {evt.ErrorMessage}");
                        // Returning here stops reading the stream, so later events are not
                        // printed.
                        return ExitRuntimeError;
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"error: {ex.Message}");
            return ExitRuntimeError;
        }
        // Also reached when the stream ends without a Done or Error event.
        return ExitOk;
    }

    private static async Task<int> RunJsonModeAsync(
        CodeChatService codeService,
        Guid conversationId,
        string prompt,
        LocalModel model)
    {
        var ct = CancellationToken.None;
        var allText = new StringBuilder();
        var turns = new List<RunTurn>();
        // The turn being filled. A `ToolResult` or `Done` moves it into `turns`, and an `Error`
        // adds it too, provided it holds text or calls.
        var current = new RunTurn();
        // Lets a ToolResult event find its call by id; calls with an empty id are never added,
        // so their results are not recorded.
        var toolCallById = new Dictionary<string, RunToolCall>();
        string? error = null;
        var done = false;

        try
        {
            await foreach (var evt in codeService.SendMessageAsync(conversationId, prompt, ct))
            {
                switch (evt.Type)
                {
                    case AgentEventType.Token:
                        // Starts from empty on the turn's first token, since `Text` begins as
                        // null.
                        current.Text = (current.Text ?? string.Empty) + evt.Text;
                        allText.Append(evt.Text);
                        break;

                    case AgentEventType.ToolCallStart:
                    {
                        var call = new RunToolCall
                        {
                            Id = evt.ToolCallId ?? string.Empty,
                            Name = evt.ToolName ?? string.Empty,
                            // Copy so the trace doesn't alias the event's dictionary.
                            Input = evt.ToolArguments is null
                                ? null
                                : new Dictionary<string, string>(evt.ToolArguments),
                        };
                        current.ToolCalls.Add(call);
                        if (!string.IsNullOrEmpty(call.Id))
                        {
                            // If two calls share an id, the later one replaces the earlier in the
                            // map, so the result attaches to the later call.
                            toolCallById[call.Id] = call;
                        }
                        break;
                    }

                    case AgentEventType.ToolResult:
                        if (!string.IsNullOrEmpty(evt.ToolCallId)
                            && toolCallById.TryGetValue(evt.ToolCallId, out var pending))
                        {
                            // The result is set on the call object already stored in its turn, so
                            // it lands there even after that turn was closed.
                            pending.Result = evt.Text;
                            pending.IsError = !evt.Success;
                        }
                        // Close this turn: an iteration that carried text or tool calls.
                        if (current.Text is not null || current.ToolCalls.Count > 0)
                        {
                            // Two calls in one iteration: the first result closes the turn holding
                            // both, and the second finds the new turn empty, so no empty turn is
                            // added.
                            turns.Add(current);
                            current = new RunTurn();
                        }
                        break;

                    case AgentEventType.Done:
                        if (current.Text is not null || current.ToolCalls.Count > 0)
                        {
                            // `done` stays false, so the loop keeps reading until the stream ends.
                            turns.Add(current);
                        }
                        break;

                    case AgentEventType.Error:
                        error = evt.ErrorMessage;
                        if (current.Text is not null || current.ToolCalls.Count > 0)
                        {
                            turns.Add(current);
                        }
                        // Marks the end of reading. The check below breaks out of the loop.
                        done = true;
                        break;
                }

                // Stop reading after an Error, so any later events are not merged into the trace;
                // after Done the stream is read to its end, where the service stores timestamps.
                if (done)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // An exception keeps the turns gathered so far, so the JSON still shows a partial
            // trace next to the error.
            error = ex.Message;
        }

        var result = new RunResult
        {
            Ok = error is null,
            Error = error,
            ConversationId = conversationId.ToString(),
            Content = allText.ToString(),
            Model = model.DisplayName,
            Turns = turns,
        };
        // JSON mode writes nothing until the stream is over, then prints the whole envelope once
        // to stdout.
        Console.WriteLine(JsonSerializer.Serialize(result, JsonOpts));
        return result.Ok ? ExitOk : ExitRuntimeError;
    }

    // -----------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------

    private static async Task<string?> ResolvePromptAsync(string? argv)
    {
        // A non-blank argument wins over stdin and is trimmed.
        if (!string.IsNullOrWhiteSpace(argv))
        {
            return argv.Trim();
        }

        // Stdin is read only when redirected, so an interactive run with no prompt gets null and
        // exits with a usage error instead of waiting for input.
        if (Console.IsInputRedirected)
        {
            using var reader = new StreamReader(Console.OpenStandardInput());
            var content = await reader.ReadToEndAsync();
            // Whitespace-only input trims to empty, which the caller rejects.
            return content.Trim();
        }
        return null;
    }

    private static string ResolveWorkingDirectory(string? @override)
    {
        if (!string.IsNullOrEmpty(@override))
        {
            // A relative path resolves against the process's current directory.
            var fullPath = Path.GetFullPath(@override);
            if (!Directory.Exists(fullPath))
            {
                throw new DirectoryNotFoundException($"Working directory not found: {fullPath}");
            }
            return fullPath;
        }
        // Without an override, the current directory is returned unchecked.
        return Directory.GetCurrentDirectory();
    }

    private static async Task<Conversation?> ResolveContinuationAsync(CodeChatService codeService, string idPrefix)
    {
        var list = await codeService.GetConversationsByTypeAsync(ConversationType.Code);
        // Compares against the hyphenated lowercase GUID text, ignoring case. For example, "3F2A"
        // matches any Code conversation whose id starts with "3f2a".
        var matches = list.Where(c => c.Id.ToString().StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            Console.Error.WriteLine($"error: no Code conversation matching '{idPrefix}'.");
            return null;
        }
        if (matches.Count > 1)
        {
            Console.Error.WriteLine($"error: ambiguous conversation id '{idPrefix}' — matched {matches.Count}.");
            return null;
        }
        // Load the full conversation; fall back to the listed one.
        return await codeService.GetConversationAsync(matches[0].Id) ?? matches[0];
    }

    private static async Task<LocalModel?> ResolveOrPickModelAsync(IModelManager modelManager, string? query)
    {
        if (!string.IsNullOrEmpty(query))
        {
            return await ModelResolver.ResolveAsync(modelManager, query);
        }
        // Default: the most recently used chat model.
        var all = await modelManager.GetModelsAsync();
        // Only models whose purpose is Chat qualify for the default.
        var candidates = all.Where(m => m.ModelPurpose == ModelPurpose.Chat).ToList();
        if (candidates.Count == 0)
        {
            Console.Error.WriteLine("error: no chat models installed. Use: telvizo models import <path>");
            return null;
        }
        // A null `LastUsed` sorts as `DateTime.MinValue`, so never-used models come last. The sort
        // is stable, so ties keep the `GetModelsAsync` order.
        return candidates.OrderByDescending(m => m.LastUsed ?? DateTime.MinValue).First();
    }

    private static string FormatArgsForLog(string toolName, Dictionary<string, string>? args)
    {
        // Returns empty for a missing key, so a log line never fails on absent arguments.
        string Arg(string key) => args is not null && args.TryGetValue(key, out var value) ? value : string.Empty;

        // With no arguments the log line shows only the tool name and iteration.
        if (args is null || args.Count == 0)
        {
            return string.Empty;
        }

        return toolName switch
        {
            "read_file" or "edit_file" or "write_file" or "delete_file" => Arg("path"),
            "list_directory" => Arg("path"),
            "run_command" => "$ " + Arg("command"),
            "search_code" => "/" + Arg("pattern") + "/  " + Arg("path"),
            "project_structure" => Arg("path"),
            _ => string.Join(", ", args.Take(3).Select(kv => $"{kv.Key}={kv.Value}")),
        };
    }
}
