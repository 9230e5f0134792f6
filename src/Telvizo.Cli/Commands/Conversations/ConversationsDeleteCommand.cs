/*
 * Builds the "delete" subcommand (alias "rm"). It loads every conversation from ChatService and
 * picks one by a case-insensitive prefix of its ID. It stops on zero or several matches, asks for
 * confirmation unless --yes is given, then deletes. Each run resolves its services from its own DI
 * scope.
 */
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telvizo.Cli.Helpers;
using Telvizo.Services.Chat;

namespace Telvizo.Cli.Commands.Conversations;

public static class ConversationsDeleteCommand
{
    public static Command Create(IHost host)
    {
        var idArg = new Argument<string>("id", "Conversation ID or prefix");
        var yesOpt = new Option<bool>(["--yes", "-y"], "Skip confirmation prompt");

        var command = new Command("delete", "Delete a conversation");
        command.AddArgument(idArg);
        command.AddOption(yesOpt);
        command.AddAlias("rm");

        // The handler's parameters are bound in order to idArg and yesOpt, listed after the
        // lambda.
        command.SetHandler(async (id, yes) =>
        {
            using var scope = host.Services.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();

            var conversations = await chatService.GetConversationsAsync();
            // Matching is against the Guid's string form, so "3F" and "3f" both match an ID
            // starting "3f…". An empty id matches every conversation.
            var match = conversations
                .Where(c => c.Id.ToString().StartsWith(id, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (match.Count == 0)
            {
                ConsoleFormat.WriteError($"No conversation matching '{id}'.");
                return;
            }
            // Each match is listed by its first 8 characters, so the user can rerun with a longer
            // prefix.
            if (match.Count > 1)
            {
                ConsoleFormat.WriteWarning("Ambiguous ID. Matches:");
                foreach (var c in match)
                    Console.WriteLine($"  {c.Id.ToString()[..8]}  {c.Title}");
                return;
            }

            var conversation = match[0];

            if (!yes)
            {
                Console.Write($"Delete '{conversation.Title}' ({conversation.Messages.Count} messages)? [y/N] ");
                var confirmation = Console.ReadLine()?.Trim();
                // Only "y" in any case confirms. "yes", a blank line or end of input (null from
                // ReadLine) all cancel, matching the [y/N] default.
                if (!string.Equals(confirmation, "y", StringComparison.OrdinalIgnoreCase))
                {
                    ConsoleFormat.WriteDimLine("Cancelled.");
                    return;
                }
            }

            await chatService.DeleteConversationAsync(conversation.Id);
            ConsoleFormat.WriteSuccess($"Deleted conversation: {conversation.Title}");
        }, idArg, yesOpt);

        return command;
    }
}
