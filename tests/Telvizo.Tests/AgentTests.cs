/*
 * Runs the code and run commands end to end through Harness.Run, with arguments and piped stdin.
 * Each prompt is tool-call markup that comes back as the model's answer. The tests then inspect
 * the working folder, the printed output and the stored conversations. It also unit-tests the
 * formats ToolCallParser accepts, EditFileTool's first-match replacement, every file tool's
 * refusal to leave the working folder, and the order in which ConsoleApprovalGate checks its
 * rules.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Telvizo.Cli.Approval;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Tools;
using Xunit;

namespace Telvizo.Tests;

/// <summary>
/// `telvizo code` and `telvizo run` against the echoing stand-in server: a prompt that is a tool
/// call comes back from the "model" as that tool call.
/// </summary>
public class AgentTests
{
    /// <summary>
    /// The args alternate name and value and are read two at a time, so they must come in pairs.
    /// For example, Call("read_file", "path", "a.txt") gives
    /// &lt;tool_call&gt;&lt;name&gt;read_file&lt;/name&gt;&lt;arguments&gt;&lt;path&gt;a.txt&lt;/path&gt;&lt;/arguments&gt;&lt;/tool_call&gt;.
    /// </summary>
    private static string Call(string tool, params string[] args) =>
        $"<tool_call><name>{tool}</name><arguments>"
        + string.Concat(args.Chunk(2).Select(a => $"<{a[0]}>{a[1]}</{a[0]}>")) + "</arguments></tool_call>";

    /// <summary>A new install with the remote model ECHO pointed at the stand-in, and a working folder.</summary>
    private static async Task<string> InstallAsync(Harness h, EchoServer server)
    {
        // The model is registered through a host that is disposed at the end of this block, before
        // any CLI run starts.
        using (var host = await h.BuildHostAsync())
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IModelManager>()
                .CreateRemoteModelAsync("ECHO", InferenceEngineKind.VLlm, server.Config, ModelPurpose.Chat);
        // a.txt holds the two lines that the command, edit and delete tests below rely on.
        var dir = Directory.CreateDirectory(Path.Combine(h.Root, "work")).FullName;
        File.WriteAllText(Path.Combine(dir, "a.txt"), "line one\nline two\n");
        return dir;
    }

    [Fact]
    public async Task Run_with_yes_writes_the_file_and_marks_the_model_used()
    {
        using var h = new Harness();
        using var server = new EchoServer();
        var dir = await InstallAsync(h, server);

        // --yes approves every tool call. "hi there" is 8 characters, which is the count the
        // success message reports.
        var run = h.Run(null, "run", "-m", "ECHO", "--yes", "-w", dir, Call("write_file", "path", "new.txt", "content", "hi there"));
        Assert.Equal(0, run.Code);
        Assert.Equal("hi there", File.ReadAllText(Path.Combine(dir, "new.txt")));
        Assert.Contains("Successfully wrote 8 chars to new.txt", run.Out);
        // Once the model has been used, the models list no longer shows it as never used.
        Assert.DoesNotContain("never", h.Run(null, "models", "list").Out);
    }

    [Fact]
    public async Task Run_json_with_yes_runs_the_command_through_cmd_and_prints_the_document()
    {
        using var h = new Harness();
        using var server = new EchoServer();
        var dir = await InstallAsync(h, server);

        // With -o json the whole output parses as one document holding ok and turns, where each
        // turn lists toolCalls with name and result. Here the result carries the file's text.
        var run = h.Run(null, "run", "-m", "ECHO", "-o", "json", "--yes", "-w", dir, Call("run_command", "command", "cat a.txt"));
        Assert.Equal(0, run.Code);
        var doc = JsonDocument.Parse(run.Out).RootElement;
        Assert.True(doc.GetProperty("ok").GetBoolean());
        var call = doc.GetProperty("turns")[0].GetProperty("toolCalls")[0];
        Assert.Equal("run_command", call.GetProperty("name").GetString());
        Assert.Contains("line two", call.GetProperty("result").GetString());
    }

    [Fact]
    public async Task Run_without_yes_and_without_a_terminal_denies_the_call()
    {
        using var h = new Harness();
        using var server = new EchoServer();
        var dir = await InstallAsync(h, server);

        // The input is null and --yes is absent, so the delete is declined, the file survives, and
        // the refusal is written to stderr.
        var run = h.Run(null, "run", "-m", "ECHO", "-w", dir, Call("delete_file", "path", "a.txt"));
        Assert.True(File.Exists(Path.Combine(dir, "a.txt")));
        Assert.Contains("User declined this tool call.", run.Err);
    }

    [Fact]
    public async Task Code_shows_the_diff_applies_on_yes_keeps_on_no_and_continues_the_stored_conversation()
    {
        using var h = new Harness();
        using var server = new EchoServer();
        var dir = await InstallAsync(h, server);
        var file = Path.Combine(dir, "a.txt");

        // The stdin script sends the tool-call prompt, answers y at the approval prompt, then
        // sends /quit. The diff is printed with - and + line prefixes before the edit is applied.
        var yes = h.Run(Call("edit_file", "path", "a.txt", "old_text", "line two", "new_text", "line 2") + "\ny\n/quit\n",
            "code", "-m", "ECHO", "-w", dir);
        Assert.Contains("- line two", yes.Out);
        Assert.Contains("+ line 2", yes.Out);
        Assert.Equal("line one\nline 2\n", File.ReadAllText(file));

        // Each line of conversations list begins with a six-hex-digit id prefix. The first match
        // is taken to continue the conversation with -c.
        var id = Regex.Match(h.Run(null, "conversations", "list").Out, @"^([0-9a-f]{6}) ", RegexOptions.Multiline).Groups[1].Value;
        // This time the approval is answered n, so a.txt keeps "line one".
        var no = h.Run(Call("edit_file", "path", "a.txt", "old_text", "line one", "new_text", "line 1") + "\nn\n/quit\n",
            "code", "-c", id);
        Assert.Contains("User declined this tool call.", no.Out);
        Assert.Equal("line one\nline 2\n", File.ReadAllText(file));
        // The earlier session's tool result still shows as an Assistant line, so -c continued the
        // same stored conversation.
        Assert.Contains("Assistant> Replaced text in a.txt", h.Run(null, "conversations", "show", id).Out);
    }

    /// <summary>
    /// Seven accepted shapes: full tags, no closing tool_call tag, JSON inside tool_call, bare name
    /// and arguments tags after prose, a bare argument tag, a key=value line, and a lone value that
    /// must map to path.
    /// </summary>
    [Theory]
    [InlineData("<tool_call><name>read_file</name><arguments><path>a.txt</path></arguments></tool_call>")]
    [InlineData("<tool_call><name>read_file</name><arguments><path>a.txt</path></arguments>")]
    [InlineData("<tool_call>{\"name\": \"read_file\", \"arguments\": {\"path\": \"a.txt\"}}</tool_call>")]
    [InlineData("Let me look. <name>read_file</name><arguments><path>a.txt</path></arguments>")]
    [InlineData("<name>read_file</name><path>a.txt</path>")]
    [InlineData("<tool_call>read_file\npath=a.txt</tool_call>")]
    [InlineData("<tool_call>read_file\na.txt</tool_call>")]
    public void Tool_call_parser_reads_each_format(string text)
    {
        Assert.True(ToolCallParser.ContainsToolCall(text));
        var call = ToolCallParser.Parse(text)!;
        Assert.Equal("read_file", call.Name);
        Assert.Equal("a.txt", call.Arguments["path"]);
    }

    [Fact]
    public void Tool_call_parser_ignores_text_and_unknown_tools()
    {
        // Tags alone are not enough: format_disk is not a known tool, so no call is detected.
        Assert.False(ToolCallParser.ContainsToolCall("Plain answer with <name>format_disk</name>."));
    }

    /// <summary>
    /// With "abcabc", replacing "bc" by X gives "aXabc", because only the first match changes. A
    /// miss or an empty old_text fails and leaves the file untouched.
    /// </summary>
    [Theory]
    [InlineData("abcabc", "bc", "X", "aXabc", null)]
    [InlineData("abc", "zz", "X", "abc", "old_text not found")]
    [InlineData("abc", "", "X", "abc", "Missing required parameter: old_text")]
    public async Task Edit_file_replaces_only_the_first_exact_match(string content, string oldText, string newText, string after, string? error)
    {
        var dir = Directory.CreateTempSubdirectory("telvizo-edit-").FullName;
        File.WriteAllText(Path.Combine(dir, "f.txt"), content);
        var result = await new EditFileTool().ExecuteAsync(
            new() { ["path"] = "f.txt", ["old_text"] = oldText, ["new_text"] = newText }, dir);
        Assert.Equal(error == null, result.Success);
        if (error != null) Assert.Contains(error, result.ErrorMessage);
        Assert.Equal(after, File.ReadAllText(Path.Combine(dir, "f.txt")));
    }

    [Theory]
    [InlineData("read_file")]
    [InlineData("write_file")]
    [InlineData("edit_file")]
    [InlineData("delete_file")]
    [InlineData("list_directory")]
    [InlineData("project_structure")]
    [InlineData("search_code")]
    public async Task Tools_refuse_paths_outside_the_working_folder(string name)
    {
        var root = Directory.CreateTempSubdirectory("telvizo-paths-").FullName;
        var dir = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        File.WriteAllText(Path.Combine(root, "outside.txt"), "keep");
        ITool tool = new ITool[] { new ReadFileTool(), new WriteFileTool(), new EditFileTool(), new DeleteFileTool(),
            new ListDirectoryTool(), new ProjectStructureTool(), new SearchCodeTool() }.Single(t => t.Name == name);
        // Directory tools get ".." and file tools get "../outside.txt"; both point one level above
        // the working folder. One dictionary carries every parameter the seven tools read.
        var target = name is "list_directory" or "project_structure" or "search_code" ? ".." : "../outside.txt";
        var result = await tool.ExecuteAsync(new()
        {
            ["path"] = target, ["content"] = "x", ["old_text"] = "keep", ["new_text"] = "x", ["pattern"] = "keep",
        }, dir);
        Assert.False(result.Success);
        Assert.Contains("outside working directory", result.ErrorMessage);
        // outside.txt keeps its text, so write, edit and delete changed nothing outside the
        // folder.
        Assert.Equal("keep", File.ReadAllText(Path.Combine(root, "outside.txt")));
    }

    [Theory]
    [InlineData("read_file", NonInteractiveMode.AutoDeny, ApprovalDecision.AllowOnce)]
    [InlineData("some_new_tool", NonInteractiveMode.AutoDeny, ApprovalDecision.Deny)]
    public async Task Approval_checks_the_tool_policy_before_the_non_interactive_mode(
        string tool, NonInteractiveMode mode, ApprovalDecision expected)
    {
        // read_file is allowed once even under AutoDeny. An unknown tool name falls through to the
        // non-interactive mode and is denied.
        var gate = new ConsoleApprovalGate { NonInteractive = mode };
        Assert.Equal(expected, await gate.DecideAsync(new ToolApprovalRequest { ToolName = tool }));
    }
}
