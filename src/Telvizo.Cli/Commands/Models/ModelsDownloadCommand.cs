/*
 * Builds the `download` command. It fetches one file from a HuggingFace repository into the
 * configured `ModelsPath`, then imports that file as a model. An existing target file needs a "y"
 * before it is overwritten, and progress fractions are drawn as a console progress bar. The import
 * runs only after the download returns, in its own DI scope. Cancellation and any other exception
 * are reported on the console instead of propagating.
 */
using System.CommandLine;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Interfaces;
using Telvizo.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Telvizo.Cli.Commands.Models;

public static class ModelsDownloadCommand
{
    public static Command Create(IHost host)
    {
        var repoArg = new Argument<string>("repo", "HuggingFace repository ID (e.g. TheBloke/Mistral-7B-v0.1-GGUF)");
        var fileArg = new Argument<string>("file", "Filename to download (e.g. mistral-7b-v0.1.Q4_K_M.gguf)");
        var command = new Command("download", "Download a model from HuggingFace");
        command.AddArgument(repoArg);
        command.AddArgument(fileArg);

        command.SetHandler(async (string repo, string file) =>
        {
            var hfClient = host.Services.GetRequiredService<IHuggingFaceClient>();
            var settingsService = host.Services.GetRequiredService<UserSettingsService>();

            var modelsPath = settingsService.Current.ModelsPath;
            // If `file` is an absolute path, `Path.Combine` returns it unchanged, so the
            // destination is then not under `ModelsPath`.
            var destPath = Path.Combine(modelsPath, file);

            if (File.Exists(destPath))
            {
                ConsoleFormat.WriteWarning($"File already exists: {destPath}");
                Console.Write("Overwrite? [y/N] ");
                var answer = Console.ReadLine()?.Trim();
                // Only "y" in either case overwrites. An empty answer or end of input returns
                // before anything is downloaded.
                if (!string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            ConsoleFormat.WriteHeader($"Downloading {repo}/{file}");
            Console.WriteLine($"  Destination: {destPath}\n");

            // A console app has no synchronization context, so `Progress<T>` posts each report to
            // the thread pool. Bar updates are therefore asynchronous to the download loop.
            var progressReporter = new Progress<double>(fraction =>
            {
                ConsoleFormat.WriteProgressBar(fraction, "");
            });

            try
            {
                await hfClient.DownloadFileAsync(repo, file, destPath, progressReporter);
                // Ends the progress-bar line so the success message starts on a fresh line.
                Console.WriteLine();
                ConsoleFormat.WriteSuccess($"Download complete: {destPath}");

                Console.WriteLine("Importing model...");
                // This scope covers only the import. The client and settings above come from the
                // root provider.
                using var importScope = host.Services.CreateScope();
                var modelManager = importScope.ServiceProvider.GetRequiredService<IModelManager>();
                var model = await modelManager.ImportModelAsync(destPath, false);
                ConsoleFormat.WriteSuccess($"Imported: {model.DisplayName}");
                ConsoleFormat.WriteDimLine($"  Quant: {model.QuantType ?? "unknown"}  |  Params: {model.Parameters ?? "unknown"}");
            }
            catch (OperationCanceledException)
            {
                // The leading newline moves the message off the progress-bar line.
                ConsoleFormat.WriteWarning("\nDownload cancelled.");
            }
            catch (Exception ex)
            {
                // Exceptions from the import step also land here and are printed with the
                // "Download failed" prefix.
                ConsoleFormat.WriteError($"\nDownload failed: {ex.Message}");
            }
        }, repoArg, fileArg);

        return command;
    }
}
