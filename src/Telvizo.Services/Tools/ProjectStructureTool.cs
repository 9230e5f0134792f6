/*
 * Renders a directory under the working directory as an indented tree of names. ExecuteAsync
 * parses path and depth, confines the path and writes a header, then BuildTree recurses
 * depth-first, directories before files at each level, sharing one counter by reference so the
 * entry cap covers the whole tree.
 */
using System.IO;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

public class ProjectStructureTool : ITool
{
    public string Name => "project_structure";

    public ToolDefinition Definition => new()
    {
        Name = Name,
        Description = "Show the project directory tree structure. Returns a hierarchical view of files and folders, useful for understanding how a project is organized.",
        Parameters =
        [
            new ToolParameter { Name = "path", Type = "string", Description = "Subdirectory to show (defaults to '.' for working directory)", Required = false },
            new ToolParameter { Name = "depth", Type = "string", Description = "Maximum depth to traverse (defaults to 4)", Required = false }
        ]
    };

    /// <summary>
    /// A depth of 4 shows entries down to four levels below the starting directory; MaxEntries
    /// counts directories and files together across all levels.
    /// </summary>
    private const int DefaultDepth = 4;
    private const int MaxEntries = 200;

    /// <summary>
    /// Matched case-insensitively against a directory's own name at every level, so a nested "bin"
    /// is hidden as well; files with these names still appear.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "bin", "obj", ".vs", ".idea",
        "__pycache__", ".venv", "venv", ".next", "dist", "build",
        ".cache", "coverage"
    };

    public Task<ToolResult> ExecuteAsync(Dictionary<string, string> arguments, string workingDirectory, CancellationToken ct = default)
    {
        arguments.TryGetValue("path", out var subPath);
        if (string.IsNullOrWhiteSpace(subPath))
            subPath = ".";

        arguments.TryGetValue("depth", out var depthStr);
        // Examples: "2" gives 2, "12" is capped at 8, and "0", "-3", "abc" or a missing value give
        // 4.
        var maxDepth = int.TryParse(depthStr, out var parsed) && parsed > 0
            ? Math.Min(parsed, 8)
            : DefaultDepth;

        var fullPath = Path.GetFullPath(Path.Combine(workingDirectory, subPath));
        if (!IsInsideDirectory(fullPath, workingDirectory))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = "Access denied: path is outside working directory" });

        if (!Directory.Exists(fullPath))
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"Directory not found: {subPath}" });

        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(subPath == "." ? Path.GetFileName(fullPath) + "/" : subPath + "/");
            var entryCount = 0;

            BuildTree(sb, fullPath, "", maxDepth, 0, ref entryCount);

            // Reaching the cap is the only signal of truncation, so the note also appears when the
            // tree holds exactly 200 entries.
            if (entryCount >= MaxEntries)
                sb.AppendLine($"\n[Truncated: showing first {MaxEntries} entries]");

            return Task.FromResult(new ToolResult { ToolName = Name, Success = true, Output = sb.ToString() });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { ToolName = Name, Success = false, ErrorMessage = $"Error reading project structure: {ex.Message}" });
        }
    }

    private static bool IsInsideDirectory(string fullPath, string directory)
    {
        var root = Path.GetFullPath(directory);
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        return (fullPath + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Depth trace: with maxDepth 1, the call at depth 0 prints the starting directory's children
    /// and each recursive call at depth 1 returns at once, so no grandchildren appear.
    /// </summary>
    private static void BuildTree(System.Text.StringBuilder sb, string dirPath, string indent, int maxDepth, int currentDepth, ref int entryCount)
    {
        if (currentDepth >= maxDepth || entryCount >= MaxEntries) return;

        DirectoryInfo[] dirs;
        FileInfo[] files;
        try
        {
            var dirInfo = new DirectoryInfo(dirPath);
            dirs = dirInfo.GetDirectories().Where(d => !SkipDirs.Contains(d.Name)).OrderBy(d => d.Name).ToArray();
            files = dirInfo.GetFiles().OrderBy(f => f.Name).ToArray();
        }
        catch { return; }

        var allEntries = new List<(string name, bool isDir)>();
        foreach (var d in dirs) allEntries.Add((d.Name, true));
        foreach (var f in files) allEntries.Add((f.Name, false));

        // The loop re-checks the shared counter so a cap reached deep inside a subtree also stops
        // the siblings at every enclosing level.
        for (int i = 0; i < allEntries.Count && entryCount < MaxEntries; i++)
        {
            var (name, isDir) = allEntries[i];
            var isLast = i == allEntries.Count - 1;
            var connector = isLast ? "└── " : "├── ";
            // Children of the last entry get blank padding, others a vertical bar, so the guide
            // line stops beneath the final sibling.
            var childIndent = indent + (isLast ? "    " : "│   ");

            if (isDir)
            {
                sb.AppendLine($"{indent}{connector}{name}/");
                entryCount++;
                BuildTree(sb, Path.Combine(dirPath, name), childIndent, maxDepth, currentDepth + 1, ref entryCount);
            }
            else
            {
                sb.AppendLine($"{indent}{connector}{name}");
                entryCount++;
            }
        }
    }
}
