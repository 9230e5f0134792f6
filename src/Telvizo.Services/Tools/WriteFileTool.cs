/*
 * Writes a string argument to a file under the working directory, replacing any existing content
 * and creating missing parent folders. The path argument is resolved against the working directory
 * and refused unless the result is the root itself or lies beneath it. Validation failures and I/O
 * exceptions are returned as failed ToolResults. On success the result reports how many characters
 * were written.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

/// <summary>
/// Tool that writes content to a file, creating it if it doesn't exist.
/// </summary>
public class WriteFileTool : ITool
{
    public string Name => "write_file";

    public ToolDefinition Definition => new()
    {
        Name = Name,
        Description = "Write content to a file. Creates the file if it doesn't exist, or overwrites it if it does. Also creates parent directories if needed.",
        Parameters =
        [
            new ToolParameter
            {
                Name = "path",
                Type = "string",
                Description = "Relative path to the file from the working directory",
                Required = true
            },
            new ToolParameter
            {
                Name = "content",
                Type = "string",
                Description = "The content to write to the file",
                Required = true
            }
        ]
    };

    public async Task<ToolResult> ExecuteAsync(
        Dictionary<string, string> arguments,
        string workingDirectory,
        CancellationToken ct = default)
    {
        // A blank path is rejected, but content is only checked for presence, so an empty string
        // writes an empty file.
        if (!arguments.TryGetValue("path", out var relPath) || string.IsNullOrWhiteSpace(relPath))
        {
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = "Missing required parameter: path"
            };
        }

        if (!arguments.TryGetValue("content", out var content))
        {
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = "Missing required parameter: content"
            };
        }

        // An absolute path or '..' segments are resolved first. For example, '../x.txt' from
        // C:\proj becomes C:\x.txt and fails the check below.
        var fullPath = Path.GetFullPath(Path.Combine(workingDirectory, relPath));

        var rootPath = Path.GetFullPath(workingDirectory);
        // Without the added separator, C:\proj-old would start with C:\proj and pass. Both
        // comparisons ignore case.
        var rootPrefix = Path.EndsInDirectorySeparator(rootPath) ? rootPath : rootPath + Path.DirectorySeparatorChar;
        if (!fullPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = $"Access denied: path is outside working directory"
            };
        }

        try
        {
            // Create parent directories if needed
            var dir = Path.GetDirectoryName(fullPath);
            // GetDirectoryName returns null for a root path. CreateDirectory does nothing when the
            // folder already exists.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The cancellation token is passed on to the write. The count in the message is in
            // characters, not in bytes written.
            await File.WriteAllTextAsync(fullPath, content, ct);
            return new ToolResult
            {
                ToolName = Name,
                Success = true,
                Output = $"Successfully wrote {content.Length} chars to {relPath}"
            };
        }
        catch (Exception ex)
        {
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = $"Error writing file: {ex.Message}"
            };
        }
    }
}
