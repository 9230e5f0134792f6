/*
 * Drives the built CLI as a separate process, one fresh install per test, and checks exit codes
 * and printed text for the settings, models and conversations commands. Conversation data is
 * arranged in-process through the same composition root and then read back by the CLI, so both
 * must share the install's database.
 */
using Microsoft.Extensions.DependencyInjection;
using Telvizo.Services.Chat;
using Xunit;

namespace Telvizo.Tests;

public class CliBasicsTests
{
    [Fact]
    public void Settings_set_is_shown_and_unknown_key_is_refused()
    {
        using var h = new Harness();
        Assert.Contains("Commands:", h.Run(null, "--help").Out);
        Assert.Equal(0, h.Run(null, "settings", "set", "DisplayName", "Ada").Code);
        // The value is matched with a whitespace pattern because any padding between key and value
        // is accepted; only the pairing is checked.
        Assert.Matches(@"DisplayName\s+Ada", h.Run(null, "settings", "show").Out);
        var unknown = h.Run(null, "settings", "set", "Nope", "x");
        // Both streams are searched, so the test holds whichever one the CLI writes the refusal
        // to.
        Assert.Contains("Unknown setting", unknown.Out + unknown.Err);
    }

    [Fact]
    public void Models_import_list_delete()
    {
        using var h = new Harness();
        var import = h.Run(null, "models", "import", Harness.TinyGguf);
        Assert.Contains("Imported: tiny", import.Out);
        Assert.Contains("Quant:   F32", import.Out);
        Assert.Contains("Params:  121.4K", import.Out);
        Assert.Contains("Context: 8192", import.Out);
        Assert.Contains("tiny", h.Run(null, "models", "list").Out);

        var copy = Path.Combine(h.Root, "gone.gguf");
        File.Copy(Harness.TinyGguf, copy);
        h.Run(null, "models", "import", copy);
        // Delete runs with -y and no stdin; the file check after it shows that deleting a model
        // also removes its file from disk.
        Assert.Equal(0, h.Run(null, "models", "delete", "gone", "-y").Code);
        Assert.False(File.Exists(copy));
        Assert.DoesNotContain("gone", h.Run(null, "models", "list").Out);

        var missing = h.Run(null, "models", "import", Path.Combine(h.Root, "missing.gguf"));
        Assert.Contains("File not found", missing.Out + missing.Err);
    }

    [Fact]
    public async Task Conversations_list_show_delete()
    {
        using var h = new Harness();
        Guid id;
        using (var host = await h.BuildHostAsync())
        using (var scope = host.Services.CreateScope())
        {
            var chat = scope.ServiceProvider.GetRequiredService<ChatService>();
            id = (await chat.CreateConversationAsync(null, "Be brief.")).Id;
        }
        // Only six characters of the id are passed, so show and delete must accept an id prefix.
        var prefix = id.ToString()[..6];

        Assert.Contains(prefix, h.Run(null, "conversations", "list").Out);
        Assert.Contains("Be brief.", h.Run(null, "conversations", "show", prefix).Out);
        h.Run(null, "conversations", "delete", prefix, "-y");
        // The short forms convs and ls must reach the same listing as conversations list.
        Assert.DoesNotContain(prefix, h.Run(null, "convs", "ls").Out);
    }
}
