/*
 * Runs the interactive agentic "code" subcommand. Create binds three options to RunAsync. RunAsync
 * checks access, then either reloads an existing Code conversation by ID prefix or picks a chat
 * model and creates a new conversation. It then loops over prompt lines: each line is either
 * handled as a slash command or sent to CodeChatService.SendMessageAsync, and
 * StreamAgentResponseAsync prints the resulting event stream. One Ctrl+C handler shares the
 * generating flag and two cancellation sources with the loop, so it cancels only the running turn
 * when one is active and ends the session otherwise.
 */
using System.CommandLine;
using System.IO;
using System.Text;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Enums;
using Telvizo.Core.Models;
using Telvizo.Services.Code;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace Telvizo.Cli.Commands;

public static class CodeCommand
{
    /// <summary>
    /// The handler receives option values positionally, in the order of the options listed after
    /// the lambda, so both lists must be reordered together. An option that is not given arrives as
    /// null, which RunAsync treats like an empty string.
    /// </summary>
    public static Command Create(IHost host)
    {
        var modelOption = new Option<string>(["--model", "-m"], "Model name, alias, or ID prefix");
        var continueOption = new Option<string>(["--continue", "-c"], "Continue a Code conversation by ID prefix");
        var cwdOption = new Option<string>(["--cwd", "-w"], "Working directory for tools (defaults to the current shell directory)");

        var command = new Command("code", "Agentic coding session — the model can read, edit, and run commands in the working directory");
        command.Add(modelOption);
        command.Add(continueOption);
        command.Add(cwdOption);

        command.SetHandler(async (string modelQuery, string continueId, string cwd) =>
        {
            await RunAsync(host, modelQuery, continueId, cwd);
        }, modelOption, continueOption, cwdOption);

        return command;
    }

    private static async Task RunAsync(IHost host, string modelQuery, string continueId, string cwdOverride)
    {
        if (!await CliAccess.EnsureCanGenerateAsync(host))
        {
            return;
        }

        // This runs before the branch below, so a missing --cwd directory throws
        // DirectoryNotFoundException even when continuing. Nothing here catches it, so it
        // propagates out of the handler.
        var cwd = ResolveWorkingDirectory(cwdOverride);

        // Scoped services resolved from this scope are disposed when RunAsync returns, which ends
        // the session.
        using var scope = host.Services.CreateScope();
        var codeService = scope.ServiceProvider.GetRequiredService<CodeChatService>();
        var modelManager = scope.ServiceProvider.GetRequiredService<Telvizo.Core.Interfaces.IModelManager>();
        var inferenceService = host.Services.GetRequiredService<Telvizo.Core.Interfaces.IInferenceService>();

        Conversation? conversation = null;
        LocalModel? model;

        // When --continue is given it takes precedence, and --model is not consulted at all.
        if (!string.IsNullOrEmpty(continueId))
        {
            conversation = await ResolveContinuationAsync(codeService, continueId);
            if (conversation is null)
            {
                return;
            }

            if (conversation.ModelId is null)
            {
                ConsoleFormat.WriteError("This conversation has no associated model.");
                return;
            }

            model = await modelManager.GetModelAsync(conversation.ModelId.Value);
            if (model is null)
            {
                ConsoleFormat.WriteError("The model for this conversation is no longer available.");
                return;
            }

            // The directory stored on the conversation overrides --cwd. The resolved directory is
            // used only when the conversation has none stored.
            cwd = conversation.WorkingDirectory ?? cwd;
            ConsoleFormat.WriteHeader($"Continuing: {conversation.Title}");
            ConsoleFormat.WriteDimLine($"Model: {model.DisplayName}  |  Working dir: {cwd}");
        }
        else
        {
            if (!string.IsNullOrEmpty(modelQuery))
            {
                model = await ModelResolver.ResolveAsync(modelManager, modelQuery);
            }
            else
            {
                model = await PickChatModelAsync(modelManager);
            }

            if (model is null)
            {
                return;
            }

            conversation = await codeService.CreateConversationAsync(model.Id, cwd, ConversationType.Code);
            ConsoleFormat.WriteHeader($"Code with {model.DisplayName}");
            ConsoleFormat.WriteDimLine($"Working directory: {cwd}");
        }

        ConsoleFormat.WriteDimLine("Type /help for commands. Ctrl+C cancels generation; press again to quit.\n");

        // exitCts only ends the prompt loop, while generateCts only cancels the current turn's
        // stream.
        var exitCts = new CancellationTokenSource();
        var generateCts = new CancellationTokenSource();
        var generating = false;

        // Setting e.Cancel keeps the process alive. The generating flag decides whether this press
        // aborts the running generation or quits at the idle prompt.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            if (generating)
            {
                generateCts.Cancel();
            }
            else
            {
                exitCts.Cancel();
            }
        };

        while (!exitCts.IsCancellationRequested)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("You> ");
            Console.ResetColor();

            // A null return means console input has ended, for example when piped input is
            // exhausted, and this also ends the session.
            var line = ReadMultilineInput();
            // A Ctrl+C at the idle prompt quits; the line typed after it is not sent.
            if (line is null || exitCts.IsCancellationRequested)
            {
                break;
            }

            var input = line.Trim();
            if (string.IsNullOrEmpty(input))
            {
                continue;
            }

            // Input starting with '/' is never sent to the model, even when the command is
            // unknown.
            if (input.StartsWith('/'))
            {
                var result = await HandleSlashCommandAsync(input, conversation, model, codeService);
                if (result == SlashResult.Quit)
                {
                    break;
                }
                continue;
            }

            // A new source is needed for each turn because a cancelled source stays cancelled;
            // reusing it would make every later turn fail immediately after one Ctrl+C.
            generateCts = new CancellationTokenSource();
            generating = true;
            // The finally block clears the flag even when streaming throws, so the next Ctrl+C is
            // routed to exitCts instead of a finished turn.
            try
            {
                await StreamAgentResponseAsync(codeService, conversation.Id, input, generateCts.Token);
            }
            finally
            {
                generating = false;
            }

            // Auto-title on first message
            if (conversation.Title == "New Conversation")
            {
                try
                {
                    // The title is built from the stored messages of the turn just completed.
                    // Because the local Title stays at the default when this fails or is skipped,
                    // titling is retried after each later turn.
                    var loaded = await codeService.GetConversationAsync(conversation.Id);
                    var lastUser = loaded?.Messages.LastOrDefault(m => m.Role == MessageRole.User);
                    var lastAssistant = loaded?.Messages.LastOrDefault(m => m.Role == MessageRole.Assistant && !m.IsToolCall);
                    // A cancelled or failed turn with no plain assistant text leaves the
                    // conversation untitled for now.
                    if (lastUser is not null && lastAssistant is not null && !string.IsNullOrWhiteSpace(lastAssistant.Content))
                    {
                        conversation.Title = await codeService.GenerateSmartTitleAsync(conversation.Id, lastUser.Content, lastAssistant.Content);
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }

        ConsoleFormat.WriteDimLine("Session ended.");
    }

    /// <summary>
    /// writingAssistant records whether an "Assistant&gt; " line is still open, so that tool, done
    /// and error output starts on a fresh line. finalAssistant collects only the text streamed
    /// after the last tool call, which becomes the candidate for Markdown re-rendering.
    /// </summary>
    private static async Task StreamAgentResponseAsync(CodeChatService codeService, Guid conversationId, string userText, CancellationToken ct)
    {
        var writingAssistant = false;
        StringBuilder finalAssistant = new();

        try
        {
            await foreach (var evt in codeService.SendMessageAsync(conversationId, userText, ct))
            {
                switch (evt.Type)
                {
                    case AgentEventType.Token:
                        // The prefix is printed once per run of consecutive tokens. After a tool
                        // call resets the flag, the next token prints it again.
                        if (!writingAssistant)
                        {
                            Console.ForegroundColor = ConsoleColor.Cyan;
                            Console.Write("Assistant> ");
                            Console.ResetColor();
                            writingAssistant = true;
                        }
                        Console.Write(evt.Text);
                        finalAssistant.Append(evt.Text);
                        break;

                    case AgentEventType.ToolCallStart:
                        if (writingAssistant)
                        {
                            Console.WriteLine();
                            writingAssistant = false;
                        }

                        // Keep only the final message; intermediate assistant text and tool output shouldn't end up in the saved summary.
                        finalAssistant.Clear();

                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.Write($"→ {evt.ToolName}");
                        Console.ResetColor();
                        // Tool-start events are assumed to carry a tool name. The arguments are
                        // condensed per tool by FormatArgsForLog.
                        var argsSummary = FormatArgsForLog(evt.ToolName!, evt.ToolArguments);
                        if (!string.IsNullOrEmpty(argsSummary))
                        {
                            Console.Write("  ");
                            ConsoleFormat.WriteDim(argsSummary);
                        }
                        ConsoleFormat.WriteDimLine($"  (iter {evt.Iteration}/{evt.MaxIterations})");
                        break;

                    case AgentEventType.ToolResult:
                        // Successful results show up to 12 compacted lines of output. Failures
                        // show only the error message when one is present, and otherwise fall back
                        // to the output text.
                        Console.ForegroundColor = evt.Success ? ConsoleColor.DarkYellow : ConsoleColor.Red;
                        Console.Write($"← {evt.ToolName} {(evt.Success ? "ok" : "error")}");
                        Console.ResetColor();
                        Console.WriteLine();
                        if (!evt.Success && !string.IsNullOrEmpty(evt.ErrorMessage))
                        {
                            ConsoleFormat.WriteDimLine($"  {evt.ErrorMessage}");
                        }
                        else if (!string.IsNullOrEmpty(evt.Text))
                        {
                            foreach (var line in Compact(evt.Text))
                            {
                                ConsoleFormat.WriteDimLine($"  {line}");
                            }
                        }
                        Console.WriteLine();
                        break;

                    // By this point the raw text has already been printed while streaming.
                    // RenderFormattedAnswer may add a second, formatted copy of the final message.
                    case AgentEventType.Done:
                        if (writingAssistant)
                        {
                            Console.WriteLine();
                        }
                        writingAssistant = false;
                        RenderFormattedAnswer(finalAssistant.ToString());
                        Console.WriteLine();
                        // Leaving only the switch reads the stream to its end, where the service
                        // stores the turn's timestamps.
                        break;

                    case AgentEventType.Error:
                        if (writingAssistant)
                        {
                            Console.WriteLine();
                        }
                        writingAssistant = false;
                        ConsoleFormat.WriteError(evt.ErrorMessage ?? "(unknown error)");
                        // Returning from inside the await foreach disposes the enumerator, so,
                        // unlike Done, no further events from this turn are read.
                        return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            if (writingAssistant)
            {
                Console.WriteLine();
            }
            ConsoleFormat.WriteDimLine("  (cancelled)");
            Console.WriteLine();
        }
        catch (Exception ex)
        {
            if (writingAssistant)
            {
                Console.WriteLine();
            }
            ConsoleFormat.WriteError($"Error: {ex.Message}");
            Console.WriteLine();
        }
    }

    // Re-render the assistant's final message as formatted Markdown, but only if the
    // streamed raw text looks like it carries Markdown formatting worth restyling.
    private static void RenderFormattedAnswer(string content)
    {
        // An empty answer occurs when the turn ended right after a tool call or produced no
        // tokens, and nothing extra is printed then.
        var answer = content.Trim();
        if (string.IsNullOrEmpty(answer))
        {
            return;
        }

        if (!HasRenderableMarkdown(answer))
        {
            return;
        }

        AnsiConsole.WriteLine();
        AnsiConsole.Write(new Rule("[grey]formatted[/]") { Justification = Justify.Left, Style = Style.Parse("grey") });
        MarkdownConsoleRenderer.Render(answer);
    }

    // Heuristic: treat the answer as Markdown only if it uses Markdown-specific formatting.
    // Plain prose (already shown streamed) just produces a duplicate block, so skip the render.
    private static bool HasRenderableMarkdown(string text)
    {
        // Examples: "Use **bold**" matches on "**", "see [docs](x)" matches the link pattern, and
        // "Done." matches nothing, so it is not re-rendered. Prose containing "a - b" also matches
        // via "- ".
        return text.Contains("```")
            || text.Contains("**")
            || text.Contains("__")
            || text.Contains('`')
            || text.Contains("- ")
            || text.Contains("* ")
            || text.StartsWith('#')
            || text.Contains("\n#")
            || System.Text.RegularExpressions.Regex.IsMatch(text, @"\[[^\]]+\]\([^)]+\)");
    }

    // ---- Continuation / model selection ----

    private static async Task<Conversation?> ResolveContinuationAsync(CodeChatService codeService, string idPrefix)
    {
        // All Code conversations are loaded and compared against the start of the hyphenated GUID
        // text, ignoring case. For example, "3FA8" matches "3fa85f64-...", and a prefix may run
        // past the first hyphen.
        var all = await codeService.GetConversationsByTypeAsync(ConversationType.Code);
        var matches = all.Where(c => c.Id.ToString().StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase)).ToList();

        if (matches.Count == 0)
        {
            ConsoleFormat.WriteError($"No Code conversation matching '{idPrefix}'.");
            return null;
        }
        // When several conversations match, only 8-character prefixes are listed and nothing is
        // opened, so the user must retry with a longer prefix.
        if (matches.Count > 1)
        {
            ConsoleFormat.WriteWarning("Ambiguous conversation ID. Matches:");
            foreach (var c in matches)
            {
                Console.WriteLine($"  {c.Id.ToString()[..8]}  {c.Title}");
            }
            return null;
        }

        // The reload fetches the conversation again by ID. If that returns null, the list entry is
        // used instead.
        var loaded = await codeService.GetConversationAsync(matches[0].Id);
        return loaded ?? matches[0];
    }

    // ---- Slash commands ----

    private enum SlashResult
    {
        Handled,
        Quit
    }

    private static async Task<SlashResult> HandleSlashCommandAsync(
        string input,
        Conversation conversation,
        LocalModel model,
        CodeChatService codeService)
    {
        // Only the first word is considered, lowercased, so "/HELP me" is handled as "/help" and
        // any arguments are ignored.
        var cmd = input.Split(' ', 2, StringSplitOptions.TrimEntries)[0].ToLowerInvariant();

        switch (cmd)
        {
            case "/quit":
            case "/exit":
            case "/q":
                return SlashResult.Quit;

            case "/help":
                ConsoleFormat.WriteDimLine("Commands:");
                ConsoleFormat.WriteDimLine("  /quit, /exit   Exit the session");
                ConsoleFormat.WriteDimLine("  /help          Show this help");
                ConsoleFormat.WriteDimLine("  /clear         Clear the screen");
                ConsoleFormat.WriteDimLine("  /info          Show conversation info");
                ConsoleFormat.WriteDimLine("  /history       Show conversation history");
                Console.WriteLine();
                return SlashResult.Handled;

            case "/clear":
                Console.Clear();
                return SlashResult.Handled;

            case "/info":
                ConsoleFormat.WriteDimLine($"  Conversation: {conversation.Id.ToString()[..8]}");
                ConsoleFormat.WriteDimLine($"  Title: {conversation.Title}");
                ConsoleFormat.WriteDimLine($"  Model: {model.DisplayName}");
                ConsoleFormat.WriteDimLine($"  Working dir: {conversation.WorkingDirectory ?? "(default)"}");
                // This count comes from the object held by the session loop, not from a fresh load
                // like the one /history performs.
                ConsoleFormat.WriteDimLine($"  Messages: {conversation.Messages.Count}");
                ConsoleFormat.WriteDimLine($"  Created: {conversation.CreatedAt.ToLocalTime():g}");
                Console.WriteLine();
                return SlashResult.Handled;

            case "/history":
                // History is read fresh from the service each time. System messages are skipped,
                // final assistant replies are rendered as Markdown, and all other messages are
                // printed raw.
                var full = await codeService.GetConversationAsync(conversation.Id);
                if (full is null)
                {
                    return SlashResult.Handled;
                }
                foreach (var msg in full.Messages)
                {
                    if (msg.Role == MessageRole.System)
                    {
                        continue;
                    }
                    var prefix = msg.Role switch
                    {
                        MessageRole.User => "You",
                        MessageRole.Assistant => msg.IsToolCall ? $"Assistant → {msg.ToolName}" : "Assistant",
                        MessageRole.Tool => $"← {msg.ToolName}",
                        _ => msg.Role.ToString()
                    };
                    Console.ForegroundColor = msg.Role switch
                    {
                        MessageRole.User => ConsoleColor.Green,
                        MessageRole.Assistant => ConsoleColor.Cyan,
                        MessageRole.Tool => ConsoleColor.Yellow,
                        _ => ConsoleColor.Gray
                    };
                    Console.Write($"{prefix}> ");
                    Console.ResetColor();
                    if (msg.Role == MessageRole.Assistant && !msg.IsToolCall)
                    {
                        Console.WriteLine();
                        MarkdownConsoleRenderer.Render(msg.Content);
                    }
                    else
                    {
                        // Long non-Markdown entries are cut to 500 characters, so a 1200-character
                        // tool result prints its first 500 characters followed by "...".
                        Console.WriteLine(msg.Content.Length > 500 ? msg.Content[..500] + "..." : msg.Content);
                    }
                    Console.WriteLine();
                }
                return SlashResult.Handled;

            default:
                ConsoleFormat.WriteWarning($"Unknown command: {cmd}. Type /help.");
                return SlashResult.Handled;
        }
    }

    // ---- Helpers ----

    private static string ResolveWorkingDirectory(string? @override)
    {
        if (!string.IsNullOrEmpty(@override))
        {
            // Relative paths are resolved against the process's current directory; for example,
            // "src" becomes "<current>/src".
            var full = Path.GetFullPath(@override);
            if (!Directory.Exists(full))
            {
                throw new DirectoryNotFoundException($"Working directory not found: {full}");
            }
            return full;
        }

        return Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// A line ending in a backslash continues the input: the backslash is dropped and the lines are
    /// joined with '\n'. For example, "fix this\" followed by "now" yields "fix this\nnow". If
    /// input ends in the middle of a continuation, the lines collected so far are returned, and
    /// null is returned only when nothing was read.
    /// </summary>
    private static string? ReadMultilineInput()
    {
        var lines = new List<string>();
        while (true)
        {
            var line = Console.ReadLine();
            if (line is null)
            {
                return lines.Count > 0 ? string.Join('\n', lines) : null;
            }

            if (line.EndsWith('\\'))
            {
                lines.Add(line[..^1]);
                ConsoleFormat.WriteDim("...> ");
                continue;
            }

            lines.Add(line);
            break;
        }

        return string.Join('\n', lines);
    }

    private static async Task<LocalModel?> PickChatModelAsync(Telvizo.Core.Interfaces.IModelManager modelManager)
    {
        // Only models whose purpose is Chat are offered. Their 1-based positions in this filtered
        // list are the numbers shown to the user.
        var models = (await modelManager.GetModelsAsync()).Where(m => m.ModelPurpose == ModelPurpose.Chat).ToList();
        if (models.Count == 0)
        {
            ConsoleFormat.WriteError("No chat models found. Import one with: telvizo models import <path>");
            return null;
        }

        ConsoleFormat.WriteHeader("Select a model:");
        for (var i = 0; i < models.Count; i++)
        {
            var m = models[i];
            var size = ConsoleFormat.FormatBytes(m.SizeBytes);
            var quant = m.QuantType ?? "?";
            Console.WriteLine($"  {i + 1}) {m.DisplayName}  [{quant}, {size}]");
        }

        Console.Write("\n> ");
        var choice = Console.ReadLine()?.Trim();

        // With three models, "2" selects the second one. "0" or "9" fall through and are treated
        // as a name, alias or ID prefix, and empty input is rejected as invalid.
        if (int.TryParse(choice, out var idx) && idx >= 1 && idx <= models.Count)
        {
            return models[idx - 1];
        }

        if (!string.IsNullOrEmpty(choice))
        {
            return await ModelResolver.ResolveAsync(modelManager, choice);
        }

        ConsoleFormat.WriteError("Invalid selection.");
        return null;
    }

    private static string FormatArgsForLog(string toolName, Dictionary<string, string>? args)
    {
        if (args is null || args.Count == 0)
        {
            return string.Empty;
        }

        // A missing argument key yields an empty string, so run_command without a "command"
        // argument logs as "$ ".
        string Arg(string key) => args.TryGetValue(key, out var value) ? value : string.Empty;

        return toolName switch
        {
            "read_file" or "edit_file" or "write_file" or "delete_file" => Arg("path"),
            "list_directory" => Arg("path"),
            "run_command" => $"$ {Arg("command")}",
            "search_code" => $"/{Arg("pattern")}/  {Arg("path")}",
            "project_structure" => Arg("path"),
            _ => string.Join(", ", args.Take(3).Select(kv => $"{kv.Key}={Truncate(kv.Value, 40)}"))
        };
    }

    private static IEnumerable<string> Compact(string text)
    {
        const int MaxLines = 12;
        const int MaxChars = 1200;

        // Characters are clipped before lines are counted. For example, 30 lines of 20 characters
        // (629 characters) stay unclipped, and the first 12 lines are shown followed by "… (18
        // more lines)".
        var clipped = text.Length > MaxChars ? text[..MaxChars] + "…" : text;
        var lines = clipped.Split('\n');
        if (lines.Length <= MaxLines)
        {
            return lines;
        }
        return lines.Take(MaxLines).Concat([$"… ({lines.Length - MaxLines} more lines)"]);
    }

    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }
        // The result is never longer than max. For example, a 50-character value with max 40
        // becomes 39 characters plus "…".
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }
}
