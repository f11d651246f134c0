namespace MelveRo.Core.Services.Reports;

/// <summary>A polished, exportable report made of KPIs and tabular sections.</summary>
public sealed record ReportDoc(
    string Title,
    string Subtitle,
    IReadOnlyList<ReportKpi> Kpis,
    IReadOnlyList<ReportSection> Sections)
{
    public string Currency { get; init; } = "SAR";

    /// <summary>Filesystem-safe file name without extension.</summary>
    public string FileName => SafeName(Title + " " + DateTime.Now.ToString("yyyy-MM-dd"));

    /// <summary>
    /// Invalid file-name characters become '-', and then spaces do too, so "Q1/Q2 Sales" becomes
    /// "Q1-Q2-Sales".
    /// </summary>
    private static string SafeName(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
        return s.Replace(' ', '-');
    }
}

public sealed record ReportKpi(string Label, string Value, string? Note = null);

public sealed record ReportSection(
    string Title,
    IReadOnlyList<ReportCol> Cols,
    IReadOnlyList<ReportRow> Rows,
    string? Hint = null);

public sealed record ReportCol(string Title, ColKind Kind = ColKind.Text, bool Total = false);

/// <summary>A row is a positional tuple matching its section's columns.</summary>
public sealed class ReportRow
{
    public object[] Cells { get; }
    public ReportRow(params object[] cells) => Cells = cells;
    /// <summary>
    /// An out-of-range index yields null instead of throwing, so a row with fewer cells than its
    /// section's columns reads as blank there.
    /// </summary>
    public object? this[int i] => i >= 0 && i < Cells.Length ? Cells[i] : null;
}
