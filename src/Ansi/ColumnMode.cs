namespace NfoViewer.Ansi;

/// <summary>
/// How the column count of a document is chosen.
/// </summary>
public enum ColumnMode
{
    Standard80,

    /// <summary>The width the SAUCE record gives, else 80.</summary>
    Sauce,

    /// <summary>The SAUCE width, else measured from the longest plain-text line.</summary>
    Auto,
    Wide132,
    Narrow40,
}
