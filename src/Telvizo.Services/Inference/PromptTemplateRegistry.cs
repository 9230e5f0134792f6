using System.Text;
using Telvizo.Core.Enums;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.FileSystem;

namespace Telvizo.Services.Inference;

/// <summary>
/// The prompt layout of each <see cref="PromptFormat"/>: how messages are wrapped by role, where
/// the model's answer starts and which text stops it.
/// </summary>
public static class PromptTemplateRegistry
{
    private static readonly Dictionary<PromptFormat, PromptTemplate> Templates = new()
    {
        [PromptFormat.ChatML] = new PromptTemplate
        {
            SystemPrefix = "<|im_start|>system\n", SystemSuffix = "<|im_end|>\n",
            UserPrefix = "<|im_start|>user\n", UserSuffix = "<|im_end|>\n",
            AssistantPrefix = "<|im_start|>assistant\n", AssistantSuffix = "<|im_end|>\n",
            StopTokens = ["<|im_end|>", "<|im_start|>"],
        },
        [PromptFormat.Llama2] = new PromptTemplate
        {
            SystemPrefix = "<<SYS>>\n", SystemSuffix = "\n<</SYS>>\n\n",
            UserPrefix = "[INST] ", UserSuffix = " [/INST]",
            AssistantPrefix = " ", AssistantSuffix = " </s>",
            StopTokens = ["</s>", "[INST]"],
        },
        [PromptFormat.Alpaca] = new PromptTemplate
        {
            SystemSuffix = "\n\n",
            UserPrefix = "### Instruction:\n", UserSuffix = "\n\n",
            AssistantPrefix = "### Response:\n", AssistantSuffix = "\n\n",
            StopTokens = ["### Instruction:", "### Response:"],
        },
        [PromptFormat.Mistral] = new PromptTemplate
        {
            SystemSuffix = "\n\n",
            UserPrefix = "[INST] ", UserSuffix = " [/INST]",
            AssistantSuffix = "</s>",
            StopTokens = ["</s>", "[INST]"],
        },
        [PromptFormat.Phi3] = new PromptTemplate
        {
            SystemPrefix = "<|system|>\n", SystemSuffix = "<|end|>\n",
            UserPrefix = "<|user|>\n", UserSuffix = "<|end|>\n",
            AssistantPrefix = "<|assistant|>\n", AssistantSuffix = "<|end|>\n",
            StopTokens = ["<|end|>", "<|user|>", "<|endoftext|>"],
        },
        [PromptFormat.Zephyr] = new PromptTemplate
        {
            SystemPrefix = "<|system|>\n", SystemSuffix = "</s>\n",
            UserPrefix = "<|user|>\n", UserSuffix = "</s>\n",
            AssistantPrefix = "<|assistant|>\n", AssistantSuffix = "</s>\n",
            StopTokens = ["</s>", "<|user|>"],
        },
        [PromptFormat.Raw] = new PromptTemplate(),
    };

    /// <summary>Formats with no system turn of their own: the system text opens the next user turn.</summary>
    private static readonly HashSet<PromptFormat> SystemInsideUserTurn = [PromptFormat.Llama2, PromptFormat.Mistral];

    public static PromptTemplate GetTemplate(PromptFormat format) =>
        Templates.TryGetValue(format, out var template) ? template : Templates[PromptFormat.ChatML];

    /// <summary>
    /// Wraps every message by its role (tool results count as user turns) and ends with the
    /// assistant prefix, so the model writes the next reply. Raw joins the texts by new lines.
    /// </summary>
    public static string BuildPrompt(IList<Message> messages, PromptFormat format)
    {
        if (format == PromptFormat.Raw)
            return string.Join("\n", messages.Select(m => m.Content));

        var template = GetTemplate(format);
        var sb = new StringBuilder();
        string? pendingSystem = null;

        foreach (var message in messages)
        {
            switch (message.Role)
            {
                case MessageRole.System when SystemInsideUserTurn.Contains(format):
                    pendingSystem += template.SystemPrefix + message.Content + template.SystemSuffix;
                    break;
                case MessageRole.System:
                    sb.Append(template.SystemPrefix).Append(message.Content).Append(template.SystemSuffix);
                    break;
                case MessageRole.Assistant:
                    sb.Append(template.AssistantPrefix).Append(message.Content).Append(template.AssistantSuffix);
                    break;
                default:
                    sb.Append(template.UserPrefix).Append(pendingSystem).Append(message.Content).Append(template.UserSuffix);
                    pendingSystem = null;
                    break;
            }
        }

        // A system text with no user turn after it still reaches the model.
        if (pendingSystem != null)
            sb.Append(template.UserPrefix).Append(pendingSystem.TrimEnd()).Append(template.UserSuffix);

        sb.Append(template.AssistantPrefix);
        return sb.ToString();
    }

    /// <summary>
    /// Guesses the format from the chat template a GGUF file carries, else from its architecture
    /// and name; null when neither tells.
    /// </summary>
    public static PromptFormat? DetectFormat(GgufMetadata metadata)
    {
        var chatTemplate = metadata.ChatTemplate ?? "";
        if (chatTemplate.Contains("<|im_start|>")) return PromptFormat.ChatML;
        if (chatTemplate.Contains("<|user|>") && chatTemplate.Contains("<|end|>")) return PromptFormat.Phi3;
        if (chatTemplate.Contains("<|user|>")) return PromptFormat.Zephyr;
        if (chatTemplate.Contains("<<SYS>>")) return PromptFormat.Llama2;
        if (chatTemplate.Contains("[INST]")) return PromptFormat.Mistral;
        if (chatTemplate.Contains("### Instruction")) return PromptFormat.Alpaca;

        var names = $"{metadata.Architecture} {metadata.ModelName}".ToLowerInvariant();
        if (names.Contains("phi3") || names.Contains("phi-3")) return PromptFormat.Phi3;
        if (names.Contains("zephyr")) return PromptFormat.Zephyr;
        if (names.Contains("mistral") || names.Contains("mixtral")) return PromptFormat.Mistral;
        if (names.Contains("llama-2") || names.Contains("llama2")) return PromptFormat.Llama2;
        if (names.Contains("alpaca")) return PromptFormat.Alpaca;
        if (names.Contains("qwen") || names.Contains("chatml")) return PromptFormat.ChatML;
        return null;
    }
}
