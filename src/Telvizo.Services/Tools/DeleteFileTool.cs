/*
 * Deletes one file given by a relative path once the argument is present, the resolved path lies
 * under the working directory and a file exists there; each outcome, I/O errors included, comes
 * back as a ToolResult.
 */
using System.IO;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

public class DeleteFileTool : ITool
{
    public string Name => "delete_file";

    public ToolDefinition Definition => new()
    {
        Name = Name,
        Description = "Delete a file from the working directory.",
        Parameters =
        [
            new ToolParameter { Name = "path", Type = "string", Description = "Relative path to the file to delete", Required = true }
        ]
    };

    public Task<ToolResult> ExecuteAsync(Dictionary<string, string> arguments, string workingDirectory, CancellationToken ct = default)
    {
        if (!arguments.TryGetValue("path", out var path) || string.IsNullOrWhiteSpace(path))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Missing required parameter: path" });

        // GetFullPath resolves "." and ".." before the containment check; an absolute argument
        // replaces the working directory in Combine and is judged the same way.
        var fullPath = Path.GetFullPath(Path.Combine(workingDirectory, path));
        if (!IsInsideDirectory(fullPath, workingDirectory))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Access denied: path is outside working directory" });

        // File.Exists is false for a directory, so a directory path is reported as not found.
        if (!File.Exists(fullPath))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"File not found: {path}" });

        try
        {
            File.Delete(fullPath);
            return Task.FromResult(new ToolResult { ToolName = Name, Success = true, Output = $"Deleted {path}" });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"Error deleting file: {ex.Message}" });
        }
    }

    /// <summary>
    /// Example: root "/home/u/proj" gets a trailing separator, so "/home/u/proj2/a.txt" fails the
    /// prefix test; appending a separator to fullPath lets the root itself pass.
    /// </summary>
    private static bool IsInsideDirectory(string fullPath, string directory)
    {
        var root = Path.GetFullPath(directory);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        return (fullPath + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
}
