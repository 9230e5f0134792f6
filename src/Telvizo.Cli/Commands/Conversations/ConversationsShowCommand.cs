/*
 * Builds the "show" subcommand. It resolves one conversation by case-insensitive ID prefix, the
 * same way delete does, and refuses on zero or several matches. It then prints a header with the
 * title, full ID, local creation time and message count. After that it prints each message in
 * order with a colored role label and a blank line after each. System and tool messages use the
 * dim style, and tool output is shortened.
 */
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Enums;
using Telvizo.Services.Chat;

namespace Telvizo.Cli.Commands.Conversations;

public static class ConversationsShowCommand
{
    public static Command Create(IHost host)
    {
        var idArg = new Argument<string>("id", "Conversation ID or prefix");

        var command = new Command("show", "Display a conversation");
        command.AddArgument(idArg);

        command.SetHandler(async (id) =>
        {
            using var scope = host.Services.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

            var conversations = await chatService.GetConversationsAsync();
            // Prefix matching on the Guid string: an empty id matches everything, so it succeeds
            // only when exactly one conversation exists.
            var match = conversations
                .Where(c => c.Id.ToString().StartsWith(id, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (match.Count == 0)
            {
                ConsoleFormat.WriteError($"No conversation matching '{id}'.");
                return;
            }
            if (match.Count > 1)
            {
                ConsoleFormat.WriteWarning($"Ambiguous ID. Matches:");
                foreach (var c in match)
                    Console.WriteLine($"  {c.Id.ToString()[..8]}  {c.Title}");
                return;
            }

            var conversation = match[0];
            // A null title falls back to an empty header rather than throwing.
            ConsoleFormat.WriteHeader(conversation.Title ?? "");
            // CreatedAt is converted to local time and printed with "g", the current culture's
            // short date and short time format.
            ConsoleFormat.WriteDimLine($"ID: {conversation.Id}  |  Created: {conversation.CreatedAt.ToLocalTime():g}  |  Messages: {conversation.Messages.Count}\n");

            foreach (var message in conversation.Messages)
            {
                // A role not listed here prints no label or content, but the blank line below
                // still follows.
                switch (message.Role)
                {
                    case MessageRole.System:
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        Console.Write("[System] ");
                        Console.ResetColor();
                        ConsoleFormat.WriteDimLine(message.Content);
                        break;

                    case MessageRole.User:
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.Write("You> ");
                        Console.ResetColor();
                        Console.WriteLine(message.Content);
                        break;

                    case MessageRole.Assistant:
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.Write("Assistant> ");
                        Console.ResetColor();
                        Console.WriteLine(message.Content);
                        break;

                    case MessageRole.Tool:
                        Console.ForegroundColor = ConsoleColor.Magenta;
                        // A tool message with no ToolName is labelled "?".
                        Console.Write($"[Tool: {message.ToolName ?? "?"}] ");
                        Console.ResetColor();
                        // Tool output is cut to 200 characters, so a 500-character result shows
                        // its first 200 followed by "...".
                        ConsoleFormat.WriteDimLine(message.Content.Length > 200
                            ? message.Content[..200] + "..."
                            : message.Content);
                        break;
                }
                Console.WriteLine();
            }
        }, idArg);

        return command;
    }
}
