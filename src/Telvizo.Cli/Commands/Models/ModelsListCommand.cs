/*
 * Builds the "list" subcommand (alias "ls") for models. It prints every model the manager returns
 * as a table, in the order received, or an import hint when there are none.
 */
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Interfaces;

namespace Telvizo.Cli.Commands.Models;

public static class ModelsListCommand
{
    public static Command Create(IHost host)
    {
        var command = new Command("list", "List all imported models");
        command.AddAlias("ls");

        command.SetHandler(async () =>
        {
            using var scope = host.Services.CreateScope();
            var modelManager = scope.ServiceProvider.GetRequiredService<IModelManager>();

            var models = await modelManager.GetModelsAsync();
            if (models.Count == 0)
            {
                ConsoleFormat.WriteDimLine("No models found. Import with: telvizo models import <path>");
                return;
            }

            var headers = new[] { "Name", "Quant", "Params", "Size", "Purpose", "Last Used" };
            // LastUsed is shown as relative time, or "never" when unset. A missing quant or
            // parameter count prints "-".
            var rows = models.Select(m => new[]
            {
                m.DisplayName,
                m.QuantType ?? "-",
                m.Parameters ?? "-",
                ConsoleFormat.FormatBytes(m.SizeBytes),
                m.ModelPurpose.ToString(),
                m.LastUsed.HasValue ? ConsoleFormat.FormatRelativeTime(m.LastUsed.Value) : "never"
            }).ToList();

            ConsoleFormat.WriteHeader($"Models ({models.Count}):\n");
            ConsoleFormat.WriteTable(headers, rows);
        });

        return command;
    }
}
