/*
 * Resolves a user's query to one LocalModel by trying looser and looser matches. It returns the
 * first unique hit, or prints an error or warning and returns null. The order is exact alias,
 * exact name, unique ID prefix, then unique substring of name or alias. An exact match wins even
 * if other models also contain the query. When nothing is unique, substring ambiguity is reported
 * before ID-prefix ambiguity.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Cli.Helpers;

public static class ModelResolver
{
    public static async Task<LocalModel?> ResolveAsync(IModelManager modelManager, string query, CancellationToken ct = default)
    {
        var models = await modelManager.GetModelsAsync(ct);
        if (models.Count == 0)
        {
            // An empty catalogue returns null before any matching is tried.
            ConsoleFormat.WriteError("No models found. Import one with: telvizo models import <path>");
            return null;
        }

        // 1. Alias (exact, case-insensitive)
        var match = models.FirstOrDefault(m =>
            !string.IsNullOrEmpty(m.Alias) &&
            m.Alias.Equals(query, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return match;

        // 2. Name (exact, case-insensitive)
        match = models.FirstOrDefault(m =>
            m.Name.Equals(query, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return match;

        // 3. GUID prefix (case-insensitive)
        var guidMatches = models.Where(m =>
            m.Id.ToString().StartsWith(query, StringComparison.OrdinalIgnoreCase)).ToList();
        // Several IDs sharing the prefix do not stop resolution here; the substring step still
        // runs. An empty query is a prefix of every ID, so a catalogue of one model resolves to
        // it.
        if (guidMatches.Count == 1)
            return guidMatches[0];

        // 4. Name or alias contains (case-insensitive)
        var nameMatches = models.Where(m =>
            m.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (m.Alias != null && m.Alias.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        if (nameMatches.Count == 1)
            return nameMatches[0];

        // Multiple matches — show helpful error
        if (nameMatches.Count > 1)
        {
            ConsoleFormat.WriteWarning($"Ambiguous model name '{query}'. Did you mean:");
            foreach (var m in nameMatches)
                Console.WriteLine($"  - {m.DisplayName}  ({m.Id.ToString()[..8]})");
            return null;
        }

        // Reached only when no substring match exists.
        if (guidMatches.Count > 1)
        {
            ConsoleFormat.WriteWarning($"Ambiguous ID prefix '{query}'. Did you mean:");
            foreach (var m in guidMatches)
                Console.WriteLine($"  - {m.DisplayName}  ({m.Id.ToString()[..8]})");
            return null;
        }

        ConsoleFormat.WriteError($"No model matching '{query}' found.");
        return null;
    }
}
