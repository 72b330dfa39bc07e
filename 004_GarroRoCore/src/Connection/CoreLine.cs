namespace GarroRo.Core.Connection;

/// <summary>
/// Handling of single output lines a proxy core prints while it runs (sing-box
/// INFO/ERROR).
/// </summary>
public static class CoreLine
{
    /// <summary>
    /// Counted in UTF-16 chars before the ellipsis is appended, so a summary is at most 201 chars.
    /// </summary>
    private const int MaxLength = 200;

    /// <summary>Lines that signal a failed connection rather than progress.</summary>
    public static bool IsFailure(string line)
        => line.Contains("failed", StringComparison.OrdinalIgnoreCase)
        || line.Contains("[Error]", StringComparison.Ordinal)
        || line.Contains("error:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shortens a single log line for display in an error message: drops the
    /// timestamp and level tag (these already live in the log file) and caps the
    /// length so one entry can't flood the UI.
    /// </summary>
    public static string Summarize(string line)
    {
        var text = line.Trim();

        // "2026-07-19 03:13:40 [Error] sing-box not running: ..."
        var tag = text.IndexOf("] ", StringComparison.Ordinal);
        // Only the first "] " is used, so a message that itself contains "] " after the tag is
        // kept whole.
        if (tag >= 0) text = text[(tag + 2)..];

        // A line may still open with a bracketed origin — keep the part after it.
        if (text.StartsWith('['))
        {
            var origin = text.IndexOf("] ", StringComparison.Ordinal);
            // Requires origin > 0, so a line made only of "] " is left alone.
            if (origin > 0) text = text[(origin + 2)..];
        }

        // "dns: exchange > failed to query dns transport: ..." → the last two segments
        var segments = text.Split(" > ");
        // For example "a > b > c > d" becomes "c > d"; one or two segments are left as they are.
        if (segments.Length > 2)
            text = string.Join(" > ", segments[^2..]);

        // The cut can split a surrogate pair.
        return text.Length > MaxLength ? text[..MaxLength] + "…" : text;
    }
}
