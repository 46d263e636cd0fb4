/*
 * Tests News and Tools on real files in fresh working folders. PublishFiles output is fed back
 * through MainCode.Service to check that what is published is what the downloader reads. The other
 * tests cover the chained audio scripts, age-based deleting and moving with include and exclude
 * filters, clean-up by file name, and exit-code handling for hidden console programs.
 */
using JBLibrary;
using ZendeZo;

namespace Downloader.Tests;

public class NewsTests
{
    /// <summary>
    /// Bare file names sorted ordinally, so digits come first and upper-case names before
    /// lower-case ones.
    /// </summary>
    private static string[] Names(string dir) =>
        Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    [Fact]
    public async Task PublishedFilesAndXmlAreWhatTheDownloaderReads()
    {
        string root = Helpers.NewWorkingFolder();
        File.WriteAllText("original.mp3", "lyd");
        using var server = new LocalServer();

        // Publishes under www/nyheter/mp3/44 a time-stamped copy, a plain nyheter.mp3 and
        // nyheter.xml.
        new News().PublishFiles("nyheter", "mp3", "44", Path.Combine(root, "original.mp3"), Path.Combine(root, "www"), server.Url.TrimEnd('/'), false);

        string folder = Path.Combine(root, "www", "nyheter", "mp3", "44");
        string stamped = Directory.GetFiles(folder, "nyheter_*.mp3").Single();
        Assert.Equal("lyd", File.ReadAllText(stamped));
        Assert.Equal("lyd", File.ReadAllText(Path.Combine(folder, "nyheter.mp3")));

        server.Routes["/nyheter/mp3/44/nyheter.xml"] = (200, File.ReadAllText(Path.Combine(folder, "nyheter.xml")));
        var service = new MainCode.Service { Name = "nyheter" };
        // The published XML's url points at the stamped file, its time is the stamp in the name,
        // and its size is the 3-byte length of "lyd".
        Assert.True(await service.GetXmlInfoAsync(new MainCode.Settings { serverPath = server.Url, format = "mp3", samplerate = "44" }));
        Assert.Equal(server.Url + "nyheter/mp3/44/" + Path.GetFileName(stamped), service.URL);
        Assert.Equal("nyheter_" + service.Time + ".mp3", Path.GetFileName(stamped));
        Assert.Equal("3", service.Filesize);
    }

    [Fact]
    public async Task AudioProcessingRunsTheScriptsInTurnOnTheFile()
    {
        string dir = Helpers.NewWorkingFolder();
        // Each fake script copies its input to its output and appends its own name, so the file's
        // lines record the call order.
        foreach (string name in new[] { "StandardFormat", "Normalize", "Process" })
            Helpers.Script(Path.Combine(dir, name + ".bat"), "cp \"$1\" \"$2\"; echo " + name + " >> \"$2\"");
        string file = Path.Combine(dir, "lyd.wav");
        File.WriteAllText(file, "lyd\n");
        var news = new News();

        Assert.True(await news.AudioProcessing(file, "", dir + Path.DirectorySeparatorChar));
        Assert.Equal(new[] { "lyd", "StandardFormat", "Normalize", "Process", "Normalize" }, File.ReadAllLines(file));
        // A missing input file makes AudioProcessing return false.
        Assert.False(await news.AudioProcessing(Path.Combine(dir, "borte.wav"), "", dir + Path.DirectorySeparatorChar));

        // Et skript som ikke lager noen fil lar filen stå.
        Helpers.Script(Path.Combine(dir, "Process.bat"), "exit 0");
        Assert.True(await news.AudioProcessing(file, "", dir + Path.DirectorySeparatorChar));
        // The other three steps still append their names.
        Assert.Equal(new[] { "lyd", "StandardFormat", "Normalize", "Process", "Normalize", "StandardFormat", "Normalize", "Normalize" }, File.ReadAllLines(file));
    }

    [Fact]
    public async Task OldFilesAreDeletedOrMovedByAgeIncludeExcludeAndDate()
    {
        string dir = Helpers.NewWorkingFolder();
        // Writes an empty file and backdates its last write time by the given number of hours.
        void File(string name, int hoursOld)
        {
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllText(path, "");
            System.IO.File.SetLastWriteTime(path, DateTime.Now.AddHours(-hoursOld));
        }
        File("nyheter_a.mp3", 5);
        File("nyheter_behold.mp3", 5);
        File("20261201_nyheter.mp3", 5);
        File("nyheter_ny.mp3", 0);
        File("sport.mp3", 5);
        File("Sport_Gammel.mp3", 5);
        var news = new News();

        // Files older than 2 hours whose name contains nyheter but not behold are deleted;
        // nyheter_ny is too new, and the name starting with digits is expected to stay as well.
        await news.Files_DeleteOldFilesAsync(dir, 2, "nyheter", "behold", true, false);
        Assert.Equal(new[] { "20261201_nyheter.mp3", "Sport_Gammel.mp3", "nyheter_behold.mp3", "nyheter_ny.mp3", "sport.mp3" }, Names(dir));

        string archive = Directory.CreateDirectory(Path.Combine(dir, "arkiv")).FullName;
        // The include sport also matches Sport_Gammel, and the test expects it to arrive in the
        // archive with a lower-case name.
        await news.Files_MoveOldFilesAsync(dir, archive, 2, "sport", "", false, false);
        Assert.Equal(new[] { "sport.mp3", "sport_gammel.mp3" }, Names(archive));
        Assert.Equal(new[] { "20261201_nyheter.mp3", "nyheter_behold.mp3", "nyheter_ny.mp3" }, Names(dir));
    }

    [Fact]
    public void RyddOppDeletesByIncludeAndExcludeOnTheFileName()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Helpers.NewWorkingFolder(), "nyheter")).FullName;
        foreach (string name in new[] { "nyheter_1.mp3", "nyheter_behold.mp3", "sport.mp3" })
            File.WriteAllText(Path.Combine(dir, name), "");
        var news = new News();

        // Files whose name contains an include entry and no exclude entry are deleted.
        news.RyddOppLokaltNYVERSJON(dir, new List<string> { "nyheter" }, new List<string> { "behold" }, false);
        Assert.Equal(new[] { "nyheter_behold.mp3", "sport.mp3" }, Names(dir));

        // A null include list deletes every file that is not excluded.
        news.RyddOppLokaltNYVERSJON(dir, null!, new List<string> { "behold" }, false);
        Assert.Equal(new[] { "nyheter_behold.mp3" }, Names(dir));
    }

    [Fact]
    public async Task RunHiddenConsoleIsTrueOnlyForAProgramThatExitsWithZero()
    {
        string dir = Helpers.NewWorkingFolder();
        var tools = new Tools();

        // Only exit code 0 counts as success; a non-zero code or a missing program gives false.
        Assert.True(await tools.RunHiddenConsoleAsync(Helpers.Script(Path.Combine(dir, "ok"), "exit 0"), ""));
        Assert.False(await tools.RunHiddenConsoleAsync(Helpers.Script(Path.Combine(dir, "feil"), "exit 3"), ""));
        Assert.False(await tools.RunHiddenConsoleAsync(Path.Combine(dir, "finnes_ikke"), ""));
    }
}
