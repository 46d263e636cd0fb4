/*
 * End-to-end tests of MainCode's downloader against a local HTTP server, configured through
 * Settings.ini in a fresh working folder or through Settings objects built directly. They cover
 * XML polling and change detection, file naming, the pre and post scripts, retrying a failed file
 * and settings validation. MainCode's Shutdown, updateNow and FormLabelText are static, so the
 * StartUp test sets and resets them around its background loop.
 */
using System.Reflection;
using JBLibrary;
using ZendeZo;

namespace Downloader.Tests;

public class DownloadTests
{
    /// <summary>
    /// One-ad service XML with the size fixed at 3; the tests vary only time and url.
    /// </summary>
    private static string Xml(string time, string url) => "<ads><ad><time>" + time + "</time><size>3</size><url>" + url + "</url></ad></ads>";

    /// <summary>
    /// Invokes MainCode's private static Process by reflection and returns its Task, so one full
    /// check can be awaited.
    /// </summary>
    private static Task Process(MainCode.Settings settings) =>
        (Task)typeof(MainCode).GetMethod("Process", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { settings })!;

    [Fact]
    public void StartUpDownloadsNewFilesAndFollowsChangesOnLastNedNå()
    {
        using var server = new LocalServer();
        string dir = Helpers.NewWorkingFolder();
        string target = Directory.CreateDirectory(Path.Combine(dir, "ut")).FullName;
        // A file in the temp folder that StartUp is expected to delete.
        string leftover = Path.Combine(Path.GetTempPath(), "gammel_downloader.tmp");
        File.WriteAllText(leftover, "");
        // Server, Tjeneste, Format and SampleRate give the XML path /oppstart/mp3/44/oppstart.xml;
        // KopierTil ends in a separator, so it names a folder and the file is saved there as
        // oppstart.mp3.
        string settings = "Server=" + server.Url + "\nBrukernavn=bruker\nPassord=hemmelig\nFormat=mp3\nSampleRate=44\n"
                        + "Tjeneste=oppstart\nKopierTil=" + target + Path.DirectorySeparatorChar + "\nMinutter=10\n";
        File.WriteAllText("Settings.ini", settings);
        server.Routes["/oppstart/mp3/44/oppstart.xml"] = (200, Xml("1", server.Url + "filer/oppstart_1.mp3"));
        server.Routes["/filer/oppstart_1.mp3"] = (200, "en");
        server.Routes["/filer/oppstart_2.mp3"] = (200, "to");
        string file = Path.Combine(target, "oppstart.mp3");

        MainCode.Shutdown = false;
        _ = Task.Run(MainCode.StartUp);
        try
        {
            // The countdown text in FormLabelText means the first check has finished.
            Helpers.WaitFor(() => File.Exists(file) && MainCode.FormLabelText.StartsWith("Neste sjekk"));
            Assert.Equal("en", File.ReadAllText(file));
            Assert.False(File.Exists(leftover));
            var download = server.Requests.Single(r => r.PathAndQuery.StartsWith("/filer/"));
            Assert.Equal(Helpers.Basic("bruker", "hemmelig"), download.Authorization);
            // The file request carries a query with user, machine name, version, service name and
            // format.
            Assert.EndsWith("?&user=bruker&machinename=" + Environment.MachineName + "&version=4.7&filename=oppstart&format=mp3", download.PathAndQuery);
            Assert.Equal(Helpers.Basic("bruker", "hemmelig"), server.Requests.First().Authorization);

            // Samme XML: ingen ny nedlasting. Ny Tjeneste i Settings.ini brukes ved neste sjekk.
            File.WriteAllText("Settings.ini", settings + "Tjeneste=sport\n");
            // updateNow starts the next check without waiting the ten minutes.
            MainCode.updateNow = true;
            Helpers.WaitFor(() => server.Count("/sport/mp3/44/sport.xml") == 1 && MainCode.FormLabelText.StartsWith("Neste sjekk"));
            Assert.Equal(1, server.Count("/filer/"));

            // Ny <time>: lastes ned igjen.
            server.Routes["/oppstart/mp3/44/oppstart.xml"] = (200, Xml("2", server.Url + "filer/oppstart_2.mp3"));
            MainCode.updateNow = true;
            Helpers.WaitFor(() => File.Exists(file) && File.ReadAllText(file) == "to");
        }
        finally
        {
            MainCode.Shutdown = true;
        }
    }

    [Fact]
    public async Task GetXmlInfoReportsOnlyChangedXmlWithAUrl()
    {
        using var server = new LocalServer();
        // Without a samplerate, the XML path has no samplerate segment.
        var settings = new MainCode.Settings { serverPath = server.Url, format = "mp3" };
        var service = new MainCode.Service { Name = "endring" };
        string path = "/endring/mp3/endring.xml";

        server.Routes[path] = (200, Xml("1", server.Url + "a.mp3"));
        // The first fetch counts as a change, the same XML again does not, and the url is kept on
        // the service.
        Assert.True(await service.GetXmlInfoAsync(settings));
        Assert.False(await service.GetXmlInfoAsync(settings));
        Assert.Equal(server.Url + "a.mp3", service.URL);

        server.Routes[path] = (200, Xml("2", server.Url + "a.mp3"));
        Assert.True(await service.GetXmlInfoAsync(settings));
        server.Routes[path] = (200, Xml("2", server.Url + "b.mp3"));
        Assert.True(await service.GetXmlInfoAsync(settings));

        server.Routes[path] = (200, Xml("3", "x"));
        // A url of just "x" reports false despite the new time, and so does a route that no longer
        // exists.
        Assert.False(await service.GetXmlInfoAsync(settings));
        server.Routes.TryRemove(path, out _);
        Assert.False(await service.GetXmlInfoAsync(settings));
    }

    [Fact]
    public async Task FilesAreNamedByFormatNavnOrKopierTilAndExternalProgramsRunAround()
    {
        using var server = new LocalServer();
        string dir = Helpers.NewWorkingFolder();
        // A fresh Guid as time makes every Process call see a changed XML.
        server.Routes["/navn/mp3/navn.xml"] = (200, Xml(Guid.NewGuid().ToString(), server.Url + "navn_1.mp3"));
        server.Routes["/navn_1.mp3"] = (200, "lyd");
        string trace = Path.Combine(dir, "spor");
        var settings = new MainCode.Settings
        {
            serverPath = server.Url, informationstring = "?", format = "mp3", FormatName = ".wav", destinationDirectory = dir,
            externalFilePre = Helpers.Script(Path.Combine(dir, "pre"), "test -e navn.wav && echo feil >> spor; echo pre >> spor"),
            externalFilePost = Helpers.Script(Path.Combine(dir, "post"), "test -e navn.wav && echo post >> spor"),
            ServiceList = { new MainCode.Service { Name = "navn" } }
        };

        await Process(settings);
        Assert.Equal("lyd", File.ReadAllText(Path.Combine(dir, "navn.wav")));
        Assert.Equal(new[] { "pre", "post" }, File.ReadAllLines(trace));

        // KopierTil som peker på en fil brukes som den er.
        server.Routes["/navn/mp3/navn.xml"] = (200, Xml(Guid.NewGuid().ToString(), server.Url + "navn_1.mp3"));
        settings.destinationDirectory = Path.Combine(dir, "fast.mp2");
        settings.externalFilePre = settings.externalFilePost = "";
        await Process(settings);
        Assert.Equal("lyd", File.ReadAllText(Path.Combine(dir, "fast.mp2")));
    }

    [Fact]
    public async Task AFileThatCannotBeHadIsCountedAndTheOthersStillDownload()
    {
        using var server = new LocalServer();
        string dir = Helpers.NewWorkingFolder();
        // borte.wav has no route, so its download fails while her.wav is still saved.
        server.Routes["/borte/wav/borte.xml"] = (200, Xml(Guid.NewGuid().ToString(), server.Url + "borte.wav"));
        server.Routes["/her/wav/her.xml"] = (200, Xml(Guid.NewGuid().ToString(), server.Url + "her.wav"));
        server.Routes["/her.wav"] = (200, "lyd");
        var settings = new MainCode.Settings
        {
            serverPath = server.Url, informationstring = "?", format = "wav", destinationDirectory = dir,
            ServiceList = { new MainCode.Service { Name = "borte" }, new MainCode.Service { Name = "her" } }
        };
        // Drains the shared screen queue so that the assertion below sees only this run.
        Log.GetScreenLine();

        await Process(settings);

        Assert.True(File.Exists(Path.Combine(dir, "her.wav")));
        Assert.False(File.Exists(Path.Combine(dir, "borte.wav")));
        // The failure is summed up as one Error line with the count.
        Assert.Contains("Error Process: Nedlastingen feilet for 1 fil.", Log.GetScreenLine());

        // Samme XML: filen som feilet prøves igjen ved neste sjekk.
        server.Routes["/borte.wav"] = (200, "lyd");
        await Process(settings);
        Assert.True(File.Exists(Path.Combine(dir, "borte.wav")));
    }

    [Fact]
    public void SettingsErrorsAreLoggedAndTheReadFails()
    {
        string dir = Helpers.NewWorkingFolder();
        Log.GetScreenLine();

        // A non-numeric Minutter makes GetAllSettings log a warning and return false.
        File.WriteAllText("Settings.ini", "Tjeneste=a\nMinutter=ti\n");
        Assert.False(new MainCode.Settings().GetAllSettings(false));
        Assert.Contains("Warn GetAllSettings: Ugyldig MINUTTER i ini-filen", Log.GetScreenLine());

        string missing = Path.Combine(dir, "finnes_ikke");
        // A KopierTil folder that does not exist fails the read; the Error line names it without
        // the trailing separator.
        File.WriteAllText("Settings.ini", "Tjeneste=a\nKopierTil=" + Path.Combine(missing, "") + Path.DirectorySeparatorChar + "\n");
        Assert.False(new MainCode.Settings().GetAllSettings(false));
        Assert.Contains("Error GetAllSettings: Katalogen " + missing + " finnes ikke.", Log.GetScreenLine());

        // An empty KopierTil falls back to ThisDirectory, and EksternFilPre is kept as written.
        File.WriteAllText("Settings.ini", "Tjeneste=A\nKopierTil=\nMinutter=5\nEksternFilPre=" + Path.Combine(dir, "Før.sh") + "\n");
        var settings = new MainCode.Settings();
        Assert.True(settings.GetAllSettings(false));
        Assert.Equal(settings.ThisDirectory, settings.destinationDirectory);
        Assert.True(Directory.Exists(settings.destinationDirectory));
        Assert.Equal(Path.Combine(dir, "Før.sh"), settings.externalFilePre);

        // Uten Settings.ini i arbeidskatalogen leses den fra exe-mappen.
        File.Delete("Settings.ini");
        string exeSettings = settings.ThisDirectory + "Settings.ini";
        File.WriteAllText(exeSettings, "Tjeneste=exe\n");
        try
        {
            Assert.True(settings.GetAllSettings(false));
            Assert.Equal("exe", settings.ServiceList.Single().Name);
        }
        finally
        {
            File.Delete(exeSettings);
        }
    }
}
