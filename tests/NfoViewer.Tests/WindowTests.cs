using System;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NfoViewer.Controls;
using Xunit;
using static NfoViewer.Tests.TestApp;

namespace NfoViewer.Tests;

/// <summary>The viewer's jobs, each through a window made as App makes it.</summary>
public class WindowTests
{
    /// <summary>100 rows, each numbered.</summary>
    private static readonly byte[] TallArt = Bytes(string.Concat(Enumerable.Range(0, 100).Select(i => $"line {i}\r\n")));

    private static void Click(Control control)
    {
        control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static ToggleButton Toggle(Window window, string content) =>
        window.GetVisualDescendants().OfType<ToggleButton>().Single(t => (string?)t.Content == content);

    [AvaloniaFact]
    public void Start_ShowsEmptyWindow()
    {
        var window = Start();

        Assert.Equal("ANSI / NFO Viewer", window.Title);
        Assert.Contains("No file loaded", window.Texts());
        Assert.True(window.Find<StackPanel>("EmptyState").IsVisible);
    }

    [AvaloniaFact]
    public void OpenInitialFile_OpensAnExistingFileAndIgnoresAMissingOne()
    {
        var window = Start(WriteArt("hello.ans", Bytes("hello\r\nworld\r\n")));

        Assert.Equal("hello.ans — ANSI / NFO Viewer", window.Title);
        Assert.Contains("80 × 2   ·   14 B", window.Texts());
        Assert.Contains("No SAUCE record", window.Texts());
        Assert.False(window.Find<StackPanel>("EmptyState").IsVisible);

        var empty = Start("/no/such/file.ans");
        Assert.Null(empty.Model().Document);
        Assert.False(empty.Find<Border>("ErrorBanner").IsVisible);
    }

    [AvaloniaFact]
    public void Drop_OpensTheDroppedFile()
    {
        var window = Start();
        var file = window.StorageProvider.TryGetFileFromPathAsync(WriteArt("dropped.nfo", Bytes("drop"))).Result!;
        var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.CreateFile(file));

        window.DragDrop(new Point(400, 300), RawDragEventType.DragEnter, transfer, DragDropEffects.Copy);
        window.DragDrop(new Point(400, 300), RawDragEventType.Drop, transfer, DragDropEffects.Copy);

        Assert.Equal("dropped.nfo", window.Model().Document?.FileName);
    }

    [AvaloniaFact]
    public void Canvas_DrawsTheArtInVgaColours()
    {
        var window = Start(WriteArt("red.ans", Bytes("\e[41m" + new string(' ', 80))));
        var canvas = window.Find<AnsiCanvas>("Canvas");

        Assert.Equal(Color.FromRgb(0xAA, 0, 0), window.PixelAt(canvas, new Point(canvas.Bounds.Width / 2, 8)));
        Assert.Equal(Color.FromRgb(0x0B, 0x0B, 0x0E), window.PixelAt(canvas, new Point(canvas.Bounds.Width / 2, 24)));
    }

    [AvaloniaFact]
    public void Sauce_ShowsItsSummaryAndAppliesItsFlags()
    {
        var window = Start(WriteArt("sauce.ans", WithSauce("art", dataType: 1, fileType: 1, width: 80, flags: 0b01010)));
        var model = window.Model();

        Assert.Contains("\"Skyline\"   ·   by Vile   ·   of Blocktronics   ·   19960704   ·   Character   ·   IBM VGA", window.Texts());
        Assert.False(model.IceColors);
        Assert.True(model.AspectCorrection);
        Assert.Equal("Px437 IBM VGA 8x16", model.SelectedFont.Family.Name);
        Assert.False(Toggle(window, "iCE").IsChecked);
        Assert.True(Toggle(window, "4:3").IsChecked);
    }

    [AvaloniaFact]
    public void WidthBox_ReloadsTheFileAtTheChosenWidth()
    {
        var window = Start(WriteArt("wide.asc", Bytes(new string('x', 60))));
        var box = window.Find<ComboBox>("ColumnsBox");

        box.SelectedItem = box.Items.Cast<ViewModels.ColumnOption>().Single(o => o.Label == "40 columns");

        Assert.Equal((40, 2), (window.Model().Document!.Columns, window.Model().Document!.Rows));
    }

    [AvaloniaFact]
    public void FontBox_ChangesTheCellSize()
    {
        var window = Start(WriteArt("font.ans", Bytes("font")));
        var canvas = window.Find<AnsiCanvas>("Canvas");
        var box = window.Find<ComboBox>("FontBox");
        Assert.Equal(new Size(9, 16), canvas.DisplayCellSize);

        box.SelectedIndex = 2;

        Assert.Equal(new Size(9, 8), canvas.DisplayCellSize);
        Assert.Equal(
            [("Px437 IBM VGA 9x16", 9, 16), ("Px437 IBM VGA 8x16", 8, 16), ("Px437 IBM VGA 9x8", 9, 8)],
            CharacterFont.Available.Select(f => (f.Family.Name, f.CellWidth, f.CellHeight)));
    }

    [AvaloniaFact]
    public void Zoom_ButtonsKeysAndWheelScaleTheCanvas()
    {
        var window = Start(WriteArt("zoom.ans", TallArt));
        var canvas = window.Find<AnsiCanvas>("Canvas");
        var model = window.Model();

        Click(window.Find<Button>("ZoomInButton"));
        Assert.Equal(("125%", 900.0), (model.ZoomText, canvas.Extent.Width));
        window.Press(Key.OemPlus, RawInputModifiers.Control);
        Assert.Equal("150%", model.ZoomText);
        window.Press(Key.OemMinus, RawInputModifiers.Control);
        Click(window.Find<Button>("ZoomOutButton"));
        Assert.Equal(("100%", 720.0), (model.ZoomText, canvas.Extent.Width));
        window.Press(Key.F, RawInputModifiers.Control);
        Assert.Equal(canvas.Bounds.Width, canvas.Extent.Width, 0.5);
        window.Press(Key.D0, RawInputModifiers.Control);
        Assert.Equal("100%", model.ZoomText);

        window.MouseWheel(canvas.TranslatePoint(new Point(100, 100), window)!.Value, new Vector(0, 1), RawInputModifiers.Control);
        Assert.Equal(("125%", 25.0), (model.ZoomText, canvas.Offset.Y));
        Click(window.Find<Button>("ZoomResetButton"));
        Assert.Equal("100%", model.ZoomText);
    }

    [AvaloniaFact]
    public void Toggles_SwitchIceColoursBlinkAndAspect()
    {
        var window = Start(WriteArt("blink.ans", Bytes("\e[5;41m" + new string(' ', 80))));
        var canvas = window.Find<AnsiCanvas>("Canvas");
        var model = window.Model();
        var cell = new Point(canvas.Bounds.Width / 2, 8);
        Assert.Equal(Color.FromRgb(0xFF, 0x55, 0x55), window.PixelAt(canvas, cell));

        Toggle(window, "iCE").IsChecked = false;
        Assert.Equal(Color.FromRgb(0xAA, 0, 0), window.PixelAt(canvas, cell));
        using var flipped = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        model.PropertyChanged += (_, e) => { if (e.PropertyName == "BlinkPhaseOn") flipped.Cancel(); };
        Dispatcher.UIThread.MainLoop(flipped.Token);
        Assert.False(model.BlinkPhaseOn);

        Toggle(window, "4:3").IsChecked = true;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(16 * 1.35, canvas.Extent.Height, 0.001);
    }

    [AvaloniaFact]
    public void Keys_ScrollTheCanvasWithinItsEnds()
    {
        var window = Start(WriteArt("tall.ans", TallArt));
        var canvas = window.Find<AnsiCanvas>("Canvas");
        var bottom = canvas.Extent.Height - canvas.Viewport.Height;

        window.Press(Key.Up);
        Assert.Equal(0, canvas.Offset.Y);
        window.Press(Key.Down);
        Assert.Equal(16, canvas.Offset.Y);
        window.Press(Key.PageDown);
        Assert.Equal(canvas.Viewport.Height, canvas.Offset.Y);
        Assert.Equal(canvas.Offset, window.Find<ScrollViewer>("Scroller").Offset);
        window.Press(Key.End);
        Assert.Equal(bottom, canvas.Offset.Y);
        window.Press(Key.Down);
        Assert.Equal(bottom, canvas.Offset.Y);
        window.Press(Key.Home);
        Assert.Equal(0, canvas.Offset.Y);
    }

    [AvaloniaFact]
    public void CtrlR_ReadsTheFileAgain()
    {
        var path = WriteArt("reload.ans", Bytes("one"));
        var window = Start(path);
        File.WriteAllBytes(path, Bytes("one\r\ntwo"));

        window.Press(Key.R, RawInputModifiers.Control);

        Assert.Equal(2, window.Model().Document!.Rows);
    }

    private static MenuItem[] RecentItems(Window window) =>
        ((MenuFlyout)window.Find<DropDownButton>("RecentButton").Flyout!).Items.OfType<MenuItem>().ToArray();

    [AvaloniaFact]
    public void RecentMenu_ReopensKeepsAndClearsTheList()
    {
        var window = Start(WriteArt("first.ans", Bytes("1")));
        var second = WriteArt("second.ans", Bytes("2"));
        window.OpenInitialFile(second);

        Assert.Equal(["second.ans", "first.ans"], RecentItems(window).Take(2).Select(i => i.Header));
        Assert.Equal(["second.ans", "first.ans"], RecentItems(Start()).Take(2).Select(i => i.Header));

        File.Delete(second);
        RecentItems(window)[0].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(window.Find<Border>("ErrorBanner").IsVisible);
        Assert.Equal("first.ans", RecentItems(window)[0].Header);

        RecentItems(window).Last().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal("No recent files", RecentItems(window).Single().Header);
        Assert.Equal("No recent files", RecentItems(Start()).Single().Header);
    }
}
