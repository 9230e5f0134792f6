/*
 * Exercises image and video generation through DiffusionInferenceService and the chat services
 * built on it, inside a throwaway install. Each test starts a Rig, which builds the CLI host,
 * opens one scope and constructs the diffusion service by hand with output folders under the
 * install. Chat services are then created from that scope with that diffusion service supplied
 * directly. Results are checked on disk by reading PNG headers, and in the database through a
 * fresh scope.
 */
using System.Buffers.Binary;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Services.Image;
using Telvizo.Services.Inference;
using Telvizo.Services.Settings;
using Telvizo.Services.Video;
using Xunit;

namespace Telvizo.Tests;

/// <summary>
/// Image and video generation on the stand-in renderer. The CLI does not register these services,
/// so they are built over its composition root the way the WPF app's ServiceRegistration builds them.
/// </summary>
public class DiffusionTests
{
    [Fact]
    public async Task Image_is_written_as_png_and_stored_in_an_image_conversation()
    {
        using var rig = await Rig.StartAsync();
        var images = rig.Create<ImageChatService>();
        // The conversation is bound to an imported .safetensors model; without one, generation is
        // refused, as a later test shows.
        var conv = await images.CreateConversationAsync((await rig.ImportModelAsync()).Id);
        var steps = new StepLog();

        var result = await images.GenerateImageAsync(conv.Id, "a red fox",
            new ImageGenerationParams { Width = 64, Height = 48, Steps = 4, Seed = 42 }, steps);

        Assert.Equal(42, result.Seed);
        Assert.Equal(rig.ImagesPath, Path.GetDirectoryName(result.ImagePath));
        AssertPng(result.ImagePath, 64, 48);
        // One progress report per step, numbered from 1, so Steps = 4 gives 1, 2, 3, 4.
        Assert.Equal([1, 2, 3, 4], steps.Select(p => p.CurrentStep));
        // The stored assistant reply is the written image path itself.
        await rig.AssertStoredAsync(conv.Id, ConversationType.Image, "a red fox", result.ImagePath);
    }

    [Fact]
    public async Task Video_frames_are_written_as_pngs_and_stored_in_a_video_conversation()
    {
        using var rig = await Rig.StartAsync();
        var videos = rig.Create<VideoChatService>();
        var conv = await videos.CreateConversationAsync((await rig.ImportModelAsync()).Id);
        var steps = new StepLog();

        var result = await videos.GenerateVideoAsync(conv.Id, "waves at night",
            new VideoGenerationParams { Width = 64, Height = 48, Steps = 2, Seed = 7, FrameCount = 3 }, steps);

        Assert.Equal((3, 7L), (result.FrameCount, result.Seed));
        // Sorting removes any dependence on enumeration order; the zero-padded names sort in frame
        // order.
        var frames = Directory.GetFiles(result.FrameDirectory).Order().ToArray();
        Assert.Equal(["frame_000.png", "frame_001.png", "frame_002.png"], frames.Select(Path.GetFileName));
        foreach (var frame in frames) AssertPng(frame, 64, 48);
        // Progress counts steps, not frames: three frames at Steps = 2 still report only 1 and 2.
        Assert.Equal([1, 2], steps.Select(p => p.CurrentStep));
        // For video the stored reply is the frame folder rather than a single file.
        await rig.AssertStoredAsync(conv.Id, ConversationType.Video, "waves at night", result.FrameDirectory);
    }

    [Fact]
    public async Task Conversation_without_a_model_is_refused()
    {
        using var rig = await Rig.StartAsync();
        var images = rig.Create<ImageChatService>();
        var videos = rig.Create<VideoChatService>();
        var imageConv = await images.CreateConversationAsync(null);
        var videoConv = await videos.CreateConversationAsync(null);

        // Default parameters are passed; the asserted message shows that the missing model is what
        // stops generation.
        var imageError = await Assert.ThrowsAsync<InvalidOperationException>(() => images.GenerateImageAsync(imageConv.Id, "x", new()));
        var videoError = await Assert.ThrowsAsync<InvalidOperationException>(() => videos.GenerateVideoAsync(videoConv.Id, "x", new()));
        Assert.Equal("No model selected for this conversation.", imageError.Message);
        Assert.Equal("No model selected for this conversation.", videoError.Message);
    }

    [Theory]
    [InlineData("gone.safetensors", "Model file not found")]
    [InlineData("chat.gguf", "is a GGUF file (LLM chat model)")]
    public async Task Load_refuses_missing_and_gguf_files(string file, string message)
    {
        using var rig = await Rig.StartAsync();
        // Neither file is created, yet chat.gguf gets the GGUF message rather than not-found, so
        // the extension is judged regardless of whether the file exists.
        var model = new LocalModel { Name = file, FilePath = Path.Combine(rig.H.Root, file) };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Diffusion.LoadModelAsync(model));
        Assert.Contains(message, error.Message);
        Assert.False(rig.Diffusion.IsModelLoaded);
    }

    [Fact]
    public async Task Negative_seed_is_replaced_by_the_random_seed_actually_used()
    {
        using var rig = await Rig.StartAsync();
        await rig.Diffusion.LoadModelAsync(await rig.ImportModelAsync());

        // Seed -1 makes the service choose a seed and report it in the result.
        var first = await rig.Diffusion.GenerateImageAsync("x", new ImageGenerationParams { Width = 8, Height = 8, Steps = 1, Seed = -1 });
        var again = await rig.Diffusion.GenerateImageAsync("x", new ImageGenerationParams { Width = 8, Height = 8, Steps = 1, Seed = first.Seed });
        var video = await rig.Diffusion.GenerateVideoAsync("x", new VideoGenerationParams { Width = 8, Height = 8, Steps = 1, Seed = -1, FrameCount = 1 });

        Assert.InRange(first.Seed, 0, int.MaxValue);
        Assert.InRange(video.Seed, 0, int.MaxValue);
        // Identical bytes show that the reported seed alone reproduces the image for the same
        // prompt and size.
        Assert.Equal(File.ReadAllBytes(first.ImagePath), File.ReadAllBytes(again.ImagePath));
    }

    /// <summary>Checks the PNG signature and the width and height in its IHDR chunk.</summary>
    private static void AssertPng(string path, int width, int height)
    {
        var png = File.ReadAllBytes(path);
        Assert.Equal([137, 80, 78, 71, 13, 10, 26, 10], png[..8]);
        // The first chunk follows the 8-byte signature: a 4-byte length, then its 4-byte type at
        // offset 12.
        Assert.Equal("IHDR", Encoding.ASCII.GetString(png, 12, 4));
        // IHDR data starts at offset 16 with the big-endian width, followed by the height at 20.
        Assert.Equal((width, height), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
    }

    /// <summary>Records progress reports as they come, on the reporting thread.</summary>
    private sealed class StepLog : List<ImageGenerationProgress>, IProgress<ImageGenerationProgress>
    {
        /// <summary>
        /// Locking guards Add, since reports may come from a thread other than the test's.
        /// </summary>
        public void Report(ImageGenerationProgress value) { lock (this) Add(value); }
    }

    /// <summary>One install with its host and one scope, plus the diffusion service as the WPF app constructs it.</summary>
    private sealed record Rig(Harness H, IHost Host, IServiceScope Scope, DiffusionInferenceService Diffusion) : IDisposable
    {
        /// <summary>
        /// This is the same folder passed to the diffusion service in StartAsync, so image results
        /// must land directly in it.
        /// </summary>
        public string ImagesPath => Path.Combine(H.Root, "images");

        public static async Task<Rig> StartAsync()
        {
            var h = new Harness();
            var host = await h.BuildHostAsync();
            var scope = host.Services.CreateScope();
            var sp = scope.ServiceProvider;
            // The app passes UserSettings.ImagesPath / VideosPath; here they are kept inside the install.
            var diffusion = new DiffusionInferenceService(sp.GetRequiredService<ILogger<DiffusionInferenceService>>(),
                sp.GetRequiredService<UserSettingsService>(), Path.Combine(h.Root, "images"), Path.Combine(h.Root, "videos"));
            return new Rig(h, host, scope, diffusion);
        }

        /// <summary>ImageChatService / VideoChatService, resolved as the app's scoped registrations are.</summary>
        public T Create<T>() => ActivatorUtilities.CreateInstance<T>(Scope.ServiceProvider, Diffusion);

        public async Task<LocalModel> ImportModelAsync()
        {
            var file = Path.Combine(H.Root, "tiny-sd.safetensors");
            // A 64-byte file of zeros under the .safetensors extension is imported as the
            // diffusion model.
            await File.WriteAllBytesAsync(file, new byte[64]);
            return await Scope.ServiceProvider.GetRequiredService<IModelManager>().ImportModelAsync(file);
        }

        public async Task AssertStoredAsync(Guid id, ConversationType type, string prompt, string reply)
        {
            // A fresh scope reads back what was saved instead of state held in the Rig's own
            // scope.
            using var scope = Host.Services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IChatRepository>();
            Assert.Equal(type, (await repo.GetConversationAsync(id))!.ConversationType);
            // Exactly two messages are expected, the user prompt and then the assistant reply.
            Assert.Equal([(MessageRole.User, prompt), (MessageRole.Assistant, reply)],
                (await repo.GetMessagesAsync(id)).Select(m => (m.Role, m.Content)));
        }

        public void Dispose()
        {
            // Disposal runs in reverse of construction, so the install folder is deleted last.
            Diffusion.Dispose();
            Scope.Dispose();
            Host.Dispose();
            H.Dispose();
        }
    }
}
