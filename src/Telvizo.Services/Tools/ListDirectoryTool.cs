/*
 * Lists one directory level under the working directory as text: a header with the path and
 * counts, then subdirectories and then files, each group sorted by name, with file sizes in
 * readable units. The path defaults to the working directory and must resolve inside it.
 */
using System.IO;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

public class ListDirectoryTool : ITool
{
    public string Name => "list_directory";

    public ToolDefinition Definition => new()
    {
        Name = Name,
        Description = "List the contents of a directory, showing files and subdirectories with their sizes.",
        Parameters =
        [
            new ToolParameter { Name = "path", Type = "string", Description = "Relative path to the directory (defaults to '.' for working directory)", Required = false }
        ]
    };

    public Task<ToolResult> ExecuteAsync(Dictionary<string, string> arguments, string workingDirectory, CancellationToken ct = default)
    {
        // A missing key leaves path null, so absent, empty and blank values all fall back to ".".
        arguments.TryGetValue("path", out var path);
        if (string.IsNullOrWhiteSpace(path))
            path = ".";

        var fullPath = Path.GetFullPath(Path.Combine(workingDirectory, path));
        if (!IsInsideDirectory(fullPath, workingDirectory))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Access denied: path is outside working directory" });

        if (!Directory.Exists(fullPath))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"Directory not found: {path}" });

        try
        {
            var sb = new System.Text.StringBuilder();
            var dirInfo = new DirectoryInfo(fullPath);

            // Arrays are built first so the header can show both counts.
            var dirs = dirInfo.GetDirectories().OrderBy(d => d.Name).ToArray();
            var files = dirInfo.GetFiles().OrderBy(f => f.Name).ToArray();

            // The header echoes the path as given, not the resolved full path.
            sb.AppendLine($"Directory: {path}");
            sb.AppendLine($"  {dirs.Length} directories, {files.Length} files");
            sb.AppendLine();

            foreach (var d in dirs)
                sb.AppendLine($"  [DIR]  {d.Name}/");

            foreach (var f in files)
                sb.AppendLine($"  [FILE] {f.Name}  ({FormatSize(f.Length)})");

            return Task.FromResult(new ToolResult { ToolName = Name, Success = true, Output = sb.ToString() });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"Error listing directory: {ex.Message}" });
        }
    }

    /// <summary>
    /// The root gets a trailing separator so a sibling like "proj2" is not treated as inside
    /// "proj"; fullPath gets one too so the working directory itself passes.
    /// </summary>
    private static bool IsInsideDirectory(string fullPath, string directory)
    {
        var root = Path.GetFullPath(directory);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        return (fullPath + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Thresholds are binary: 512 gives "512 B", 1536 gives "1.5 KB", 3145728 gives "3.0 MB";
    /// anything from 1 MB up stays in MB, however large.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes / (1024.0 * 1024.0):F1} MB"
        };
    }
}
