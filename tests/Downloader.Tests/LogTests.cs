using JBLibrary;

namespace Downloader.Tests;

public class LogTests
{
    [Fact]
    public void ScreenLinesAreHandedOutOnceInOrder()
    {
        Log.GetScreenLine();
        Log.ToAll("Test", "en");
        Log.ToAllError("Test", "to", new InvalidOperationException("feil"));

        var lines = Log.GetScreenLine().Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        Assert.Equal(3, lines.Length);
        Assert.EndsWith("Test: en", lines[0]);
        Assert.EndsWith("Test: to InvalidOperationException: feil", lines[1]);
        Assert.Equal("", Log.GetScreenLine());
    }
}
