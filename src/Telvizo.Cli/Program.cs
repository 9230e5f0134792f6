/*
 * Entry point for the command-line tool. It silences native logging, creates the application data
 * folder, and configures a daily rolling log file. It then loads user settings before building the
 * host, because service registration needs them. It makes sure the database schema exists, builds
 * the command tree, and runs the parsed command. Finally it disposes the inference service,
 * flushes the log, and returns either the stored read-only exit code or the command's own result.
 */
using Telvizo.Cli.Commands;
using Telvizo.Cli.Commands.Conversations;
using Telvizo.Cli.Commands.Models;
using Telvizo.Cli.Commands.Settings;
using Telvizo.Cli.Startup;
using Telvizo.Core.Interfaces;
using Telvizo.Infrastructure.Data;
using Telvizo.Services.Settings;
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using LLama.Native;
using Telvizo.Cli.Helpers;

namespace Telvizo.Cli;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Silence llama.cpp's native console output.
        NativeLibraryConfig.All.WithLogCallback((_, _) => { });

        // The folder is created before the logger and the settings service use it.
        var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvizo");
        Directory.CreateDirectory(appDataPath);

        // Logs go to a "logs" subfolder. Serilog's daily rolling adds the date to the file name
        // and keeps the seven newest files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(appDataPath, "logs", "telvizo-cli-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger();

        // Settings are loaded before the host is built because the registration reads values from
        // them, such as ModelsPath.
        var settingsService = new UserSettingsService(appDataPath);
        var settings = await settingsService.LoadAsync();

        var host = Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices(services => CliServiceRegistration.ConfigureServices(services, appDataPath, settings, settingsService))
            .Build();

        // The database may not exist yet — idempotent schema create, then migrate.
        using (var scope = host.Services.CreateScope())
        {
            // The DbContext and migrator are registered as scoped services, so they are resolved
            // from a temporary scope. Creating the schema runs before migration.
            var db = scope.ServiceProvider.GetRequiredService<TelvizoDbContext>();
            await db.Database.EnsureCreatedAsync();
            await scope.ServiceProvider.GetRequiredService<DbMigrator>().EnsureSchemaUpToDateAsync();
        }

        // Each subcommand receives the built host and resolves its services from it.
        var rootCommand = new RootCommand("Telvizo — local LLM chat from your terminal");
        rootCommand.AddCommand(ChatCommand.Create(host));
        rootCommand.AddCommand(CodeCommand.Create(host));
        rootCommand.AddCommand(RunCommand.Create(host));

        var modelsCommand = new Command("models", "Manage local models");
        modelsCommand.AddCommand(ModelsListCommand.Create(host));
        modelsCommand.AddCommand(ModelsImportCommand.Create(host));
        modelsCommand.AddCommand(ModelsDownloadCommand.Create(host));
        modelsCommand.AddCommand(ModelsDeleteCommand.Create(host));
        rootCommand.AddCommand(modelsCommand);

        var conversationsCommand = new Command("conversations", "Manage conversations");
        // "convs" works as a shorter name for the same command group.
        conversationsCommand.AddAlias("convs");
        conversationsCommand.AddCommand(ConversationsListCommand.Create(host));
        conversationsCommand.AddCommand(ConversationsShowCommand.Create(host));
        conversationsCommand.AddCommand(ConversationsDeleteCommand.Create(host));
        rootCommand.AddCommand(conversationsCommand);

        var settingsCommand = new Command("settings", "View and update settings");
        settingsCommand.AddCommand(SettingsShowCommand.Create(host));
        settingsCommand.AddCommand(SettingsSetCommand.Create(host));
        rootCommand.AddCommand(settingsCommand);

        // Parses args, runs the matching handler, and returns its exit code.
        var exitCode = await rootCommand.InvokeAsync(args);

        (host.Services.GetService<IInferenceService>() as IDisposable)?.Dispose();
        // Flushing before returning keeps buffered log entries from being lost at exit.
        await Log.CloseAndFlushAsync();
        // A read-only refusal recorded by CliAccess takes priority over the handler's result.
        return CliAccess.ExitCode ?? exitCode;
    }
}
