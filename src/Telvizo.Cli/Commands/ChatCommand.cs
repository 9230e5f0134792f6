/*
 * Defines the interactive "chat" console command, which either resumes a stored conversation or
 * starts a new one and then runs a read-and-reply loop until the user quits or presses Ctrl+C
 * twice. Create binds the three options to RunAsync. RunAsync picks the conversation and model,
 * then sends each input line either to HandleSlashCommandAsync or to ChatService.SendMessageAsync,
 * whose tokens are streamed to the console. Two cancellation sources are shared between the loop,
 * the Ctrl+C handler and the /regenerate path: one stops a single generation, the other ends the
 * session.
 */
using System.CommandLine;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Chat;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Telvizo.Cli.Commands;

public static class ChatCommand
{
    public static Command Create(IHost host)
    {
        var modelOption = new Option<string>(["--model", "-m"], "Model name, alias, or ID prefix");
        var continueOption = new Option<string>(["--continue", "-c"], "Continue conversation by ID prefix");
        var systemOption = new Option<string>(["--system", "-s"], "System prompt for new conversation");

        var command = new Command("chat", "Start an interactive chat session")
        {
            modelOption,
            continueOption,
            systemOption,
        };

        // The three option values reach the lambda in the same order as the options listed after
        // it.
        command.SetHandler(async (string modelQuery, string continueId, string systemPrompt) =>
        {
            await RunAsync(host, modelQuery, continueId, systemPrompt);
        }, modelOption, continueOption, systemOption);

        return command;
    }

    private static async Task RunAsync(IHost host, string modelQuery, string continueId, string systemPrompt)
    {
        // When the access check fails, the method returns without printing anything more here.
        if (!await CliAccess.EnsureCanGenerateAsync(host))
            return;

        // The scope stays open for the whole session, so the scoped chat service and model manager
        // are reused by every turn. The inference service comes from the root provider instead.
        using var scope = host.Services.CreateScope();
        var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
        var modelManager = scope.ServiceProvider.GetRequiredService<IModelManager>();
        var inferenceService = host.Services.GetRequiredService<IInferenceService>();

        Conversation? conversation = null;
        LocalModel? model = null;

        // Continue existing conversation
        if (!string.IsNullOrEmpty(continueId))
        {
            // Matching is a case-insensitive prefix match on the full conversation ID string. For
            // example, "3fa" matches every ID that starts with "3fa", and more than one match is
            // reported as ambiguous.
            var matches = (await chatService.GetConversationsAsync())
                .Where(c => c.Id.ToString().StartsWith(continueId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matches.Count == 0)
            {
                ConsoleFormat.WriteError($"No conversation matching '{continueId}'.");
                return;
            }
            if (matches.Count > 1)
            {
                ConsoleFormat.WriteWarning("Ambiguous conversation ID. Matches:");
                foreach (var m in matches)
                    Console.WriteLine($"  {m.Id.ToString()[..8]}  {m.Title}");
                return;
            }

            conversation = matches[0];
            // A conversation with no stored model ID, or one whose model can no longer be found,
            // ends the command.
            model = conversation.ModelId is { } mid
                ? await modelManager.GetModelAsync(mid)
                : null;

            if (model is null)
            {
                ConsoleFormat.WriteError("The model for this conversation is no longer available.");
                return;
            }

            ConsoleFormat.WriteHeader($"Continuing: {conversation.Title}");
            ConsoleFormat.WriteDimLine($"Model: {model.DisplayName}  |  Messages: {conversation.Messages.Count}");

            // Show recent history
            foreach (var m in conversation.Messages.Where(m => m.Role != MessageRole.System).TakeLast(4))
            {
                var prefix = m.Role == MessageRole.User ? "You" : "Assistant";
                Console.ForegroundColor = m.Role == MessageRole.User ? ConsoleColor.Green : ConsoleColor.Cyan;
                Console.Write($"{prefix}> ");
                Console.ResetColor();
                // Line breaks are flattened so each message prints on one line. A 200-character
                // message prints its first 120 characters followed by "...".
                ConsoleFormat.WriteDimLine(m.Content.Length > 120 ? m.Content[..120].ReplaceLineEndings(" ") + "..." : m.Content.ReplaceLineEndings(" "));
            }
            Console.WriteLine();
        }
        else
        {
            // New conversation — resolve model
            if (!string.IsNullOrEmpty(modelQuery))
            {
                model = await ModelResolver.ResolveAsync(modelManager, modelQuery);
                if (model is null) return;
            }
            else
            {
                // Pick interactively
                model = await PickModelAsync(modelManager);
                if (model is null) return;
            }

            conversation = await chatService.CreateConversationAsync(model.Id, systemPrompt);
            ConsoleFormat.WriteHeader($"Chat with {model.DisplayName}");
            if (!string.IsNullOrEmpty(systemPrompt))
                ConsoleFormat.WriteDimLine($"System: {systemPrompt}");
        }

        ConsoleFormat.WriteDimLine($"Type /help for commands, /quit to exit.\n");

        var cts = new CancellationTokenSource();
        var generateCts = new CancellationTokenSource();

        // Only used to decide whether to print a "Loading" notice before the first reply. It is
        // true only when the inference service already holds this exact model.
        bool modelLoaded = inferenceService.IsModelLoaded
            && inferenceService.LoadedModelId == model.Id;

        // Setting e.Cancel keeps the process running. The first press cancels the current
        // generation, and a press made after that ends the session. After a reply finishes
        // normally, generateCts is not cancelled, so it takes two presses at the prompt to quit.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            if (generateCts.IsCancellationRequested)
                cts.Cancel();
            else
                generateCts.Cancel();
        };

        while (!cts.IsCancellationRequested)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("You> ");
            Console.ResetColor();

            var input = ReadMultilineInput();
            // A Ctrl+C that ended the session while the prompt waited drops the line typed after it.
            if (input is null || cts.IsCancellationRequested) break;

            var trimmed = input.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;

            // Handle slash commands
            if (trimmed.StartsWith('/'))
            {
                // The callback assigns a new source to the captured generateCts variable, so the
                // Ctrl+C handler cancels the /regenerate stream rather than an older source.
                var result = await HandleSlashCommandAsync(trimmed, conversation, model, chatService, modelManager, inferenceService, () => generateCts = new CancellationTokenSource());
                if (result == SlashResult.Quit) break;
                if (result == SlashResult.ModelChanged)
                {
                    // The handler has set conversation.ModelId before it returns ModelChanged,
                    // which is why the null-forgiving access is used here.
                    model = await modelManager.GetModelAsync(conversation.ModelId!.Value);
                    ConsoleFormat.WriteSuccess($"Switched to {model.DisplayName}");
                }
                continue;
            }

            // A fresh source for each turn keeps a cancellation left over from the previous turn
            // from aborting this one.
            generateCts = new CancellationTokenSource();

            if (!modelLoaded)
            {
                ConsoleFormat.WriteDim($"Loading {model.DisplayName}... ");
            }

            bool firstToken = true;
            try
            {
                await foreach (var token in chatService.SendMessageAsync(conversation.Id, trimmed, generateCts.Token))
                {
                    if (firstToken)
                    {
                        if (!modelLoaded)
                        {
                            // Overwrites the "Loading" notice with spaces one column short of the
                            // window width, then returns to the start of the line before the reply
                            // is printed.
                            Console.Write($"\r{new string(' ', Console.WindowWidth - 1)}\r");
                            modelLoaded = true;
                        }
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.Write("Assistant> ");
                        Console.ResetColor();
                        firstToken = false;
                    }
                    Console.Write(token);
                }
                Console.WriteLine();
            }
            catch (OperationCanceledException)
            {
                // When no token had been printed, an extra line break ends whatever is on the
                // current line, such as the "Loading" text.
                if (firstToken) Console.WriteLine();
                Console.WriteLine();
                ConsoleFormat.WriteDimLine("  (generation cancelled)");
            }
            catch (Exception ex)
            {
                if (firstToken) Console.WriteLine();
                Console.WriteLine();
                ConsoleFormat.WriteError($"Error: {ex.Message}");
            }

            Console.WriteLine();

            // Generate title after first exchange
            var messages = conversation.Messages;
            // Runs only while the title is still the default and there are at most three messages.
            // For example, system, user and assistant make three, so a title is generated. A
            // second exchange without a system prompt makes four, so it is skipped.
            if (messages.Count <= 3 && conversation.Title == "New Conversation")
            {
                try
                {
                    // Falls back to the text just typed when the list holds no user message. A
                    // missing assistant reply leaves the string empty, which skips title
                    // generation.
                    var userMsg = messages.LastOrDefault(m => m.Role == MessageRole.User)?.Content ?? trimmed;
                    var assistantMsg = messages.LastOrDefault(m => m.Role == MessageRole.Assistant)?.Content ?? "";
                    if (!string.IsNullOrEmpty(assistantMsg))
                    {
                        conversation.Title = await chatService.GenerateSmartTitleAsync(conversation.Id, userMsg, assistantMsg);
                    }
                }
                catch { /* ignore title generation failures */ }
            }
        }

        ConsoleFormat.WriteDimLine("Session ended.");
    }

    /// <summary>
    /// A line ending in a backslash continues onto the next line. For example, typing "a\" and then
    /// "b" returns "a" and "b" joined by '\n'. The method returns null only at end of input when
    /// nothing has been collected.
    /// </summary>
    private static string? ReadMultilineInput()
    {
        var lines = new List<string>();
        while (true)
        {
            var line = Console.ReadLine();
            // If input ends partway through a continuation, the lines gathered so far are still
            // returned.
            if (line is null) return lines.Count > 0 ? string.Join('\n', lines) : null;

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

    private static async Task<LocalModel?> PickModelAsync(IModelManager modelManager)
    {
        // Only models whose purpose is chat are offered.
        var models = (await modelManager.GetModelsAsync())
            .Where(m => m.ModelPurpose == Core.Enums.ModelPurpose.Chat)
            .ToList();

        if (models.Count == 0)
        {
            ConsoleFormat.WriteError("No chat models found. Import one with: telvizo models import <path>");
            return null;
        }

        ConsoleFormat.WriteHeader("Select a model:");
        for (int i = 0; i < models.Count; i++)
        {
            var m = models[i];
            var size = ConsoleFormat.FormatBytes(m.SizeBytes);
            var quant = m.QuantType ?? "?";
            Console.WriteLine($"  {i + 1}) {m.DisplayName}  [{quant}, {size}]");
        }

        Console.Write("\n> ");
        var input = Console.ReadLine()?.Trim();
        // A number from 1 to the list length picks from the menu. With three models, "2" picks the
        // second model. "0" or "9" is not rejected here: it is non-empty, so it falls through to
        // name resolution.
        if (int.TryParse(input, out var idx) && idx >= 1 && idx <= models.Count)
            return models[idx - 1];

        if (!string.IsNullOrEmpty(input))
            return await ModelResolver.ResolveAsync(modelManager, input);

        ConsoleFormat.WriteError("Invalid selection.");
        return null;
    }

    /// <summary>
    /// ModelChanged tells the loop to reload its model from the conversation's updated model ID.
    /// </summary>
    private enum SlashResult { Handled, Quit, ModelChanged }

    private static async Task<SlashResult> HandleSlashCommandAsync(
        string input,
        Conversation conversation,
        LocalModel currentModel,
        ChatService chatService,
        IModelManager modelManager,
        IInferenceService inferenceService,
        Func<CancellationTokenSource> renewGenerateCts)
    {
        // Splits the input into the command and at most one argument, trimming both. For example,
        // "/model  llama 3" becomes "/model" and "llama 3".
        var parts = input.Split(' ', 2, StringSplitOptions.TrimEntries);
        // Lower-casing makes every command name case-insensitive.
        var cmd = parts[0].ToLowerInvariant();

        switch (cmd)
        {
            case "/quit" or "/exit" or "/q":
                return SlashResult.Quit;

            case "/help":
                ConsoleFormat.WriteDimLine("Commands:");
                ConsoleFormat.WriteDimLine("  /quit        Exit chat");
                ConsoleFormat.WriteDimLine("  /help        Show this help");
                ConsoleFormat.WriteDimLine("  /regenerate  Regenerate last response");
                ConsoleFormat.WriteDimLine("  /history     Show conversation history");
                ConsoleFormat.WriteDimLine("  /model       Switch model");
                ConsoleFormat.WriteDimLine("  /clear       Clear screen");
                ConsoleFormat.WriteDimLine("  /info        Show conversation info");
                Console.WriteLine();
                return SlashResult.Handled;

            case "/regenerate" or "/regen":
                // Replaces the loop's generation source, so Ctrl+C during the regenerated reply
                // cancels only that reply.
                var generateCts = renewGenerateCts();
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("Assistant> ");
                Console.ResetColor();
                try
                {
                    await foreach (var token in chatService.RegenerateLastAsync(conversation.Id, generateCts.Token))
                        Console.Write(token);
                    Console.WriteLine();
                }
                catch (OperationCanceledException)
                {
                    Console.WriteLine();
                    ConsoleFormat.WriteDimLine("  (generation cancelled)");
                }
                catch (Exception ex)
                {
                    Console.WriteLine();
                    ConsoleFormat.WriteError($"Error: {ex.Message}");
                }
                Console.WriteLine();
                return SlashResult.Handled;

            case "/history":
                // Reloads the conversation from the chat service instead of using the in-memory
                // copy. If it is not found, nothing is printed.
                var refreshed = await chatService.GetConversationAsync(conversation.Id);
                if (refreshed is null) return SlashResult.Handled;
                foreach (var m in refreshed.Messages)
                {
                    if (m.Role == MessageRole.System)
                        ConsoleFormat.WriteDimLine($"[System] {m.Content}");
                    else
                    {
                        var prefix = m.Role == MessageRole.User ? "You" : "Assistant";
                        Console.ForegroundColor = m.Role == MessageRole.User ? ConsoleColor.Green : ConsoleColor.Cyan;
                        Console.Write($"{prefix}> ");
                        Console.ResetColor();
                        Console.WriteLine(m.Content);
                    }
                    Console.WriteLine();
                }
                return SlashResult.Handled;

            case "/model":
                LocalModel? newModel;
                if (parts.Length > 1)
                    newModel = await ModelResolver.ResolveAsync(modelManager, parts[1]);
                else
                    newModel = await PickModelAsync(modelManager);
                if (newModel is not null)
                {
                    // The switch is stored through the service first, and the local copy is then
                    // updated so the caller can read the new ModelId.
                    await chatService.SwitchModelAsync(conversation.Id, newModel.Id);
                    conversation.ModelId = newModel.Id;
                    return SlashResult.ModelChanged;
                }
                return SlashResult.Handled;

            case "/clear":
                Console.Clear();
                return SlashResult.Handled;

            case "/info":
                ConsoleFormat.WriteDimLine($"  Conversation: {conversation.Id.ToString()[..8]}");
                ConsoleFormat.WriteDimLine($"  Title: {conversation.Title}");
                // Shows the model passed in by the loop, which the loop updates after each
                // successful /model.
                ConsoleFormat.WriteDimLine($"  Model: {currentModel.DisplayName}");
                ConsoleFormat.WriteDimLine($"  Messages: {conversation.Messages.Count}");
                ConsoleFormat.WriteDimLine($"  Created: {conversation.CreatedAt.ToLocalTime():g}");
                Console.WriteLine();
                return SlashResult.Handled;

            default:
                ConsoleFormat.WriteWarning($"Unknown command: {cmd}. Type /help for available commands.");
                return SlashResult.Handled;
        }
    }
}
