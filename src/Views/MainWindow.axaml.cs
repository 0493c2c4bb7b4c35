/*
 * Routes every way of opening art in the viewer window into OpenFile: the toolbar, the keyboard
 * shortcuts, drag-and-drop, the file picker and the recent-files flyout. OpenFile loads an
 * AnsiDocument at the model's selected column width and copies it into the MainViewModel, along
 * with any font and aspect settings that SAUCE supplies. The window follows whichever
 * MainViewModel is its DataContext and listens to its property changes. A change of width reloads
 * the file, and ice-color, blink or document changes start or stop the blink timer. Until a
 * MainViewModel is attached, OpenFile does nothing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NfoViewer.Ansi;
using NfoViewer.Controls;
using NfoViewer.Services;
using NfoViewer.ViewModels;

namespace NfoViewer.Views;

/// <summary>
/// The application window: toolbar up top, the canvas in a scroll viewer in the
/// middle, a status bar at the bottom. Menu/keyboard glue lives here rather than
/// in a ViewModel because it is all thin wiring to the canvas and dialogs.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly TimeSpan BlinkInterval = TimeSpan.FromMilliseconds(240);

    /// <summary>
    /// Glob patterns for the picker's "Text art" filter; the picker also offers an all-files
    /// filter, so other extensions can still be opened.
    /// </summary>
    private static readonly string[] ArtExtensions =
        ["*.ans", "*.ansi", "*.nfo", "*.asc", "*.diz", "*.txt", "*.bin", "*.ice", "*.cia", "*.idf", "*.mem"];

    private readonly DispatcherTimer _blinkTimer;
    private readonly RecentFiles _recentFiles = new(null);

    private MainViewModel? _model;
    private string? _currentPath;

    public MainWindow()
    {
        InitializeComponent();

        _blinkTimer = new DispatcherTimer { Interval = BlinkInterval };
        // Each tick only flips BlinkPhaseOn, and it is skipped while no model is attached.
        _blinkTimer.Tick += delegate { if (_model is not null) _model.BlinkPhaseOn = !_model.BlinkPhaseOn; };

        OpenButton.Click += async delegate { await PickAndOpenAsync(); };
        ZoomInButton.Click += delegate { Canvas.StepZoom(1); };
        ZoomOutButton.Click += delegate { Canvas.StepZoom(-1); };
        ZoomResetButton.Click += delegate { Canvas.SetZoom(1.0); };
        FitWidthButton.Click += delegate { FitWidth(); };

        _recentFiles.Changed += delegate { RebuildRecentMenu(); };
        // Built once here so the Recent button has a flyout before the list ever changes.
        RebuildRecentMenu();

        // Files can be dropped anywhere on the window.
        DragDrop.SetAllowDrop(this, true);
        // Direct plus Bubble means drags over child controls, such as the canvas, still reach
        // these window-level handlers.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        Opened += delegate { Canvas.Focus(); };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Detach from the previous model first; otherwise it would keep triggering reloads and
        // timer updates on this window.
        if (_model is not null) _model.PropertyChanged -= OnModelPropertyChanged;
        _model = DataContext as MainViewModel;
        if (_model is not null) _model.PropertyChanged += OnModelPropertyChanged;
        UpdateBlinkTimer();
    }

    /// <summary>Opens a file handed over on the command line.</summary>
    public void OpenInitialFile(string? path)
    {
        // A blank or nonexistent path is ignored silently, with no error banner.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            OpenFile(path);
    }

    private async Task PickAndOpenAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open ANSI / NFO file",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Text art") { Patterns = ArtExtensions }, FilePickerFileTypes.All],
        });

        if (files.Count > 0)
        {
            // Items without a local file-system path give null and are ignored.
            var local = files[0].TryGetLocalPath();
            if (local is not null) OpenFile(local);
        }
    }

    private void OpenFile(string path)
    {
        if (_model is null) return;
        try
        {
            // The width is read before loading, so the same file parsed at another width can lay
            // out differently; Reload relies on this.
            var columns = _model.SelectedColumns.Mode;
            var document = AnsiDocument.Load(path, columns);

            // State is updated only after Load succeeds, so a failed open keeps the previous
            // document and path.
            _currentPath = path;
            _model.ErrorMessage = null;
            ErrorBanner.IsVisible = false;
            _model.IceColors = document.IceColors;

            // SAUCE metadata, when present, overrides the viewer's defaults.
            var sauce = document.Sauce;
            // Without SAUCE, the font and aspect settings keep whatever values they already had.
            if (sauce is not null)
            {
                _model.SelectedFont = CharacterFont.ForLetterSpacing(sauce.LetterSpacing);
                _model.AspectCorrection = sauce.AspectRatio == SauceAspectRatio.Legacy;
            }

            _model.Document = document;
            _recentFiles.Add(path);
            EmptyState.IsVisible = false;
            UpdateBlinkTimer();
            Canvas.Focus();
        }
        catch (Exception ex)
        {
            _model.ErrorMessage = $"Could not open {Path.GetFileName(path)}: {ex.Message}";
            ErrorBanner.IsVisible = true;
            // Only missing or inaccessible files leave the recent list; a file that fails to parse
            // stays listed.
            if (ex is FileNotFoundException or DirectoryNotFoundException or UnauthorizedAccessException)
                _recentFiles.Remove(path);
        }
    }

    /// <summary>
    /// Replaces the whole flyout on every change rather than editing it in place.
    /// </summary>
    private void RebuildRecentMenu()
    {
        var menu = new MenuFlyout();
        if (_recentFiles.Entries.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "No recent files", IsEnabled = false });
        }
        else
        {
            foreach (var entry in _recentFiles.Entries)
            {
                var item = new MenuItem { Header = Path.GetFileName(entry.Path) };
                ToolTip.SetTip(item, entry.Path);
                // Each foreach iteration has its own entry variable, so every item opens its own
                // path.
                item.Click += delegate { OpenFile(entry.Path); };
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var clear = new MenuItem { Header = "Clear list" };
            clear.Click += delegate { _recentFiles.Clear(); };
            menu.Items.Add(clear);
        }
        RecentButton.Flyout = menu;
    }

    /// <summary>Re-reads the current file — used after changing width.</summary>
    private void Reload()
    {
        // Because _currentPath changes only on success, this re-opens the last file that loaded.
        if (_currentPath is not null) OpenFile(_currentPath);
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.SelectedColumns):
                Reload();
                break;
            case nameof(MainViewModel.IceColors):
            case nameof(MainViewModel.BlinkEnabled):
            case nameof(MainViewModel.Document):
                UpdateBlinkTimer();
                break;
        }
    }

    private void UpdateBlinkTimer()
    {
        // False when there is no model or no document; e.g. IceColors true turns blinking off even
        // if BlinkEnabled is true.
        var shouldRun = _model is { IceColors: false, BlinkEnabled: true, Document: { HasBlinkingCells: true } };
        // Nothing to do when the timer is already in the wanted state; this avoids resetting the
        // phase on every property change.
        if (shouldRun == _blinkTimer.IsEnabled) return;
        _blinkTimer.IsEnabled = shouldRun;
        // On stopping, the phase is forced on, so blinking cells are left in their visible state
        // rather than stuck hidden.
        if (!shouldRun && _model is not null) _model.BlinkPhaseOn = true;
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        // A drag is accepted as a copy only when it carries at least one file.
        e.DragEffects = e.DataTransfer.TryGetFiles()?.Any() == true ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        if (files is not null && files.Any())
        {
            // Only the first dropped file is opened.
            var local = files.First().TryGetLocalPath();
            if (local is not null) OpenFile(local);
        }
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Only Ctrl combinations are intercepted; anything unhandled falls through to the base
        // handler.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            switch (e.Key)
            {
                case Key.O:
                    // Started without awaiting, because key handlers are synchronous.
                    _ = PickAndOpenAsync();
                    e.Handled = true;
                    return;
                case Key.OemPlus:
                case Key.Add:
                    Canvas.StepZoom(1);
                    e.Handled = true;
                    return;
                case Key.OemMinus:
                case Key.Subtract:
                    Canvas.StepZoom(-1);
                    e.Handled = true;
                    return;
                case Key.D0:
                case Key.NumPad0:
                    Canvas.SetZoom(1.0);
                    e.Handled = true;
                    return;
                case Key.F:
                    FitWidth();
                    e.Handled = true;
                    return;
                case Key.R:
                    Reload();
                    e.Handled = true;
                    return;
            }
        }
        base.OnKeyDown(e);
    }

    private void FitWidth()
    {
        // The zoom is computed from the canvas's current laid-out width, so the result depends on
        // the window size.
        Canvas.SetZoom(Canvas.ZoomToFitWidth(Canvas.Bounds.Width));
    }
}
