/*
 * Builds `settings set`, which updates one user setting and saves it. The key must be in a fixed,
 * case-insensitive set. Anything else prints the valid keys and returns without saving. The
 * matching property of `UserSettingsService.Current` is changed in place, then `SaveAsync`
 * persists that object. Path keys are stored as absolute paths, while `DisplayName` is stored as
 * typed.
 */
using System.CommandLine;
using Telvizo.Cli.Helpers;
using Telvizo.Services.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Telvizo.Cli.Commands.Settings;

public static class SettingsSetCommand
{
    /// <summary>
    /// Case-insensitive, so "modelspath" passes. The switch below lowercases the key to match its
    /// labels.
    /// </summary>
    private static readonly HashSet<string> ValidKeys =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "DisplayName",
            "ModelsPath",
            "ImagesPath",
            "VideosPath",
        };

    public static Command Create(IHost host)
    {
        var keyArg = new Argument<string>("key", "Setting key (DisplayName, ModelsPath, ImagesPath, VideosPath)");
        var valueArg = new Argument<string>("value", "New value");

        var command = new Command("set", "Update a setting")
        {
            keyArg,
            valueArg,
        };

        command.SetHandler(async (key, value) =>
        {
            if (!ValidKeys.Contains(key))
            {
                ConsoleFormat.WriteError($"Unknown setting: '{key}'");
                ConsoleFormat.WriteDimLine($"Valid keys: {string.Join(", ", ValidKeys)}");
                return;
            }

            var settingsService = host.Services.GetRequiredService<UserSettingsService>();
            // This is the service's current object, changed directly before saving.
            var settings = settingsService.Current;

            // Every key that passes `ValidKeys` has a case here, so no default is needed.
            switch (key.ToLowerInvariant())
            {
                case "displayname":
                    settings.DisplayName = value;
                    break;
                case "modelspath":
                    // A relative value resolves against the current directory. The directory is
                    // neither checked nor created.
                    settings.ModelsPath = Path.GetFullPath(value);
                    break;
                case "imagespath":
                    settings.ImagesPath = Path.GetFullPath(value);
                    break;
                case "videospath":
                    settings.VideosPath = Path.GetFullPath(value);
                    break;
            }

            await settingsService.SaveAsync(settings);
            // Echoes the value as typed, not the absolute path that was stored.
            ConsoleFormat.WriteSuccess($"Updated {key} = {value}");
        }, keyArg, valueArg);

        return command;
    }
}
