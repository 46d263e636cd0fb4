/*
 * Tests the shared static Log: lines queued for the screen are handed out once and in order, and
 * the log file gets ToAll, ToFile and throttled ToFileOnce lines. Each test drains the queue
 * first, because other tests write to it too. HtmlDownloader is tested against the local server
 * for a successful body, a refusal and a port nobody listens on.
 */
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

        // GetScreenLine ends every line with a newline, so splitting two lines gives three parts,
        // the last one empty.
        var lines = Log.GetScreenLine().Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        Assert.Equal(3, lines.Length);
        Assert.EndsWith("Test: en", lines[0]);
        Assert.EndsWith("Error Test: to InvalidOperationException: feil", lines[1]);
        Assert.Equal("", lines[2]);
        Assert.Equal("", Log.GetScreenLine());
    }

    [Fact]
    public void FileGetsTheLinesAndToFileOnceWritesAKeyOncePerInterval()
    {
        // The log file is written in the current directory, so a fresh working folder isolates it.
        string dir = Helpers.NewWorkingFolder();
        Log.GetScreenLine();

        Log.ToAllWarn("Varsel", "til skjerm og fil");
        Log.ToFile("BareFil", "bare til fil");
        for (int i = 0; i < 3; i++)
            Log.ToFileOnce("nøkkel", TimeSpan.FromMinutes(15), "Once", "én gang", null, Log.Level.Error);
        // A zero interval lets both calls write.
        Log.ToFileOnce("kort", TimeSpan.Zero, "Kort", "hver gang", null, Log.Level.Info);
        Log.ToFileOnce("kort", TimeSpan.Zero, "Kort", "hver gang", null, Log.Level.Info);

        string[] lines = File.ReadAllLines(Path.Combine(dir, "LogFile.log"));
        Assert.Contains(lines, l => l.EndsWith("Warn Varsel: til skjerm og fil"));
        Assert.Contains(lines, l => l.EndsWith("BareFil: bare til fil"));
        Assert.Single(lines, l => l.EndsWith("Error Once: én gang"));
        Assert.Equal(2, lines.Count(l => l.EndsWith("Kort: hver gang")));
        // ToFile bypasses the screen queue.
        Assert.DoesNotContain("bare til fil", Log.GetScreenLine());
    }
}

public class HtmlDownloaderTests
{
    [Fact]
    public void SendsTheCredentialsAndReturnsTheBody()
    {
        using var server = new LocalServer();
        server.Routes["/a.xml"] = (200, "<time>1</time>");

        string body = new HtmlDownloader().GetString_WithCredentials(server.Url + "a.xml?&user=u", "u", "p", 30);

        Assert.Equal("<time>1</time>", body);
        Assert.Equal(Helpers.Basic("u", "p"), server.Requests.Single().Authorization);
    }

    [Fact]
    public void ReturnsEmptyOnRefusalOrWhenNothingAnswers()
    {
        using var server = new LocalServer();
        // A 401 makes GetStringAsync throw, so the downloader returns an empty string.
        server.Routes["/a.xml"] = (401, "nei");
        var downloader = new HtmlDownloader();

        Assert.Equal("", downloader.GetString_WithCredentials(server.Url + "a.xml", "u", "feil", 30));
        // A free port with no listener makes the request fail, which also yields an empty string.
        Assert.Equal("", downloader.GetString_WithCredentials("http://127.0.0.1:" + Helpers.FreePort() + "/a.xml", "u", "p", 5));
    }
}
