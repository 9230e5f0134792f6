/*
 * Renders Markdown text to an ANSI console by parsing it with Markdig and walking the resulting
 * block tree. Render hands each top-level block to RenderBlock, which picks a writer for that
 * block kind. Lists and quotes call back into RenderBlock with a larger depth, and paragraphs use
 * that depth for indentation. Inline content is flattened by InlineToMarkup and AppendInline into
 * a Spectre.Console markup string, with literal text escaped so square brackets in the source are
 * not read as markup tags. Code blocks skip markup and are written as plain Text inside a bordered
 * panel.
 */
using System.Text;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Spectre.Console;

namespace Telvizo.Cli.Helpers;

public static class MarkdownConsoleRenderer
{
    /// <summary>
    /// Built once in the static initializer and shared by every call to Render.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .Build();

    public static void Render(string markdown)
    {
        // Writes to the global console; the other overload accepts any IAnsiConsole.
        Render(markdown, AnsiConsole.Console);
    }

    public static void Render(string markdown, IAnsiConsole console)
    {
        // Null or empty input writes nothing, not even a blank line.
        if (string.IsNullOrEmpty(markdown))
            return;

        var document = Markdig.Markdown.Parse(markdown, Pipeline);
        foreach (var block in document)
        {
            RenderBlock(block, console, 0);
        }
    }

    private static void RenderBlock(Block block, IAnsiConsole console, int depth)
    {
        // Case order matters: FencedCodeBlock derives from CodeBlock, so it must be tested first
        // to keep its info string. Heading and paragraph blocks are leaf blocks too, so they must
        // come before the final LeafBlock guard. Container blocks not listed here, and leaf blocks
        // without inlines, are skipped silently.
        switch (block)
        {
            case HeadingBlock heading:
                RenderHeading(heading, console);
                break;

            case FencedCodeBlock fenced:
                RenderCodeBlock(fenced, fenced.Info, console);
                break;

            case CodeBlock code:
                RenderCodeBlock(code, null, console);
                break;

            case ParagraphBlock paragraph:
                RenderParagraph(paragraph, console, depth);
                break;

            case ListBlock list:
                RenderList(list, console, depth);
                break;

            case QuoteBlock quote:
                RenderQuote(quote, console, depth);
                break;

            case ThematicBreakBlock:
                // The rule is a fixed 40 characters wide, whatever the console width.
                console.MarkupLine("[grey]" + new string('─', 40) + "[/]");
                break;

            case LeafBlock leaf when leaf.Inline != null:
                console.MarkupLine(InlineToMarkup(leaf.Inline));
                break;
        }
    }

    private static void RenderHeading(HeadingBlock heading, IAnsiConsole console)
    {
        // Level 1 is cyan, level 2 magenta, and levels 3 to 6 yellow; the level is echoed as '#'
        // characters, so a level-2 heading prints "## Title" in bold magenta.
        var color = heading.Level switch
        {
            1 => "cyan",
            2 => "magenta",
            _ => "yellow"
        };

        var content = heading.Inline != null ? InlineToMarkup(heading.Inline) : string.Empty;
        // The blank line separates each heading from the content before it.
        console.WriteLine();
        console.MarkupLine($"[bold {color}]{new string('#', heading.Level)} {content}[/]");
    }

    private static void RenderCodeBlock(LeafBlock block, string? lang, IAnsiConsole console)
    {
        var content = ExtractCodeBlockText(block);
        // Text is used rather than Markup, so brackets in code print literally without escaping.
        var panel = new Panel(new Text(content))
            .Border(BoxBorder.Rounded)
            .BorderColor(Color.Grey);

        // For fenced blocks this is the info string after the opening fence; indented code blocks
        // pass null and get no header.
        if (!string.IsNullOrEmpty(lang))
            panel.Header($" {lang} ", Justify.Left);

        // The panel is sized to its content rather than stretched to the console width.
        panel.Expand = false;
        console.Write(panel);
    }

    private static void RenderParagraph(ParagraphBlock paragraph, IAnsiConsole console, int depth)
    {
        if (paragraph.Inline == null)
            return;

        var markup = InlineToMarkup(paragraph.Inline);
        // Two spaces per nesting level; top-level paragraphs have depth 0.
        var indent = new string(' ', depth * 2);
        console.MarkupLine($"{indent}{markup}");
    }

    private static void RenderList(ListBlock list, IAnsiConsole console, int depth)
    {
        // Numbers come from counting ListItemBlock children, so an ordered list prints 1., 2., 3.
        // in item order.
        var index = 0;
        foreach (var item in list)
        {
            if (item is ListItemBlock listItem)
            {
                index++;
                var bullet = list.IsOrdered ? $"{index}." : "•";
                var indent = new string(' ', depth * 2);

                // Handle each block in list item individually for proper inline handling
                var firstParagraph = true;
                // Only the item's first child, if it is a paragraph with inlines, goes on the
                // bullet line. Later children, such as extra paragraphs or nested lists, go
                // through RenderBlock at depth+1, which indents nested bullets two more spaces.
                foreach (var block in (ContainerBlock)listItem)
                {
                    if (firstParagraph && block is ParagraphBlock para && para.Inline != null)
                    {
                        var content = InlineToMarkup(para.Inline);
                        console.MarkupLine($"{indent}[cyan]{bullet}[/] {content}");
                        firstParagraph = false;
                    }
                    else
                    {
                        RenderBlock(block, console, depth + 1);
                        firstParagraph = false;
                    }
                }
            }
        }
    }

    private static void RenderQuote(QuoteBlock quote, IAnsiConsole console, int depth)
    {
        // Paragraphs get a grey "> " prefix and ignore depth. Other children go back through
        // RenderBlock, so a nested quote's paragraphs also get a single "> ".
        foreach (var block in (ContainerBlock)quote)
        {
            if (block is ParagraphBlock para && para.Inline != null)
            {
                var content = InlineToMarkup(para.Inline);
                console.MarkupLine($"[grey]> {content}[/]");
            }
            else
            {
                RenderBlock(block, console, depth + 1);
            }
        }
    }

    /// <summary>
    /// The result has its literal parts escaped, so callers embed it directly in MarkupLine
    /// strings.
    /// </summary>
    private static string InlineToMarkup(ContainerInline container)
    {
        var sb = new StringBuilder();
        foreach (var inline in container)
        {
            AppendInline(inline, sb);
        }
        return sb.ToString();
    }

    private static void AppendInline(Inline inline, StringBuilder buf)
    {
        // EmphasisInline and LinkInline are ContainerInlines, so they must come before the general
        // ContainerInline case to keep their styling.
        switch (inline)
        {
            case LiteralInline lit:
                buf.Append(Markup.Escape(lit.Content.ToString()));
                break;

            case CodeInline code:
                buf.Append("[yellow]`").Append(Markup.Escape(code.Content)).Append("`[/]");
                break;

            case EmphasisInline emphasis:
                var content = InlineToMarkup(emphasis);
                // The style follows the delimiter run length: "**x**" gives 2 and bold, "***x***"
                // gives 3 and bold italic, a single delimiter gives italic.
                var style = emphasis.DelimiterCount switch
                {
                    3 => "[bold italic]",
                    2 => "[bold]",
                    _ => "[italic]"
                };
                buf.Append(style).Append(content).Append("[/]");
                break;

            case LinkInline link:
                // Link text is converted recursively, so emphasis inside it keeps its style.
                var linkContent = InlineToMarkup(link);
                var url = link.Url ?? string.Empty;
                if (link.IsImage)
                {
                    // Images are not rendered, only their URL is shown
                    buf.Append("[grey](image: " + Markup.Escape(url) + ")[/]");
                }
                else
                {
                    buf.Append("[underline cyan]").Append(linkContent).Append("[/]");
                    if (!string.IsNullOrEmpty(url))
                        buf.Append(" [grey](").Append(Markup.Escape(url)).Append(")[/]");
                }
                break;

            case LineBreakInline line:
                // A hard break keeps its newline; a soft break, an ordinary wrapped source line,
                // becomes a space, so a paragraph reflows onto one line.
                buf.Append(line.IsHard ? "\n" : " ");
                break;

            case AutolinkInline autolink:
                buf.Append("[underline cyan]").Append(Markup.Escape(autolink.Url)).Append("[/]");
                break;

            case HtmlInline:
                // Strip HTML tags entirely for console (they don't render in Spectre.Console markup)
                break;

            case ContainerInline container:
                foreach (var child in container)
                {
                    AppendInline(child, buf);
                }
                break;

            default:
                // Any other inline falls back to its ToString text, escaped.
                var text = inline.ToString();
                if (!string.IsNullOrEmpty(text))
                    buf.Append(Markup.Escape(text));
                break;
        }
    }

    private static string ExtractCodeBlockText(LeafBlock block)
    {
        // A code block with no lines yields an empty panel body.
        if (block.Lines.Lines == null)
            return string.Empty;

        var lines = new List<string>(block.Lines.Count);
        for (int i = 0; i < block.Lines.Count; i++)
        {
            lines.Add(block.Lines.Lines[i].Slice.ToString());
        }
        // Trailing newlines are trimmed so the panel does not end with a blank row.
        return string.Join("\n", lines).TrimEnd('\n', '\r');
    }
}
