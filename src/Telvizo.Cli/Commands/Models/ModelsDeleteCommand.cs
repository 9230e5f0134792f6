/*
 * Builds the `delete` command (alias `rm`), which removes one model. It resolves the model by
 * name, alias or ID prefix, asks for confirmation unless `--yes` is set, then calls
 * `DeleteModelAsync` on the model's Id. Each run creates its own DI scope, so the `IModelManager`
 * lives only for that call.
 */
using System.CommandLine;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Telvizo.Cli.Commands.Models;

public static class ModelsDeleteCommand
{
    public static Command Create(IHost host)
    {
        var idArg = new Argument<string>("name", "Model name, alias, or ID prefix");
        var yesOption = new Option<bool>(["--yes", "-y"], "Skip confirmation prompt");
        var command = new Command("delete", $"Delete a model") { idArg, yesOption };
        command.AddAlias("rm");
        command.SetHandler(async (name, yes) =>
        {
            using var scope = host.Services.CreateScope();
            var modelManager = scope.ServiceProvider.GetRequiredService<IModelManager>();

            // A null result ends the handler with no further output here.
            var model = await ModelResolver.ResolveAsync(modelManager, name);
            if (model is null)
            {
                return;
            }

            if (!yes)
            {
                Console.Write($"Delete '{model.DisplayName}' and its file? [y/N] ");
                var answer = Console.ReadLine()?.Trim();
                // Only "y" in either case confirms. An empty line, end of input (null from
                // `ReadLine`) or any other answer cancels.
                if (!string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase))
                {
                    ConsoleFormat.WriteDimLine("Cancelled.");
                    return;
                }
            }

            await modelManager.DeleteModelAsync(model.Id, true);
            ConsoleFormat.WriteSuccess($"Deleted: {model.DisplayName}");
        }, idArg, yesOption);
        return command;
    }
}
