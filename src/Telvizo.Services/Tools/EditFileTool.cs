/*
 * Replaces the first exact occurrence of a text in a file under the working directory: it checks
 * the three arguments, resolves and confines the path, reads the whole file, splices in the new
 * text at the first ordinal match and writes it all back; errors return as a ToolResult.
 */
using System.IO;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

public class EditFileTool : ITool
{
    public string Name => "edit_file";

    public ToolDefinition Definition => new()
    {
        Name = Name,
        Description = "Make a targeted edit to a file by replacing a specific text string with new text. Use read_file first to see the current contents, then specify the exact text to find and replace. Only the first occurrence is replaced.",
        Parameters =
        [
            new ToolParameter { Name = "path", Type = "string", Description = "Relative path to the file from the working directory", Required = true },
            new ToolParameter { Name = "old_text", Type = "string", Description = "The exact text to find in the file (must match exactly, including whitespace)", Required = true },
            new ToolParameter { Name = "new_text", Type = "string", Description = "The replacement text", Required = true }
        ]
    };

    public async Task<ToolResult> ExecuteAsync(Dictionary<string, string> arguments, string workingDirectory, CancellationToken ct = default)
    {
        if (!arguments.TryGetValue("path", out var path) || string.IsNullOrWhiteSpace(path))
            return new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Missing required parameter: path" };

        // old_text must be non-empty but may be only whitespace; an empty search string would
        // match at position 0 and insert text at the start of the file.
        if (!arguments.TryGetValue("old_text", out var oldText) || string.IsNullOrEmpty(oldText))
            return new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Missing required parameter: old_text" };

        // new_text may be empty, which deletes the matched text.
        if (!arguments.TryGetValue("new_text", out var newText))
            return new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Missing required parameter: new_text" };

        var fullPath = Path.GetFullPath(Path.Combine(workingDirectory, path));
        if (!IsInsideDirectory(fullPath, workingDirectory))
            return new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Access denied: path is outside working directory" };

        if (!File.Exists(fullPath))
            return new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"File not found: {path}" };

        try
        {
            var content = await File.ReadAllTextAsync(fullPath, ct);

            // Ordinal comparison matches character by character with no culture or case folding,
            // so whitespace and line endings must match exactly.
            var index = content.IndexOf(oldText, StringComparison.Ordinal);
            if (index < 0)
                return new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"old_text not found in file. Make sure it matches exactly, including whitespace and line breaks." };

            // Example: content "abcabc", old_text "bc", new_text "X" gives index 1, so "a" + "X" +
            // "abc" = "aXabc"; later occurrences stay unchanged.
            var newContent = content[..index] + newText + content[(index + oldText.Length)..];
            await File.WriteAllTextAsync(fullPath, newContent, ct);

            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Output = $"Replaced text in {path} (matched at position {index})"
            };
        }
        catch (Exception ex)
        {
            return new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"Error editing file: {ex.Message}" };
        }
    }

    /// <summary>
    /// A trailing separator on the root stops a sibling such as "proj2" from passing as inside
    /// "proj"; the separator added to fullPath lets the root itself match.
    /// </summary>
    private static bool IsInsideDirectory(string fullPath, string directory)
    {
        var root = Path.GetFullPath(directory);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        return (fullPath + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
