/*
 * Starts the desktop app. It creates the per-user Telvizo data folder, sets up a daily rolling
 * Serilog file log and routes native inference log messages into it. It then loads user settings,
 * builds and starts the generic host, and prepares the database before showing the main window.
 * Database creation, schema migration and the max-context back-fill run in one DI scope, in that
 * order. Access state is loaded before the main window appears, and its background checks start
 * only after the window is shown. Any failure inside the try block is logged as fatal, shown in a
 * message box and ends the app with exit code 1. On exit the host is stopped and disposed and the
 * log is flushed.
 */
using System.Windows;
using Telvizo.Services.Inference;
using Telvizo.Services.Settings;
using Telvizo.Infrastructure.Data;
using Telvizo.App.Startup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using StableDiffusion.NET;
using Serilog;

namespace Telvizo.App;

public partial class App : Application
{
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvizo");
        Directory.CreateDirectory(appDataPath);

        // Log files go under a logs subfolder with the date appended to the telvizo- prefix; at
        // most 7 are kept and each is capped at 1 GiB.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(appDataPath, "logs", "telvizo-.log"),
                          rollingInterval: RollingInterval.Day,
                          retainedFileCountLimit: 7,
                          fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
                          outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // Native levels map onto Serilog levels; anything not Error, Warning or Debug becomes
        // Verbose, which the Information minimum drops.
        NativeLlamaLog.Initialize((level, message) =>
        {
            switch (level)
            {
                case NativeLogLevel.Error: Log.Error("llama.cpp: {Message}", message); break;
                case NativeLogLevel.Warning: Log.Warning("llama.cpp: {Message}", message); break;
                case NativeLogLevel.Debug: Log.Debug("llama.cpp: {Message}", message); break;
                default:                   Log.Verbose("llama.cpp: {Message}", message); break;
            }
        });

        try
        {
            var settingsService = new UserSettingsService(appDataPath);
            // Settings are loaded before the host is built because service registration takes both
            // the loaded settings and the service as inputs.
            var userSettings = await settingsService.LoadAsync();

            _host = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureServices((context, services) =>
                {
                    ServiceRegistration.ConfigureServices(services, appDataPath, userSettings, settingsService);
                })
                .Build();

            await _host.StartAsync();
            StableDiffusionCpp.InitializeEvents();

            // The database services are resolved from a temporary scope, which is disposed once
            // these preparation steps finish and before the main window is resolved.
            using (var scope = _host.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<TelvizoDbContext>();
                // EnsureCreatedAsync builds the schema only when the database does not exist yet
                // and leaves an existing database unchanged. That is why the migrator runs
                // afterwards to bring older schemas up to date.
                await db.Database.EnsureCreatedAsync();

                var migrator = scope.ServiceProvider.GetRequiredService<DbMigrator>();
                await migrator.EnsureSchemaUpToDateAsync();

                // Back-fill MaxContextSize for any existing
                // installs that pre-date this column, so the list shows real values immediately.
                var modelMgr = scope.ServiceProvider.GetRequiredService<Telvizo.Core.Interfaces.IModelManager>();
                await modelMgr.BackfillMaxContextSizeAsync();
            }

            var access = _host.Services.GetRequiredService<Telvizo.Services.Access.AccessService>();
            await access.LoadAsync();

            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            mainWindow.Show();

            access.StartBackgroundChecks();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Application startup failed");
            MessageBox.Show($"Failed to start: {ex.Message}", "Telvizo Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host != null)
        {
            // Hosted services get at most 5 seconds to stop before the host is disposed and the
            // log flushed. The wait is synchronous, since the process may end once OnExit returns.
            _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            _host.Dispose();
        }
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
