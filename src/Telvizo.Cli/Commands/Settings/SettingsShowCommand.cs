/*
 * Builds `settings show`, which reads `UserSettingsService.Current` and prints its values as a
 * two-column key/value table without changing anything.
 */
using System.CommandLine;
using Telvizo.Cli.Helpers;
using Telvizo.Services.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Telvizo.Cli.Commands.Settings;

public static class SettingsShowCommand
{
    public static Command Create(IHost host)
    {
        var command = new Command("show", "Display current settings");
        command.SetHandler(() =>
        {
            var settingsService = host.Services.GetRequiredService<UserSettingsService>();
            var settings = settingsService.Current;

            ConsoleFormat.WriteHeader("Settings:\n");

            string[] headers = ["Key", "Value"];
            // A null or empty `DisplayName` shows "(not set)". `ShowWelcomeOnStartup` prints as
            // "True" or "False" and is not among the keys that `settings set` accepts.
            List<string[]> rows =
            [
                ["DisplayName", string.IsNullOrEmpty(settings.DisplayName) ? "(not set)" : settings.DisplayName],
                ["ModelsPath", settings.ModelsPath],
                ["ImagesPath", settings.ImagesPath],
                ["VideosPath", settings.VideosPath],
                ["ShowWelcomeOnStartup", settings.ShowWelcomeOnStartup.ToString()],
            ];

            ConsoleFormat.WriteTable(headers, rows);
        });
        return command;
    }
}
