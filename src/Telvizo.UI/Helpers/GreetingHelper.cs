namespace Telvizo.UI.Helpers;

/// <summary>
/// Builds the greeting shown above an empty chat from the time of day and the user's name.
/// </summary>
public static class GreetingHelper
{
    /// <summary>
    /// An empty display name gives the greeting alone, for example "Good evening".
    /// </summary>
    public static string GetGreeting(string displayName)
    {
        var hour = DateTime.Now.Hour;
        var greeting = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
        return string.IsNullOrWhiteSpace(displayName) ? greeting : $"{greeting}, {displayName.Trim()}";
    }
}
