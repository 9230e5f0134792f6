/*
 * Builds the "import" subcommand for a local .gguf model file. The path is resolved to an absolute
 * path against the working directory and checked for existence before any DI scope is created. It
 * is then handed to IModelManager.ImportModelAsync, and the returned model's metadata is printed.
 * An exception from the import is reported as a single error line instead of propagating.
 */
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Interfaces;

namespace Telvizo.Cli.Commands.Models;

public static class ModelsImportCommand
{
    public static Command Create(IHost host)
    {
        var pathArg = new Argument<string>("path", "Path to .gguf model file");

        var command = new Command("import", "Import a local model file");
        command.AddArgument(pathArg);

        command.SetHandler(async (path) =>
        {
            // Resolving first means the error message and the manager both see the absolute path,
            // not the user's relative one.
            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                ConsoleFormat.WriteError($"File not found: {fullPath}");
                return;
            }

            using var scope = host.Services.CreateScope();
            var modelManager = scope.ServiceProvider.GetRequiredService<IModelManager>();

            try
            {
                var model = await modelManager.ImportModelAsync(fullPath);
                ConsoleFormat.WriteSuccess($"Imported: {model.DisplayName}");
                ConsoleFormat.WriteDimLine($"  ID:      {model.Id.ToString()[..8]}");
                ConsoleFormat.WriteDimLine($"  Size:    {ConsoleFormat.FormatBytes(model.SizeBytes)}");
                // Missing metadata prints placeholders: "unknown" for quant and params, "auto" for
                // prompt format, "default" for context size.
                ConsoleFormat.WriteDimLine($"  Quant:   {model.QuantType ?? "unknown"}");
                ConsoleFormat.WriteDimLine($"  Params:  {model.Parameters ?? "unknown"}");
                ConsoleFormat.WriteDimLine($"  Format:  {model.PromptFormat?.ToString() ?? "auto"}");
                ConsoleFormat.WriteDimLine($"  Context: {model.ContextSize?.ToString() ?? "default"}");
            }
            catch (Exception ex)
            {
                ConsoleFormat.WriteError($"Import failed: {ex.Message}");
            }
        }, pathArg);

        return command;
    }
}
