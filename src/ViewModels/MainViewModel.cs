/*
 * Holds the viewer window's bindable state (loaded document, zoom, font, column mode and
 * colour/blink flags) and builds the display strings shown from it. Fields marked
 * ObservableProperty become generated properties that raise change notifications. The partial
 * On…Changed hooks re-raise notifications for the computed strings that read those properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using NfoViewer.Ansi;
using NfoViewer.Controls;

namespace NfoViewer.ViewModels;

/// <summary>One entry in the "column mode" picker.</summary>
public sealed record ColumnOption(string Label, ColumnMode Mode);

/// <summary>
/// State behind the viewer window: the loaded NFO, the chosen zoom, font and
/// column mode.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>The column modes offered in the toolbar dropdown.</summary>
    public static readonly ColumnOption[] ColumnOptions =
    {
        new("80 columns", ColumnMode.Standard80),
        new("SAUCE width", ColumnMode.Sauce),
        new("Auto-detect", ColumnMode.Auto),
        new("132 columns", ColumnMode.Wide132),
        new("40 columns", ColumnMode.Narrow40),
    };

    public IReadOnlyList<CharacterFont> Fonts { get; } = CharacterFont.Available;

    /// <summary>
    /// Returns the same static array as ColumnOptions, so every instance shares one list.
    /// </summary>
    public IReadOnlyList<ColumnOption> ColumnChoices => ColumnOptions;

    [ObservableProperty] private AnsiDocument? _document;
    [ObservableProperty] private double _zoom = 1.0;
    /// <summary>
    /// Starts on the first entry of ColumnOptions, the 80-column mode.
    /// </summary>
    [ObservableProperty] private ColumnOption _selectedColumns = ColumnOptions[0];
    [ObservableProperty] private CharacterFont _selectedFont = CharacterFont.Default;
    [ObservableProperty] private bool _iceColors = true;
    [ObservableProperty] private bool _aspectCorrection;
    [ObservableProperty] private bool _blinkEnabled = true;
    [ObservableProperty] private bool _blinkPhaseOn = true;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Rounds to a whole percent: Zoom 1.25 gives "125%", and 0.333 gives "33%".
    /// </summary>
    public string ZoomText => $"{Zoom * 100.0:0}%";

    public string Title => Document is null
        ? "ANSI / NFO Viewer"
        : $"{Document.FileName} — ANSI / NFO Viewer";

    /// <summary>One-line description of the loaded file, shown on the status bar.</summary>
    public string DocumentSummary => Document is null
        ? "No file loaded"
        : $"{Document.Columns} × {Document.Rows}   ·   {FormatSize(Document.FileSizeBytes)}";

    /// <summary>Release info from the SAUCE record, if there is one.</summary>
    public string SauceSummary
    {
        get
        {
            // Returns an empty string when nothing is loaded, but "No SAUCE record" when a
            // document lacks one.
            var sauce = Document?.Sauce;
            if (sauce is null)
                return Document is null ? "" : "No SAUCE record";

            // Blank or whitespace-only fields are skipped; DataTypeName is always added, so the
            // result is never empty here.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(sauce.Title)) parts.Add($"\"{sauce.Title}\"");
            if (!string.IsNullOrWhiteSpace(sauce.Author)) parts.Add($"by {sauce.Author}");
            if (!string.IsNullOrWhiteSpace(sauce.Group)) parts.Add($"of {sauce.Group}");
            if (!string.IsNullOrWhiteSpace(sauce.Date)) parts.Add(sauce.Date);
            parts.Add(sauce.DataTypeName);
            if (!string.IsNullOrWhiteSpace(sauce.FontName)) parts.Add(sauce.FontName);
            return string.Join("   ·   ", parts);
        }
    }

    public string BlinkModeLabel => IceColors ? "iCE colours" : "Blinking";

    private static string FormatSize(long bytes)
    {
        // Thresholds are binary: 1023 gives "1023 B", 1536 gives "1.5 KB", and 2621440 gives "2.5
        // MB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / (1024.0 * 1024.0):0.##} MB";
    }

    /// <summary>
    /// These three getters have no backing field, so without these calls the title and status bar
    /// would keep showing the previous file.
    /// </summary>
    partial void OnDocumentChanged(AnsiDocument? value)
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(DocumentSummary));
        OnPropertyChanged(nameof(SauceSummary));
    }

    /// <summary>
    /// ZoomText is derived from Zoom, so it needs its own notification.
    /// </summary>
    partial void OnZoomChanged(double value) => OnPropertyChanged(nameof(ZoomText));

    /// <summary>
    /// Keeps BlinkModeLabel in step with the IceColors toggle.
    /// </summary>
    partial void OnIceColorsChanged(bool value) => OnPropertyChanged(nameof(BlinkModeLabel));
}
