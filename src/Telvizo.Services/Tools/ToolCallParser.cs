using System.Text.RegularExpressions;
using System.Text.Json;
using Telvizo.Core.Models;

namespace Telvizo.Services.Tools;

/// <summary>
/// Parses structured tool calls from LLM response text.
/// Handles multiple formats since different models emit different syntax:
///   Format 1 (XML):     <tool_call><name>x</name><arguments><p>v</p></arguments></tool_call>
///   Format 2 (JSON):    {"name": "x", "arguments": {"p": "v"}}
///   Format 3 (Bare XML): <name>x</name><p>v</p>
/// </summary>
public static partial class ToolCallParser
{
    // --- Compiled regexes ---

    // Format 1: wrapped in <tool_call>
    [GeneratedRegex(@"<tool_call>\s*(.*?)\s*(?:</tool_call>|$)", RegexOptions.Singleline)]
    private static partial Regex CreateToolCallRegex();
    private static readonly Regex ToolCallRegex = CreateToolCallRegex();

    // Format 3: bare XML — <name>toolname</name> followed by argument tags
    [GeneratedRegex(@"<name>\s*(.*?)\s*</name>", RegexOptions.Singleline)]
    private static partial Regex CreateNameRegex();
    private static readonly Regex NameRegex = CreateNameRegex();

    // Format 1 + 3: <arguments> ... </arguments> with individual tags
    [GeneratedRegex(@"<(\w+)>(.*?)</\1>", RegexOptions.Singleline)]
    private static partial Regex CreateArgumentRegex();
    private static readonly Regex ArgumentRegex = CreateArgumentRegex();

    // Key-value lines: "key=value" or "key: value" at start of a line (Format 4)
    [GeneratedRegex(@"^(\w+)\s*[:=]\s*(.+)$", RegexOptions.Multiline)]
    private static partial Regex CreateKeyValueRegex();
    private static readonly Regex KeyValueRegex = CreateKeyValueRegex();

    // Known tool names and their parameter names
    private static readonly Dictionary<string, string[]> KnownToolParams = new(StringComparer.OrdinalIgnoreCase)
    {
        ["read_file"] = ["path"],
        ["write_file"] = ["path", "content"],
        ["edit_file"] = ["path", "old_text", "new_text"],
        ["delete_file"] = ["path"],
        ["list_directory"] = ["path"],
        ["project_structure"] = ["path", "depth"],
        ["run_command"] = ["command"],
        ["search_code"] = ["pattern", "path"],
    };

    /// <summary>
    /// Checks if the text contains tool call markup that can be parsed.
    /// </summary>
    public static bool ContainsToolCall(string text)
    {
        // Format 1: explicit <tool_call> tags
        if (text.Contains("<tool_call>", StringComparison.Ordinal))
            return true;

        // Format 3: bare XML with known tool name
        var nameMatch = NameRegex.Match(text);
        if (nameMatch.Success)
        {
            var toolName = nameMatch.Groups[1].Value.Trim();
            if (KnownToolParams.ContainsKey(toolName))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Attempts to parse a tool call from the response text.
    /// Returns null if no valid tool call is found.
    /// Tries multiple parsing strategies in order of specificity.
    /// </summary>
    public static ToolCall? Parse(string text)
    {
        // Try Format 1 (explicit tags) first
        var match = ToolCallRegex.Match(text);
        if (match.Success)
        {
            var inner = match.Groups[1].Value;
            var result = TryParseInner(inner);
            if (result is not null)
                return result;
        }

        // Try Format 3 (bare XML) — the model emits <name>x</name> without <tool_call> wrapper
        var nameMatch = NameRegex.Match(text);
        if (nameMatch.Success)
        {
            var toolName = nameMatch.Groups[1].Value.Trim();
            if (KnownToolParams.ContainsKey(toolName))
            {
                // Take everything from <name> onward as the tool call block
                var inner = text[nameMatch.Index..];
                return ParseXmlFormat(inner, NameRegex.Match(inner));
            }
        }

        return null;
    }

    private static ToolCall? TryParseInner(string inner)
    {
        // Try XML format first
        var nameMatch = NameRegex.Match(inner);
        if (nameMatch.Success)
            return ParseXmlFormat(inner, nameMatch);

        // Try JSON format
        var jsonResult = TryParseJsonFormat(inner);
        if (jsonResult is not null)
            return jsonResult;

        // Try plain text format (tool name as first line)
        var plainResult = TryParsePlainTextFormat(inner);
        if (plainResult is not null)
            return plainResult;

        return null;
    }

    /// <summary>
    /// Parses XML format: &lt;name&gt;tool&lt;/name&gt;&lt;arguments&gt;&lt;p&gt;v&lt;/p&gt;&lt;/arguments&gt;
    /// </summary>
    private static ToolCall ParseXmlFormat(string inner, Match nameMatch)
    {
        var call = new ToolCall
        {
            Name = nameMatch.Groups[1].Value.Trim()
        };

        // Extract arguments
        var argsStart = inner.IndexOf("<arguments>", StringComparison.Ordinal);
        var argsEnd = inner.IndexOf("</arguments>", StringComparison.Ordinal);

        // Without an <arguments> wrapper (the bare format) the argument tags follow the name tag.
        var argsBlock = argsStart >= 0
            ? (argsEnd >= 0 ? inner[(argsStart + 11)..argsEnd] : inner[(argsStart + 11)..])
            : inner[(nameMatch.Index + nameMatch.Length)..];

        foreach (Match m in ArgumentRegex.Matches(argsBlock))
        {
            var paramName = m.Groups[1].Value;
            var paramValue = m.Groups[2].Value;
            if (paramName != "arguments")
                call.Arguments[paramName] = paramValue;
        }

        return call;
    }

    /// <summary>
    /// Parses JSON format: {"name": "tool_name", "arguments": {"key": "value"}}
    /// </summary>
    private static ToolCall? TryParseJsonFormat(string inner)
    {
        var trimmed = inner.Trim();
        if (!trimmed.StartsWith('{')) return null;

        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;

            var name = root.TryGetProperty("name", out var nameProp)
                ? nameProp.GetString()
                : null;

            if (string.IsNullOrWhiteSpace(name))
                return null;

            var call = new ToolCall { Name = name };

            // Extract arguments object
            var argsElement = root.TryGetProperty("arguments", out var argsProp)
                ? argsProp
                : root.TryGetProperty("parameters", out var paramsProp)
                    ? paramsProp
                    : default(JsonElement?);

            if (argsElement is JsonElement { ValueKind: JsonValueKind.Object } args)
            {
                foreach (var arg in args.EnumerateObject())
                {
                    call.Arguments[arg.Name] = arg.Value.ToString();
                }
            }
            else
            {
                // Try flat JSON where arguments are at the root level (no "arguments"/"parameters" wrapper)
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.Name is not ("name" or "arguments" or "parameters"))
                    {
                        call.Arguments[prop.Name] = prop.Value.ToString();
                    }
                }
            }

            return call;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses plain-text format where tool name is the first line and arguments follow:
    /// read_file
    /// path=src/main.py
    /// 
    /// Or with named arguments as key=value or key: value on subsequent lines.
    /// </summary>
    private static ToolCall? TryParsePlainTextFormat(string inner)
    {
        var lines = inner.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0) return null;

        var toolName = lines[0].Trim().TrimEnd('(', ')');

        if (!KnownToolParams.TryGetValue(toolName, out _))
            return null;

        var call = new ToolCall { Name = toolName };

        if (lines.Length <= 1) return call;

        // Extract key-value pairs from remaining lines
        var keyValues = new List<(string Key, string Value)>();
        for (var i = 1; i < lines.Length; i++)
        {
            var kvMatch = KeyValueRegex.Match(lines[i]);
            if (kvMatch.Success)
            {
                keyValues.Add((kvMatch.Groups[1].Value, kvMatch.Groups[2].Value));
            }
        }

        if (keyValues.Count > 0)
        {
            foreach (var (key, value) in keyValues)
            {
                call.Arguments[key] = value;
            }
        }
        else
        {
            // No key-value pairs found — try positional args in known param order
            var values = lines.Skip(1).ToArray();
            var paramNames = KnownToolParams[toolName];

            for (var i = 0; i < Math.Min(values.Length, paramNames.Length); i++)
            {
                call.Arguments[paramNames[i]] = values[i];
            }
        }

        return call;
    }

    /// <summary>
    /// Extracts non-tool-call text from the response.
    /// </summary>
    public static string ExtractTextBeforeToolCall(string text)
    {
        // Try explicit tag format first
        var tagIndex = text.IndexOf("<tool_call>", StringComparison.Ordinal);
        if (tagIndex >= 0)
            return text[..tagIndex].TrimEnd();

        // Try bare XML format: find where <name>toolname</name> begins
        var nameMatch = NameRegex.Match(text);
        if (nameMatch.Success)
        {
            var toolName = nameMatch.Groups[1].Value.Trim();
            if (KnownToolParams.ContainsKey(toolName))
                return text[..nameMatch.Index].TrimEnd();
        }

        return text;
    }
}
