/*
 * Searches files under the working directory, or under a subfolder of it, for lines that contain a
 * pattern, ignoring case. Each hit is reported as a file heading plus the numbered line. The
 * requested folder is resolved to a full path and refused unless it is the working directory or
 * lies beneath it. Files come from an iterative depth-first walk that skips listed folder names.
 * Matching stops at 50 hits, and files or folders that can't be read are passed over without
 * notice. All file access is synchronous, and the result is returned as an already completed task.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

/// <summary>
/// Tool that searches for text patterns in files within the working directory.
/// </summary>
public class SearchCodeTool : ITool
{
    /// <summary>
    /// This counts matching lines across all files, not files, and the 50th hit ends the search
    /// with a note.
    /// </summary>
    private const int MaxResults = 50;

    /// <summary>
    /// Each entry is compared with a folder's own name, ignoring case, at any depth. Only folders
    /// are skipped; files that happen to carry these names are still searched.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "bin", "obj", ".vs", ".idea", "__pycache__", ".venv", "venv"
    };

    public string Name => "search_code";

    public ToolDefinition Definition => new()
    {
        Name = Name,
        Description = "Search for a text pattern in files within the working directory. Returns matching file paths and line snippets with line numbers.",
        Parameters =
        [
            new ToolParameter
            {
                Name = "pattern",
                Type = "string",
                Description = "The text pattern to search for (case-insensitive)",
                Required = true
            },
            new ToolParameter
            {
                Name = "path",
                Type = "string",
                Description = "Subdirectory to search in (defaults to '.' for working directory)",
                Required = false
            }
        ]
    };

    public Task<ToolResult> ExecuteAsync(
        Dictionary<string, string> arguments,
        string workingDirectory,
        CancellationToken ct = default)
    {
        if (!arguments.TryGetValue("pattern", out var pattern) || string.IsNullOrWhiteSpace(pattern))
        {
            return Task.FromResult(new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = "Missing required parameter: pattern"
            });
        }

        arguments.TryGetValue("path", out var relPath);
        if (string.IsNullOrWhiteSpace(relPath))
            relPath = ".";

        // Combine lets an absolute path replace the working directory completely, and GetFullPath
        // folds away any '..' segments. The check below therefore compares against the real target
        // folder.
        var searchRoot = Path.GetFullPath(Path.Combine(workingDirectory, relPath));

        var rootPath = Path.GetFullPath(workingDirectory);
        // The trailing separator stops a sibling such as C:\proj2 from passing as a folder under
        // C:\proj. The Equals test admits the root itself, and both tests ignore case.
        var rootPrefix = Path.EndsInDirectorySeparator(rootPath) ? rootPath : rootPath + Path.DirectorySeparatorChar;
        if (!searchRoot.Equals(rootPath, StringComparison.OrdinalIgnoreCase)
            && !searchRoot.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = "Access denied: path is outside working directory"
            });
        }

        if (!Directory.Exists(searchRoot))
        {
            return Task.FromResult(new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = $"Directory not found: {relPath}"
            });
        }

        try
        {
            var results = new System.Text.StringBuilder();
            var matchCount = 0;

            foreach (var file in EnumerateFiles(searchRoot))
            {
                // Cancellation is checked once per file, so the current file is finished before
                // the loop stops. A cancelled search still returns whatever it found, as a
                // success.
                if (ct.IsCancellationRequested) break;

                try
                {
                    // Each file is read whole into memory, and any file that can be read, binary
                    // or not, is decoded as text and scanned like the others.
                    var lines = File.ReadAllLines(file);
                    // Paths are reported relative to the working directory, not to the search
                    // root. For example, a match found with path set to src is shown as
                    // src/app.cs.
                    var relFile = Path.GetRelativePath(workingDirectory, file);
                    var fileHasMatch = false;

                    for (var i = 0; i < lines.Length; i++)
                    {
                        if (lines[i].Contains(pattern, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!fileHasMatch)
                            {
                                results.AppendLine($"--- {relFile} ---");
                                fileHasMatch = true;
                            }

                            // Line numbers start at 1, and trailing whitespace is trimmed from the
                            // line that is shown.
                            results.AppendLine($"  {i + 1}: {lines[i].TrimEnd()}");
                            matchCount++;

                            // Returning from inside the loop skips the 'Found N matches' header,
                            // which is added below only when the search runs to completion.
                            if (matchCount >= MaxResults)
                            {
                                results.AppendLine($"\n[Stopped: reached {MaxResults} matches]");
                                return Task.FromResult(new ToolResult
                                {
                                    ToolName = Name,
                                    Success = true,
                                    Output = results.ToString()
                                });
                            }
                        }
                    }
                }
                catch
                {
                    // Skip unreadable files
                }
            }

            if (matchCount == 0)
            {
                return Task.FromResult(new ToolResult
                {
                    ToolName = Name,
                    Success = true,
                    Output = $"No matches found for '{pattern}'"
                });
            }

            // The header is inserted at the front once the count is known, for example 'Found 3
            // matches:' followed by a blank line.
            results.Insert(0, $"Found {matchCount} matches:\n\n");

            return Task.FromResult(new ToolResult
            {
                ToolName = Name,
                Success = true,
                Output = results.ToString()
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = $"Error searching: {ex.Message}"
            });
        }
    }

    private static IEnumerable<string> EnumerateFiles(string directory)
    {
        // Uses a stack instead of recursion. Each folder's files are yielded before its subfolders
        // are pushed, and the last subfolder pushed is the next one visited.
        var dirs = new Stack<string>();
        dirs.Push(directory);

        while (dirs.Count > 0)
        {
            var dir = dirs.Pop();

            string[] files;
            try
            {
                files = Directory.GetFiles(dir);
            }
            catch
            {
                // A folder whose files can't be listed is skipped together with all of its
                // subfolders.
                continue;
            }

            foreach (var f in files)
                yield return f;

            try
            {
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    var name = Path.GetFileName(sub);
                    if (!SkipDirs.Contains(name))
                        dirs.Push(sub);
                }
            }
            catch
            {
                // Skip inaccessible dirs
            }
        }
    }
}
