using System.Windows;
using ThemeMode = Telvizo.Core.Enums.ThemeMode;

namespace Telvizo.UI.Themes;

/// <summary>
/// Swaps the application's Dark or Light brush dictionary; views that take their colours through
/// DynamicResource follow at once.
/// </summary>
public static class ThemeManager
{
    private const string ThemeFolder = "/Telvizo.UI;component/Themes/";

    public static void ApplyTheme(ThemeMode mode)
    {
        if (Application.Current is not { } app)
            return;

        var dictionaries = app.Resources.MergedDictionaries;
        var old = dictionaries.FirstOrDefault(d =>
            d.Source?.OriginalString.Contains(ThemeFolder, StringComparison.OrdinalIgnoreCase) == true);
        if (old is not null)
            dictionaries.Remove(old);

        dictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,{ThemeFolder}{mode}.xaml", UriKind.Absolute)
        });
    }
}
