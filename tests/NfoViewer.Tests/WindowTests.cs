using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace NfoViewer.Tests;

/// <summary>The viewer's jobs, each through a window made as App makes it.</summary>
public class WindowTests
{
    [AvaloniaFact]
    public void Start_ShowsEmptyWindow()
    {
        var window = TestApp.Start();

        Assert.Equal("ANSI / NFO Viewer", window.Title);
        Assert.Contains("No file loaded", window.Texts());
        Assert.True(window.Find<StackPanel>("EmptyState").IsVisible);
    }
}
