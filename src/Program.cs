using System;
using Avalonia;

namespace NfoViewer;

/// <summary>Starts the viewer; the first argument, if any, names a file to open.</summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
