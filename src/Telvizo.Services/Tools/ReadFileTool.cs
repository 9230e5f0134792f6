/*
 * Returns the text of one file under the working directory, capped at 50,000 characters with a
 * note giving the full length; missing arguments, paths outside the directory, absent files and
 * read errors each come back as a failed ToolResult.
 */
using System.IO;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

public class ReadFileTool : ITool
{
    public string Name => "read_file";

    public ToolDefinition Definition => new()
    {
        Name = Name,
        Description = "Read the contents of a file. Returns the file text content. Use this to examine source code, config files, or any text file.",
        Parameters =
        [
            new ToolParameter { Name = "path", Type = "string", Description = "Relative path to the file from the working directory", Required = true }
        ]
    };

    /// <summary>
    /// Counted in UTF-16 chars of the decoded text, not bytes.
    /// </summary>
    private const int MaxChars = 50_000;

    public Task<ToolResult> ExecuteAsync(Dictionary<string, string> arguments, string workingDirectory, CancellationToken ct = default)
    {
        if (!arguments.TryGetValue("path", out var path) || string.IsNullOrWhiteSpace(path))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Missing required parameter: path" });

        var fullPath = Path.GetFullPath(Path.Combine(workingDirectory, path));
        if (!IsInsideDirectory(fullPath, workingDirectory))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Access denied: path is outside working directory" });

        if (!File.Exists(fullPath))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"File not found: {path}" });

        try
        {
            // The whole file is decoded into memory before the cap is applied, so the limit bounds
            // the output, not the read.
            var content = File.ReadAllText(fullPath);
            if (content.Length > MaxChars)
            {
                // Example: an 80,000-char file returns its first 50,000 chars followed by
                // "[Truncated: file is 80000 chars, showing first 50000]".
                content = content[..MaxChars] + $"\n\n[Truncated: file is {content.Length} chars, showing first {MaxChars}]";
            }
            return Task.FromResult(new ToolResult { ToolName = Name, Success = true, Output = content });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"Error reading file: {ex.Message}" });
        }
    }

    /// <summary>
    /// Resolved path plus a separator must start with the root plus a separator, ignoring case: the
    /// working directory itself passes, a sibling sharing its prefix does not.
    /// </summary>
    private static bool IsInsideDirectory(string fullPath, string directory)
    {
        var root = Path.GetFullPath(directory);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        return (fullPath + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
