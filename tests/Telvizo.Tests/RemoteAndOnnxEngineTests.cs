/*
 * Tests chat against models that run outside the process: a local Python echo server reached over
 * HTTP, and a tiny ONNX GenAI folder made by a script. ChatAsync is the shared path. It builds a
 * host, registers a model through a callback, creates a conversation, collects the streamed tokens
 * and reads back the stored assistant message.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Services.Chat;
using Xunit;

namespace Telvizo.Tests;

/// <summary>The OpenAI-compatible stand-in (stubs/openai_compat_server.py) on a free 127.0.0.1 port.</summary>
public sealed class EchoServer : IDisposable
{
    private readonly Process _process;
    public int Port { get; }
    /// <summary>
    /// Doubled braces keep the JSON braces literal, so only Port is interpolated.
    /// </summary>
    public string Config => $$"""{"base_url":"http://127.0.0.1:{{Port}}","model_name":"echo","api_key":"k"}""";

    public EchoServer()
    {
        var psi = new ProcessStartInfo("python3", [Harness.RepoPath("stubs", "openai_compat_server.py"), "0"]) { RedirectStandardOutput = true };
        _process = Process.Start(psi)!;
        // The server picks a free port itself and prints its address once it listens.
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The stand-in server did not start.");
        // Everything after the last colon of the printed address is parsed as the port.
        Port = int.Parse(line[(line.LastIndexOf(':') + 1)..]);
    }

    public static int FreePort()
    {
        // Binding port 0 gets a free port from the system; stopping the listener frees it, so
        // nothing listens there afterwards.
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => _process.Kill();
}

public class RemoteAndOnnxEngineTests
{
    private static async Task<(List<string> Tokens, string Stored)> ChatAsync(
        Harness h, Func<IModelManager, Task<Core.Models.LocalModel>> register, string text)
    {
        using var host = await h.BuildHostAsync();
        using var scope = host.Services.CreateScope();
        var model = await register(scope.ServiceProvider.GetRequiredService<IModelManager>());
        var chat = scope.ServiceProvider.GetRequiredService<ChatService>();
        var conversation = await chat.CreateConversationAsync(model.Id, null);
        var tokens = new List<string>();
        await foreach (var t in chat.SendMessageAsync(conversation.Id, text))
            tokens.Add(t);
        // The stored message is read only after the stream ends; the last assistant message is the
        // reply to this send.
        var stored = (await chat.GetConversationAsync(conversation.Id))!.Messages.Last(m => m.Role == MessageRole.Assistant);
        return (tokens, stored.Content);
    }

    [Theory]
    [InlineData(InferenceEngineKind.VLlm)]
    [InlineData(InferenceEngineKind.ExLlamaV2)]
    [InlineData(InferenceEngineKind.TensorRtLlm)]
    [InlineData(InferenceEngineKind.PelrenoAi)]
    public async Task Remote_model_streams_the_servers_reply_and_stores_it(InferenceEngineKind kind)
    {
        using var h = new Harness();
        using var server = new EchoServer();
        var (tokens, stored) = await ChatAsync(h,
            m => m.CreateRemoteModelAsync("remote", kind, server.Config, ModelPurpose.Chat), "hello from the remote test");
        // The server echoes the text as one token per word with its trailing space, and the stored
        // reply is their concatenation.
        Assert.Equal(["hello ", "from ", "the ", "remote ", "test"], tokens);
        Assert.Equal("hello from the remote test", stored);
    }

    [Fact]
    public async Task Remote_model_whose_server_is_down_fails_with_the_engines_message()
    {
        using var h = new Harness();
        var url = $"http://127.0.0.1:{EchoServer.FreePort()}";
        // Nothing listens on this port, so the connection fails; the task is left unawaited so the
        // wait below can bound it.
        var chat = ChatAsync(h, m => m.CreateRemoteModelAsync("down", InferenceEngineKind.VLlm,
            $$"""{"base_url":"{{url}}","model_name":"m"}""", ModelPurpose.Chat), "hi");
        // WaitAsync caps the wait at 30 seconds and lets the engine's InvalidOperationException
        // come through.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => chat.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains($"Could not reach vLLM endpoint at {url}", ex.Message);
    }

    [Fact]
    public async Task Onnx_genai_folder_is_imported_and_streams_stored_tokens()
    {
        using var h = new Harness();
        var dir = Path.Combine(h.Root, "tiny-onnx");
        // The script writes a model folder, and importing that folder path must select the ONNX
        // GenAI engine.
        Harness.Python(Path.Combine(AppContext.BaseDirectory, "data", "make_tiny_onnx_genai.py"), dir);
        var (tokens, stored) = await ChatAsync(h, async m =>
        {
            var model = await m.ImportModelAsync(dir);
            Assert.Equal(InferenceEngineKind.OnnxGenAi, model.EngineKind);
            // The tiny model's context is 128 tokens, so the reply budget must fit in it.
            var preset = await m.GetOrCreatePresetAsync(model.Id);
            preset.MaxTokens = 32;
            await m.UpdatePresetAsync(preset);
            return model;
        }, "hi");
        Assert.NotEmpty(tokens);
        // The reply text isn't fixed, so only non-empty output and an exact match between the
        // streamed and stored text are checked.
        Assert.Equal(string.Concat(tokens), stored);
    }
}
