/*
 * Checks PromptTemplateRegistry's prompt building and stop tokens for ChatML, Llama2 and Raw on
 * one fixed chat, and format detection from GGUF metadata.
 */
using Telvizo.Core.Enums;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.FileSystem;
using Telvizo.Services.Inference;
using Xunit;

namespace Telvizo.Tests;

public class PromptTemplateRegistryTests
{
    /// <summary>
    /// The chat ends on a user turn, so formats that open a final assistant turn show it.
    /// </summary>
    private static readonly List<Message> Chat =
    [
        new() { Role = MessageRole.System, Content = "Be brief." },
        new() { Role = MessageRole.User, Content = "Hi" },
        new() { Role = MessageRole.Assistant, Content = "Hello" },
        new() { Role = MessageRole.User, Content = "Bye" },
    ];

    [Fact]
    public void ChatML_wraps_each_role_and_ends_with_the_assistant_turn()
    {
        Assert.Equal(
            "<|im_start|>system\nBe brief.<|im_end|>\n<|im_start|>user\nHi<|im_end|>\n" +
            "<|im_start|>assistant\nHello<|im_end|>\n<|im_start|>user\nBye<|im_end|>\n<|im_start|>assistant\n",
            PromptTemplateRegistry.BuildPrompt(Chat, PromptFormat.ChatML));
        Assert.Contains("<|im_end|>", PromptTemplateRegistry.GetTemplate(PromptFormat.ChatML).StopTokens);
    }

    [Fact]
    public void Llama2_puts_the_system_text_inside_the_first_user_turn()
    {
        // The system text sits in <<SYS>> inside the first [INST], each answered pair ends with
        // </s>, and the prompt ends after the last [/INST] with a space.
        Assert.Equal(
            "[INST] <<SYS>>\nBe brief.\n<</SYS>>\n\nHi [/INST] Hello </s>[INST] Bye [/INST] ",
            PromptTemplateRegistry.BuildPrompt(Chat, PromptFormat.Llama2));
        Assert.Contains("[INST]", PromptTemplateRegistry.GetTemplate(PromptFormat.Llama2).StopTokens);
    }

    [Fact]
    public void Raw_adds_no_wrapping_and_no_stops()
    {
        // Raw joins the message contents with newlines and adds no trailing newline.
        Assert.Equal("Be brief.\nHi\nHello\nBye", PromptTemplateRegistry.BuildPrompt(Chat, PromptFormat.Raw));
        Assert.Empty(PromptTemplateRegistry.GetTemplate(PromptFormat.Raw).StopTokens);
    }

    [Theory]
    [InlineData("{% for m in messages %}<|im_start|>{{ m.role }}{% endfor %}", null, PromptFormat.ChatML)]
    [InlineData("<|user|>{{ m.content }}<|end|>", null, PromptFormat.Phi3)]
    [InlineData("[INST] {{ m.content }} [/INST]", null, PromptFormat.Mistral)]
    [InlineData(null, "Llama-2-7b-chat", PromptFormat.Llama2)]
    [InlineData(null, "tiny-random", null)]
    public void DetectFormat_reads_the_chat_template_then_the_name(string? template, string? name, PromptFormat? expected)
    {
        // With no template the name decides: a Llama-2 chat name gives Llama2, and a name with no
        // known marker gives null rather than a default format.
        var meta = new GgufMetadata { Architecture = "llama", ModelName = name, ChatTemplate = template };
        Assert.Equal(expected, PromptTemplateRegistry.DetectFormat(meta));
    }
}
