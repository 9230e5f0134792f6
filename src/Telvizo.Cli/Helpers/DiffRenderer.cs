using DiffPlex.DiffBuilder;

namespace Telvizo.Cli.Helpers;

/// <summary>
/// One line of an inline (GitHub-style) diff. <see cref="Text"/> has no leading marker —
/// the caller decides how to colour / prefix.
/// </summary>
public record DiffLine(DiffLineKind Kind, string Text);

/// <summary>
/// Small wrapper over DiffPlex's inline builder. Whitespace-sensitive (code files).
/// </summary>
public static class DiffRenderer
{
    public static IReadOnlyList<DiffLine> Render(string before, string after)
    {
        // Null inputs are treated as empty text, so a new or deleted file diffs as all-added or
        // all-removed lines.
        var model = new InlineDiffBuilder().BuildDiffModel(before ?? string.Empty, after ?? string.Empty);
        var lines = new List<DiffLine>(model.Lines.Count);
        foreach (var piece in model.Lines)
        {
            var kind = piece.Type switch
            {
                DiffPlex.DiffBuilder.Model.ChangeType.Inserted => DiffLineKind.Add,
                DiffPlex.DiffBuilder.Model.ChangeType.Deleted => DiffLineKind.Remove,
                _ => DiffLineKind.Context
            };
            lines.Add(new DiffLine(kind, piece.Text ?? string.Empty));
        }
        return lines;
    }

    /// <summary>(additions, removals) counts. Context lines aren't counted.</summary>
    public static (int additions, int removals) Stats(string before, string after)
    {
        var additions = 0;
        var removals = 0;
        // Builds the full diff just to count lines. Calling Render and Stats on the same texts
        // diffs twice.
        foreach (var line in Render(before, after))
        {
            switch (line.Kind)
            {
                case DiffLineKind.Add: additions++; break;
                case DiffLineKind.Remove: removals++; break;
            }
        }
        return (additions, removals);
    }
}
