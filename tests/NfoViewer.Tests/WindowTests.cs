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

    private static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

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
}
