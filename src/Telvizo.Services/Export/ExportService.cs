/*
 * Turns conversations into Markdown, plain text or indented camelCase JSON, and reads JSON back
 * into newly stored conversations. Single and backup JSON exports both go through
 * ConversationToExport and JsonOptions, so the import accepts either shape. A root with a
 * "conversations" property is read as a backup, and anything else is read as one conversation.
 * Each imported conversation is created in the repository before its messages are added. The
 * Markdown and plain text forms skip system messages.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Telvizo.Core.Enums;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Export;

public class ExportService
{
    private readonly IChatRepository _chatRepository;
    private readonly ILogger<ExportService> _logger;
    /// <summary>
    /// Shared options: camelCase names with nulls left out, so both single and backup exports read
    /// back with the same settings; reading ignores the case of names, as the backup check does.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ExportService(IChatRepository chatRepository, ILogger<ExportService> logger)
    {
        _chatRepository = chatRepository;
        _logger = logger;
    }

    /// <summary>
    /// Writes a heading from the title, the creation time as yyyy-MM-dd HH:mm, an optional quoted
    /// system prompt and a --- rule, then one ### section for each non-system message.
    /// </summary>
    public string ExportToMarkdown(Conversation conversation)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# {conversation.Title}");
        sb.AppendLine();
        sb.AppendLine($"*Created: {conversation.CreatedAt:yyyy-MM-dd HH:mm}*");
        sb.AppendLine();

        if (!string.IsNullOrWhiteSpace(conversation.SystemPrompt))
        {
            // Prefixing every line break with "> " keeps a multi-line prompt inside the
            // blockquote. For example, "a\nb" becomes "> **System Prompt:** a" followed by "> b".
            sb.AppendLine("> **System Prompt:** " + conversation.SystemPrompt.Replace("\n", "\n> "));
            sb.AppendLine();
        }

        sb.AppendLine("---");
        sb.AppendLine();

        foreach (var message in conversation.Messages)
        {
            if (message.Role == MessageRole.System) continue;

            // Any role other than User, including Tool, is labelled Assistant.
            var roleLabel = message.Role == MessageRole.User ? "**User**" : "**Assistant**";
            sb.AppendLine($"### {roleLabel}");
            sb.AppendLine();
            sb.AppendLine(message.Content);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    public string ExportToJson(Conversation conversation)
    {
        var export = ConversationToExport(conversation);
        return JsonSerializer.Serialize(export, JsonOptions);
    }

    public string ExportToPlainText(Conversation conversation)
    {
        var sb = new StringBuilder();
        sb.AppendLine(conversation.Title);
        // The underline matches the title length, so "Notes" gets "=====", and an empty title
        // gives an empty line.
        sb.AppendLine(new string('=', conversation.Title.Length));
        sb.AppendLine();

        foreach (var message in conversation.Messages)
        {
            if (message.Role == MessageRole.System) continue;

            var role = message.Role == MessageRole.User ? "User" : "Assistant";
            sb.AppendLine($"[{role}]");
            sb.AppendLine(message.Content);
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Wrapping the list in BackupExport gives the output the conversations array that
    /// ImportFromJsonAsync checks for.
    /// </summary>
    public string ExportAllToJson(IReadOnlyList<Conversation> conversations)
    {
        var backup = new BackupExport
        {
            Conversations = conversations.Select(ConversationToExport).ToList()
        };
        return JsonSerializer.Serialize(backup, JsonOptions);
    }

    public async Task<IReadOnlyList<Conversation>> ImportFromJsonAsync(string json, CancellationToken ct = default)
    {
        var imported = new List<Conversation>();

        // Invalid JSON makes JsonDocument.Parse throw before anything is stored. The parsed
        // document is only used to inspect the root's property names.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Check if it's a backup (has "conversations" array) or single export
        if (root.TryGetProperty("conversations", out _) || root.TryGetProperty("Conversations", out _))
        {
            // Either spelling of the property marks a backup. If the conversations value
            // deserializes to null, control falls through and the same JSON is read as a single
            // conversation.
            var backup = JsonSerializer.Deserialize<BackupExport>(json, JsonOptions);
            if (backup?.Conversations != null)
            {
                foreach (var export in backup.Conversations)
                {
                    var conv = await ImportConversationExportAsync(export, ct);
                    imported.Add(conv);
                }
                _logger.LogInformation("Imported {Count} conversations from backup", imported.Count);
                return imported;
            }
        }

        // Single conversation export
        var singleExport = JsonSerializer.Deserialize<ConversationExport>(json, JsonOptions);
        if (singleExport != null)
        {
            var conv = await ImportConversationExportAsync(singleExport, ct);
            imported.Add(conv);
            _logger.LogInformation("Imported 1 conversation");
        }

        return imported;
    }

    /// <summary>
    /// The conversation is stored before any message so that each message can take conversation.Id.
    /// The exported Id is not copied, so an import always adds conversations rather than replacing
    /// existing ones.
    /// </summary>
    private async Task<Conversation> ImportConversationExportAsync(ConversationExport export, CancellationToken ct)
    {
        var conversation = new Conversation
        {
            Title = export.Title,
            SystemPrompt = export.SystemPrompt,
            CreatedAt = export.CreatedAt,
            UpdatedAt = export.UpdatedAt
        };

        await _chatRepository.CreateConversationAsync(conversation, ct);

        foreach (var msgExport in export.Messages)
        {
            // Role names are parsed ignoring case, and an unknown name falls back to User:
            // "assistant" gives Assistant, while "Narrator" gives User.
            var role = Enum.TryParse<MessageRole>(msgExport.Role, true, out var parsedRole)
                ? parsedRole : MessageRole.User;

            var message = new Message
            {
                ConversationId = conversation.Id,
                Role = role,
                Content = msgExport.Content,
                TokenCount = msgExport.TokenCount,
                CreatedAt = msgExport.CreatedAt
            };

            await _chatRepository.AddMessageAsync(message, ct);
        }

        return conversation;
    }

    /// <summary>
    /// Roles are written as enum names so that the import's Enum.TryParse can read them back. Each
    /// message keeps only its role, content, token count and creation time.
    /// </summary>
    private static ConversationExport ConversationToExport(Conversation conversation)
    {
        return new ConversationExport
        {
            Id = conversation.Id,
            Title = conversation.Title,
            SystemPrompt = conversation.SystemPrompt,
            CreatedAt = conversation.CreatedAt,
            UpdatedAt = conversation.UpdatedAt,
            Messages = conversation.Messages.Select(m => new MessageExport
            {
                Role = m.Role.ToString(),
                Content = m.Content,
                TokenCount = m.TokenCount,
                CreatedAt = m.CreatedAt
            }).ToList()
        };
    }
}
