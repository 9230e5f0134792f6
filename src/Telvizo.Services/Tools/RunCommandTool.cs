/*
 * Runs the command string through cmd.exe /c in the given working directory and returns what it
 * printed. Standard output and standard error are read line by line, asynchronously, into two
 * buffers while the process runs. The wait is bounded by a token that is linked to the caller's
 * token and cancelled after 30 seconds. On a normal exit the buffers are joined under [stdout] and
 * [stderr] headings with the exit code appended, and only exit code 0 counts as success. A missing
 * argument or a failure to start comes back as a failed result, not as an exception.
 */
using System.Diagnostics;
using System.Text;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

/// <summary>
/// Tool that executes shell commands in the working directory with a 30-second timeout.
/// </summary>
public class RunCommandTool : ITool
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public string Name => "run_command";

    public ToolDefinition Definition => new()
    {
        Name = Name,
        Description = "Execute a shell command in the working directory. Returns stdout and stderr. Commands have a 30-second timeout.",
        Parameters =
        [
            new ToolParameter
            {
                Name = "command",
                Type = "string",
                Description = "The shell command to execute",
                Required = true
            }
        ]
    };

    public async Task<ToolResult> ExecuteAsync(
        Dictionary<string, string> arguments,
        string workingDirectory,
        CancellationToken ct = default)
    {
        // A missing key and a blank value both return a failed result without starting any
        // process.
        if (!arguments.TryGetValue("command", out var command) || string.IsNullOrWhiteSpace(command))
        {
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = "Missing required parameter: command"
            };
        }

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c {command}",
                WorkingDirectory = workingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            // Handlers are attached before Start, and reading begins right after it. A null Data
            // marks the end of a stream and is skipped, so no empty line is added for it.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

            process.Start();
            // Reading both pipes asynchronously keeps the process from blocking on a full pipe
            // buffer while WaitForExitAsync is waiting.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Create a combined cancellation token with timeout
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(Timeout);

            try
            {
                await process.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the caller also lands here, so it is also reported as a
                // 30-second timeout. The whole process tree is killed because cmd.exe may have
                // started child processes, and errors from Kill, such as the process having
                // already exited, are ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                return new ToolResult
                {
                    ToolName = Name,
                    Success = false,
                    ErrorMessage = "Command timed out after 30 seconds"
                };
            }

            var output = new StringBuilder();
            if (stdout.Length > 0)
            {
                output.AppendLine("[stdout]");
                output.Append(stdout);
            }
            if (stderr.Length > 0)
            {
                output.AppendLine("[stderr]");
                output.Append(stderr);
            }

            var exitCode = process.ExitCode;
            // Example: a command that prints one error line and exits with 1 gives a [stderr]
            // block, a blank line and [Exit code: 1], with Success false and ErrorMessage set.
            // Exit code 0 leaves ErrorMessage null.
            output.AppendLine($"\n[Exit code: {exitCode}]");

            return new ToolResult
            {
                ToolName = Name,
                Success = exitCode == 0,
                Output = output.ToString(),
                ErrorMessage = exitCode != 0 ? $"Command exited with code {exitCode}" : null
            };
        }
        catch (Exception ex)
        {
            return new ToolResult
            {
                ToolName = Name,
                Success = false,
                ErrorMessage = $"Error running command: {ex.Message}"
            };
        }
    }
}
