/*
 * Starts a local hub server script from the repo's stubs folder over a temporary folder of
 * repositories. It then checks CLI downloads and direct HuggingFaceClient calls against that
 * server. The Hub helper starts the server on port 0 and reads its address from the first output
 * line. Tests point either HF_ENDPOINT or the client's base address at it, and compare downloaded
 * bytes with the generated GGUF.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using Telvizo.Services.HuggingFace;
using Xunit;

namespace Telvizo.Tests;

public class HuggingFaceTests
{
    /// <summary>The stand-in hub (stubs/hf_hub.py) over test/tiny (tiny.gguf, sub/model.onnx) and test/tiny-onnx.</summary>
    private sealed class Hub : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory("telvizo-hub-").FullName;
        private readonly Process _server;
        public string Url { get; }
        /// <summary>
        /// The GGUF bytes are kept so downloads can be compared byte for byte.
        /// </summary>
        public byte[] Gguf { get; } = File.ReadAllBytes(Harness.TinyGguf);

        public Hub()
        {
            Directory.CreateDirectory(Path.Combine(_root, "test", "tiny", "sub"));
            Directory.CreateDirectory(Path.Combine(_root, "test", "tiny-onnx"));
            File.WriteAllBytes(Path.Combine(_root, "test", "tiny", "tiny.gguf"), Gguf);
            File.WriteAllText(Path.Combine(_root, "test", "tiny", "sub", "model.onnx"), "onnx");
            File.WriteAllText(Path.Combine(_root, "test", "tiny-onnx", "model.onnx"), "onnx");
            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            // Port 0 lets the server pick a free port.
            foreach (var a in new[] { Harness.RepoPath("stubs", "hf_hub.py"), _root, "0" }) psi.ArgumentList.Add(a);
            _server = Process.Start(psi)!;
            // Stderr is read and discarded so the server cannot block on a full error pipe.
            _server.ErrorDataReceived += (_, _) => { };
            _server.BeginErrorReadLine();
            // Blocks until the server prints its first line, then takes the first http address in
            // it.
            Url = Regex.Match(_server.StandardOutput.ReadLine() ?? "", @"http://\S+").Value;
        }

        public HuggingFaceClient Client(string appData) =>
            new(new HttpClient { BaseAddress = new Uri(Url) }, NullLogger<HuggingFaceClient>.Instance, appData);

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_root, true);
        }
    }

    [Fact]
    public void Models_download_stores_and_imports_the_file_and_a_missing_file_imports_nothing()
    {
        using var hub = new Hub();
        using var h = new Harness();
        h.Env["HF_ENDPOINT"] = hub.Url;

        var run = h.Run(null, "models", "download", "test/tiny", "tiny.gguf");
        Assert.Contains("100%", run.Out);
        Assert.Contains("Imported: tiny", run.Out);
        // The file is saved under the install's models folder with its repo file name.
        Assert.Equal(hub.Gguf, File.ReadAllBytes(Path.Combine(h.AppData, "models", "tiny.gguf")));
        Assert.Contains("tiny", h.Run(null, "models", "list").Out);

        var missing = h.Run(null, "models", "download", "test/tiny", "nope.gguf");
        // A failed download reports the HTTP status on stderr and leaves neither a model record
        // nor a file behind.
        Assert.Contains("Download failed", missing.Err);
        Assert.Contains("404", missing.Err);
        Assert.DoesNotContain("nope", h.Run(null, "models", "list").Out);
        Assert.False(File.Exists(Path.Combine(h.AppData, "models", "nope.gguf")));
    }

    [Theory]
    [InlineData(false)]  // partial: the rest is fetched with a Range and appended
    [InlineData(true)]   // complete: the hub answers 416 and the file is kept
    public async Task Download_resumes_from_an_existing_file(bool complete)
    {
        using var hub = new Hub();
        using var h = new Harness();
        var have = complete ? hub.Gguf.Length : 1000;
        var dest = Path.Combine(h.Root, "tiny.gguf");
        File.WriteAllBytes(dest, new byte[have]);   // zeros, so a restart from byte 0 would show

        await hub.Client(h.AppData).DownloadFileAsync("test/tiny", "tiny.gguf", dest);

        // The expected content is the local zero prefix followed by the remote bytes after it.
        // When complete, the remote part is empty, so the file stays unchanged.
        Assert.Equal(new byte[have].Concat(hub.Gguf.Skip(have)), File.ReadAllBytes(dest));
    }

    [Fact]
    public async Task Search_merges_filters_without_duplicates_and_tree_lists_files()
    {
        using var hub = new Hub();
        using var h = new Harness();
        var client = hub.Client(h.AppData);

        // A mixed-case query and two comma-separated filters; each repo must appear once, in this
        // order.
        var found = await client.SearchModelsAsync("TINY", 20, "gguf,onnx");
        Assert.Equal(["test/tiny", "test/tiny-onnx"], found.Select(m => m.Id));

        Assert.Equal(["tiny.gguf"], (await client.GetRepoFilesAsync("test/tiny")).Select(f => f.Path));
        var all = await client.GetRepoFilesAsync("test/tiny", [], recursive: true);
        // With recursive set, nested files appear by their path relative to the repo root; without
        // it, only the top-level file is returned.
        Assert.Equal(["tiny.gguf", "sub/model.onnx"], all.Select(f => f.Path));
    }
}
