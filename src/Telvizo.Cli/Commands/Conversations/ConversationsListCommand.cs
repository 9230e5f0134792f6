/*
 * Builds the "list" subcommand (alias "ls"). It sorts all conversations newest-updated first,
 * keeps at most --limit (default 20) and prints them as a table. Model display names come from
 * IModelManager, which is queried only when there is at least one row to show.
 */
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Interfaces;
using Telvizo.Services.Chat;

namespace Telvizo.Cli.Commands.Conversations;

public static class ConversationsListCommand
{
    public static Command Create(IHost host)
    {
        var limitOpt = new Option<int>(["--limit", "-n"], getDefaultValue: () => 20, "Max conversations to show");

        var command = new Command("list", "List recent conversations");
        command.AddOption(limitOpt);
        command.AddAlias("ls");

        command.SetHandler(async (limit) =>
        {
            using var scope = host.Services.CreateScope();
            var chatService = scope.ServiceProvider.GetRequiredService<ChatService>();
            var modelManager = scope.ServiceProvider.GetRequiredService<IModelManager>();

            var conversations = await chatService.GetConversationsAsync();
            // A limit of zero or below leaves no rows, so the "No conversations yet" message
            // prints.
            var sorted = conversations.OrderByDescending(c => c.UpdatedAt).Take(limit).ToList();

            if (sorted.Count == 0)
            {
                ConsoleFormat.WriteDimLine("No conversations yet. Start one with: telvizo chat");
                return;
            }

            // Build model name lookup
            var models = await modelManager.GetModelsAsync();
            // The lookup is keyed by model Id. A conversation with no ModelId, or whose model is
            // not in the list, shows "-".
            var modelNames = models.ToDictionary(m => m.Id, m => m.DisplayName);

            var headers = new[] { "ID", "Title", "Msgs", "Model", "Updated" };
            // IDs are cut to 6 characters. A title longer than 40 characters is cut to 40 plus
            // "...", so a 50-character title shows as 43 characters.
            var rows = sorted.Select(c => new[]
            {
                c.Id.ToString()[..6],
                c.Title.Length > 40 ? c.Title[..40] + "..." : c.Title,
                c.Messages.Count.ToString(),
                c.ModelId.HasValue && modelNames.TryGetValue(c.ModelId.Value, out var name) ? name : "-",
                ConsoleFormat.FormatRelativeTime(c.UpdatedAt)
            }).ToList();

            // The header uses the unsliced count, so 35 conversations with the default limit print
            // "35 total, showing 20".
            ConsoleFormat.WriteHeader($"Conversations ({conversations.Count} total, showing {sorted.Count}):\n");
            ConsoleFormat.WriteTable(headers, rows);
        }, limitOpt);

        return command;
    }
}
