/*
 * Tests chat end to end through the CLI with a tiny GGUF model. In process it tests the pieces
 * behind that: RoutingInferenceService switching engines, LlamaInferenceEngine's context size,
 * ChatService tags and regeneration, and AccessService refusing generation once the trial is over.
 * FakeEngine replaces a real engine wherever replies must be predictable. It loads whatever model
 * it is handed and numbers its replies.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Telvizo.Cli.Helpers;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Access;
using Telvizo.Services.Account;
using Telvizo.Services.Chat;
using Telvizo.Services.Inference;
using Telvizo.Services.Licensing;
using Xunit;

namespace Telvizo.Tests;

public class ChatTests
{
    /// <summary>
    /// Takes the six-hex-digit id that starts the first line of conversations list. That prefix is
    /// then passed to -c and to show.
    /// </summary>
    private static string ConversationPrefix(Harness h) =>
        Regex.Match(h.Run(null, "conversations", "list").Out, @"^([0-9a-f]{6})\s", RegexOptions.Multiline).Groups[1].Value;

    [Fact]
    public void Chat_streams_each_turn_regenerates_and_stores_the_conversation_with_a_title()
    {
        using var h = new Harness();
        h.Run(null, "models", "import", Harness.TinyGguf);

        // Three Assistant> prefixes are expected: the reply to hello, its reprint under /history,
        // and the regenerated reply. /info still counts 2 messages, so regenerating replaces the
        // reply rather than adding one.
        var chat = h.Run("hello\n/history\n/regenerate\n/info\n/quit\n", "chat", "-m", "tiny");
        Assert.Equal(0, chat.Code);
        Assert.Equal(3, Regex.Matches(chat.Out, "Assistant> ").Count);
        Assert.Contains("Messages: 2", chat.Out);

        var prefix = ConversationPrefix(h);
        // The default title is replaced after the first exchange.
        Assert.DoesNotContain("New Conversation", h.Run(null, "conversations", "list").Out);
        var show = h.Run(null, "conversations", "show", prefix).Out;
        Assert.True(show.IndexOf("You> hello") < show.IndexOf("Assistant> "));
    }

    [Fact]
    public void Chat_with_a_system_prompt_can_be_continued_and_an_unknown_model_is_reported()
    {
        using var h = new Harness();
        // A private copy of the model is imported so it can be deleted later without touching the
        // shared file.
        var model = Path.Combine(h.Root, "tiny.gguf");
        File.Copy(Harness.TinyGguf, model);
        h.Run(null, "models", "import", model);

        Assert.Equal(0, h.Run("hi\n/quit\n", "chat", "-m", "tiny", "-s", "You are terse.").Code);
        var prefix = ConversationPrefix(h);
        // The system prompt is stored with the conversation and shown in its history as [System].
        Assert.Contains("[System] You are terse.", h.Run("/history\n/quit\n", "chat", "-c", prefix).Out);

        var again = h.Run("again\n/info\n/quit\n", "chat", "-c", prefix);
        Assert.Contains("Continuing:", again.Out);
        // The 5 messages are the system prompt, hi and its reply, then again and its reply.
        Assert.Contains("Messages: 5", again.Out);

        // A regeneration that fails is reported and the session goes on.
        File.Delete(model);
        // With the model file gone, /regenerate fails. The error goes to stderr, the exit code
        // stays 0 and the session still ends normally.
        var failed = h.Run("/regenerate\n/quit\n", "chat", "-c", prefix);
        Assert.Equal(0, failed.Code);
        Assert.Contains("Model file not found", failed.Err);
        Assert.Contains("Session ended.", failed.Out);

        var unknown = h.Run("/quit\n", "chat", "-m", "nosuchmodel");
        Assert.Equal(0, unknown.Code);
        Assert.Contains("No model matching 'nosuchmodel'", unknown.Out + unknown.Err);
        // No stack-trace lines, which start with "   at ", may reach the output.
        Assert.DoesNotContain("   at ", unknown.Out + unknown.Err);
    }

    [Fact]
    public async Task Routing_unloads_the_previous_engine_when_another_takes_over_and_relays_events()
    {
        var llama = new FakeEngine(InferenceEngineKind.Llama);
        var remote = new FakeEngine(InferenceEngineKind.VLlm);
        // The same two engines are given to both the factory and the router.
        var routing = new RoutingInferenceService(
            new InferenceEngineFactory([llama, remote], NullLogger<InferenceEngineFactory>.Instance),
            [llama, remote], NullLogger<RoutingInferenceService>.Instance);
        var started = new List<string>();
        routing.ModelLoadingStarted += started.Add;

        var a = new LocalModel { Name = "a", EngineKind = InferenceEngineKind.Llama };
        var b = new LocalModel { Name = "b", EngineKind = InferenceEngineKind.VLlm };
        await routing.LoadModelAsync(a);
        Assert.Equal(a.Id, routing.LoadedModelId);
        await routing.LoadModelAsync(b);

        // Loading b on the VLlm engine unloads the Llama engine once, and the remote engine is
        // never unloaded. Both engines' loading-started events reach the router's subscriber in
        // order.
        Assert.Equal(1, llama.Unloads);
        Assert.Equal(0, remote.Unloads);
        Assert.Equal(b.Id, routing.LoadedModelId);
        Assert.Equal(["a", "b"], started);
    }

    [Fact]
    public async Task A_model_without_its_own_context_size_loads_with_the_configured_one()
    {
        // The first load uses a 64-token context.
        using var engine = new LlamaInferenceEngine(NullLogger<LlamaInferenceEngine>.Instance);
        await engine.LoadModelAsync(new LocalModel { Name = "small", FilePath = Harness.TinyGguf, ContextSize = 64 });

        var plain = new LocalModel { Name = "plain", FilePath = Harness.TinyGguf };
        // A 100-word question cannot fit in 64 tokens, so a non-empty reply shows that plain did
        // not inherit the earlier model's size.
        var question = new Message { Role = MessageRole.User, Content = string.Join(' ', Enumerable.Repeat("word", 100)) };
        Assert.NotEmpty(await engine.GenerateAsync(plain, [question], new ModelPreset { MaxTokens = 8 }).ToListAsync());
    }

    [Fact]
    public async Task A_tag_on_a_conversation_is_listed_again_in_a_new_scope()
    {
        using var h = new Harness();
        using var host = await h.BuildHostAsync();
        using (var scope = host.Services.CreateScope())
        {
            var chat = scope.ServiceProvider.GetRequiredService<ChatService>();
            // The tag is attached in one scope and read in a fresh one, so the link has to come
            // back from the store.
            var conversation = await chat.CreateConversationAsync(null, null);
            await chat.AddTagToConversationAsync(conversation.Id, (await chat.CreateTagAsync("work", "#fff")).Id);
        }

        using var later = host.Services.CreateScope();
        var listed = await later.ServiceProvider.GetRequiredService<ChatService>().GetConversationsAsync();
        // The list holds exactly one conversation, and that conversation carries exactly one tag.
        Assert.Single(Assert.Single(listed).ConversationTags);
    }

    [Fact]
    public async Task Regenerate_replaces_the_last_reply()
    {
        using var h = new Harness();
        using var host = await h.BuildHostAsync();
        using var scope = host.Services.CreateScope();
        var sp = scope.ServiceProvider;
        // The routing service is built over FakeEngine alone, so the Llama-kind model created
        // below is handled by it.
        var engine = new FakeEngine(InferenceEngineKind.Llama);
        var routing = new RoutingInferenceService(
            new InferenceEngineFactory([engine], NullLogger<InferenceEngineFactory>.Instance), [engine],
            NullLogger<RoutingInferenceService>.Instance);
        var models = sp.GetRequiredService<IModelManager>();
        var model = await models.CreateRemoteModelAsync("fake", InferenceEngineKind.Llama, null, ModelPurpose.Chat);
        // The repository and model manager are real; only inference is faked.
        var chat = new ChatService(sp.GetRequiredService<IChatRepository>(), routing, models, NullLogger<ChatService>.Instance);

        var conversation = await chat.CreateConversationAsync(model.Id, null);
        Assert.Equal("reply 1", string.Concat(await chat.SendMessageAsync(conversation.Id, "q").ToListAsync()));
        // FakeEngine counts its generations, so the regenerated reply reads "reply 2". The stored
        // messages then hold only q and "reply 2".
        Assert.Equal("reply 2", string.Concat(await chat.RegenerateLastAsync(conversation.Id).ToListAsync()));

        var stored = (await chat.GetConversationAsync(conversation.Id))!.Messages;
        Assert.Equal(["q", "reply 2"], stored.Select(m => m.Content));
        Assert.Equal(MessageRole.Assistant, stored[1].Role);
    }

    [Fact]
    public async Task The_gate_refuses_generation_once_the_trial_has_ended()
    {
        using var h = new Harness();
        Directory.CreateDirectory(h.AppData);
        // The licence service is given a clock that runs TrialDays behind real time. With that
        // clock the trial is expected to have ended.
        var license = new LicenseService(new FixedMachineId(), new HttpClient(), h.AppData, NullLogger<LicenseService>.Instance,
            clock: () => DateTime.UtcNow.AddDays(-LicenseService.TrialDays));
        var account = new AccountService(new HttpClient(), new InMemorySecretStore(), new BelrorelEndpoints(), NullLogger<AccountService>.Instance);
        var access = new AccessService(license, account, NullLogger<AccessService>.Instance);
        var blocked = 0;
        access.GenerationBlocked += (_, _) => blocked++;

        // Generation is refused both before and after LoadAsync. Each refusal raises
        // GenerationBlocked, which gives the count of 2.
        Assert.False(access.TryBeginGeneration());
        await access.LoadAsync();
        Assert.False(access.TryBeginGeneration());
        Assert.Equal(2, blocked);

        var message = new StringWriter();
        // The reason for read-only mode is written to the supplied writer.
        CliAccess.WriteReadOnlyMessage(access, message);
        Assert.Contains("Your 30-day trial has ended", message.ToString());
    }

    private sealed class FixedMachineId : IMachineIdProvider
    {
        /// <summary>
        /// A constant id keeps licence results independent of the machine running the tests.
        /// </summary>
        public string GetMachineId() => "test-machine";
    }

    /// <summary>A test double engine that answers "reply N" for its Nth generation.</summary>
    private sealed class FakeEngine(InferenceEngineKind kind) : IInferenceEngine
    {
        /// <summary>
        /// _replies is counted across every generation, and numbering starts at 1.
        /// </summary>
        private int _replies;
        public int Unloads { get; private set; }
        public InferenceEngineKind Kind => kind;
        public bool CanHandle(LocalModel model) => model.EngineKind == kind;
        public bool IsModelLoaded => LoadedModelId != null;
        public Guid? LoadedModelId { get; private set; }
        public event Action<string>? ModelLoadingStarted;
        public event Action? ModelLoadingCompleted;
        public event Action<string>? ModelLoadFailed;

        /// <summary>
        /// A load finishes synchronously and raises started then completed. Nothing here raises
        /// ModelLoadFailed.
        /// </summary>
        public Task LoadModelAsync(LocalModel model, CancellationToken ct = default)
        {
            ModelLoadingStarted?.Invoke(model.Name);
            LoadedModelId = model.Id;
            ModelLoadingCompleted?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unloads are counted so tests can check which engine the router released.
        /// </summary>
        public void UnloadModel()
        {
            Unloads++;
            LoadedModelId = null;
        }

        public async IAsyncEnumerable<string> GenerateAsync(LocalModel model, IList<Message> messages, ModelPreset preset,
            IReadOnlyList<string>? additionalStopTokens = null, [EnumeratorCancellation] CancellationToken ct = default)
        {
            // Each generation loads the given model first. The reply streams in two pieces that
            // join to "reply N".
            await LoadModelAsync(model, ct);
            yield return "reply ";
            yield return (++_replies).ToString();
        }

        /// <summary>
        /// Every title request gets the fixed title "title".
        /// </summary>
        public Task<string> GenerateTitleAsync(LocalModel model, string userMessage, string assistantMessage, CancellationToken ct = default)
            => Task.FromResult("title");

        public void Dispose() { }
    }
}
