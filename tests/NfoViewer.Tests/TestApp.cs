using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NfoViewer.Tests;
using NfoViewer.ViewModels;
using NfoViewer.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NfoViewer.Tests;

/// <summary>The real <see cref="App"/> on the headless platform with Skia drawing, and helpers for the window tests.</summary>
public static class TestApp
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("nfoviewer-tests").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        // the recent-files list goes to a temporary folder, not the user's own
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>Writes an art file into the test folder and returns its path.</summary>
    public static string WriteArt(string name, byte[] bytes)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Bytes of text whose characters are all below 256, such as escape codes and CP437.</summary>
    public static byte[] Bytes(string text) => System.Text.Encoding.Latin1.GetBytes(text);

    /// <summary>
    /// The art followed by a SAUCE record ("Skyline" by Vile of Blocktronics, 1996-07-04, font
    /// "IBM VGA"), and a one-line comment block before it when <paramref name="comment"/> is set.
    /// </summary>
    public static byte[] WithSauce(
        string art, byte dataType, byte fileType, ushort width, byte flags, uint fileSize = 0, bool comment = false)
    {
        var record = Bytes("SAUCE00Skyline".PadRight(42) + "Vile".PadRight(20) + "Blocktronics".PadRight(20) + "19960704");
        Array.Resize(ref record, 128);
        BitConverter.GetBytes(fileSize).CopyTo(record, 90);
        record[94] = dataType;
        record[95] = fileType;
        BitConverter.GetBytes(width).CopyTo(record, 96);
        record[104] = (byte)(comment ? 1 : 0);
        record[105] = flags;
        Bytes("IBM VGA").CopyTo(record, 106);
        return [.. Bytes(art), .. comment ? Bytes("COMNT" + new string('c', 64)) : [], .. record];
    }

    /// <summary>Makes the window as App does, hands it the file and shows it.</summary>
    public static MainWindow Start(string? path = null)
    {
        var window = new MainWindow { DataContext = new MainViewModel() };
        window.OpenInitialFile(path);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    public static MainViewModel Model(this Window window) => (MainViewModel)window.DataContext!;

    public static T Find<T>(this Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>The texts that the window's text blocks show.</summary>
    public static string?[] Texts(this Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToArray();

    /// <summary>Presses a key chord on the focused control.</summary>
    public static void Press(this Window window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPress(key, modifiers, PhysicalKey.None, null);
        window.KeyRelease(key, modifiers, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The colour drawn at a point of a control, in a newly rendered frame.</summary>
    public static Color PixelAt(this Window window, Control control, Point point)
    {
        var at = control.TranslatePoint(point, window)!.Value;
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        var offset = (int)at.Y * buffer.RowBytes + (int)at.X * 4;
        var rgba = new byte[4];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address + offset, rgba, 0, 4);
        return Color.FromRgb(rgba[0], rgba[1], rgba[2]);
    }
}
