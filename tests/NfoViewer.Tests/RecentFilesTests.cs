using System.IO;
using System.Linq;
using NfoViewer.Services;
using Xunit;

namespace NfoViewer.Tests;

public class RecentFilesTests
{
    [Fact]
    public void Add_KeepsTenNewestWithoutDuplicates()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "list", "recent.json");
        var recent = new RecentFiles(file);

        foreach (var i in Enumerable.Range(0, 12))
        {
            recent.Add($"/art/{i}.ans");
        }
        recent.Add("/art/5.ans");

        Assert.Equal(["5", "11", "10", "9", "8", "7", "6", "4", "3", "2"], recent.Entries.Select(e => Path.GetFileNameWithoutExtension(e.Path)));
        Assert.Equal(10, new RecentFiles(file).Entries.Count);
        File.WriteAllText(file, "not json");
        Assert.Empty(new RecentFiles(file).Entries);
    }
}
