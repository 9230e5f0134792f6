/*
 * Console output helpers. Each coloured writer sets Console.ForegroundColor, writes, then calls
 * ResetColor, so colours never leak into later output. WriteError goes to standard error, and the
 * other writers go to standard output. The class also has a table printer, a progress bar that
 * redraws in place, and formatters for byte sizes and relative times.
 */
namespace Telvizo.Cli.Helpers;

public static class ConsoleFormat
{
    public static void WriteHeader(string text)
    {
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine(text);
        Console.ResetColor();
    }

    public static void WriteDim(string text)
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.Write(text);
        Console.ResetColor();
    }

    public static void WriteDimLine(string text)
    {
        Console.ForegroundColor = ConsoleColor.DarkGray;
        Console.WriteLine(text);
        Console.ResetColor();
    }

    public static void WriteSuccess(string text)
    {
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine(text);
        Console.ResetColor();
    }

    public static void WriteError(string text)
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.Error.WriteLine(text);
        Console.ResetColor();
    }

    public static void WriteWarning(string text)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine(text);
        Console.ResetColor();
    }

    /// <summary>
    /// Minimal fixed-width table printer. Columns are padded to the widest cell; widths are
    /// recomputed per call, which is fine for interactive listing sizes.
    /// </summary>
    public static void WriteTable(string[] headers, List<string[]> rows)
    {
        // An empty row list prints only "(none)", with no header row.
        if (rows.Count == 0)
        {
            WriteDimLine("  (none)");
            return;
        }

        // The header count fixes the number of columns. Extra cells in a row are ignored, and
        // missing or null cells are treated as empty. For example, headers Name and Size with one
        // row of "a" and "12345" give widths 4 and 5.
        var colCount = headers.Length;
        var widths = new int[colCount];
        for (var c = 0; c < colCount; c++)
            widths[c] = headers[c].Length;
        foreach (var row in rows)
        {
            for (var c = 0; c < colCount && c < row.Length; c++)
                widths[c] = Math.Max(widths[c], (row[c] ?? "").Length);
        }

        // The header and its dash underline are drawn in dark gray. Columns are separated by two
        // spaces, with none after the last column.
        Console.ForegroundColor = ConsoleColor.DarkGray;
        for (var c = 0; c < colCount; c++)
        {
            Console.Write(headers[c].PadRight(widths[c]));
            if (c < colCount - 1)
                Console.Write("  ");
        }
        Console.WriteLine();
        for (var c = 0; c < colCount; c++)
        {
            Console.Write(new string('-', widths[c]));
            if (c < colCount - 1)
                Console.Write("  ");
        }
        Console.WriteLine();
        Console.ResetColor();

        foreach (var row in rows)
        {
            for (var c = 0; c < colCount; c++)
            {
                // Short rows are padded with empty cells so every line lines up with the header.
                var cell = c < row.Length ? row[c] ?? "" : "";
                Console.Write(cell.PadRight(widths[c]));
                if (c < colCount - 1)
                    Console.Write("  ");
            }
            Console.WriteLine();
        }
    }

    /// <summary>0.0–1.0 progress bar. Call with the same console, overwriting the previous line.</summary>
    public static void WriteProgressBar(double fraction, string suffix = "")
    {
        const int width = 30;
        // Both values are truncated. A fraction of 0.5 gives 15 '#', 15 '-' and "50%", while 0.999
        // gives 29 '#' and "99%". Fraction is expected to lie between 0 and 1.
        var filled = (int)(fraction * width);
        var blank = width - filled;
        var pct = (int)(fraction * 100);
        // The carriage return moves back to the start of the line so each call overwrites the
        // previous bar.
        Console.Write("\r  [");
        Console.ForegroundColor = ConsoleColor.Green;
        Console.Write(new string('#', filled));
        Console.ResetColor();
        Console.Write(new string('-', blank));
        // The percentage is right-aligned in three characters, so the bar stays the same width
        // from 0% to 100%.
        Console.Write($"] {pct,3}%");
        if (!string.IsNullOrEmpty(suffix))
            Console.Write("  " + suffix);
        // A newline is written only at completion, so later output starts on a fresh line.
        if (fraction >= 1.0)
            Console.WriteLine();
    }

    /// <summary>
    /// Units are binary, in steps of 1024. For example, 1536 gives "1.5 KB", 1048576 gives "1.0
    /// MB", and 1073741824 gives "1.00 GB".
    /// </summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):F2} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):F1} MB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):F1} KB",
        _ => $"{bytes} B"
    };

    public static string FormatRelativeTime(DateTime utcTime)
    {
        // utcTime must be UTC for the difference to be correct. A 90-minute gap gives "1h ago",
        // and a 45-day gap falls through to a local-time date.
        var delta = DateTime.UtcNow - utcTime;
        if (delta.TotalMinutes < 1) return "just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays < 30) return $"{(int)delta.TotalDays}d ago";
        return utcTime.ToLocalTime().ToString("yyyy-MM-dd");
    }
}
