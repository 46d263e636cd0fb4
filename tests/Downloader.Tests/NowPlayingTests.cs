/*
 * Tests MainCode's now-playing path against a LocalServer. Each test writes a Settings.ini whose
 * generate URL points at that server and whose metadata file sits in a fresh working folder.
 * Changing that file should post a form and, on a successful answer, move the shared static
 * playTime forward. Other tests call Generate directly with failing answers, run the plain and XML
 * parsers, and check when SilentIfOld overwrites the station's sting file.
 */
using System.Reflection;
using JBLibrary;
using ZendeZo;

namespace Downloader.Tests;

public class NowPlayingTests
{
    /// <summary>
    /// Looked up by reflection on every access, so it always shows the Settings object the latest
    /// GetSettings call stored in the non-public static field.
    /// </summary>
    private static MainCode.Settings AllSettings =>
        (MainCode.Settings)typeof(MainCode).GetField("AllSettings", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    /// <summary>
    /// Decodes a form body: '+' becomes a space before unescaping. A pair without '=' or a repeated
    /// key throws.
    /// </summary>
    private static Dictionary<string, string> Form(string body) =>
        body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));

    private static string WriteSettings(LocalServer server, string meta)
    {
        // The file holds a parsable line before the settings load, with a play time of only 1
        // second.
        File.WriteAllText(meta, "now: Før seconds: 1 next: Etter");
        // Settings.ini is written to the current directory, which is the folder set by
        // NewWorkingFolder. Generer names the server's /generer route.
        File.WriteAllText("Settings.ini", "Brukernavn=bruker\nPassord=hemmelig\nStasjonsnavn=Radio øst\nGenerer=" + server.Url + "generer\nMetaDataFil=" + meta + "\n");
        Assert.True(MainCode.GetSettings(false));
        return meta;
    }

    [Fact]
    public void AChangedMetadataFileIsPostedAndTheAnswerSetsThePlayTime()
    {
        using var server = new LocalServer();
        string dir = Helpers.NewWorkingFolder();
        server.Routes["/generer"] = (200, "{\"success\": true}");
        string meta = WriteSettings(server, Path.Combine(dir, "naa.txt"));

        File.WriteAllText(meta, "now: Sang A seconds: 600 next: Sang B");
        // Only a successful post of the 600-second track (10 minutes) pushes playTime more than 9
        // minutes ahead. The 1-second starting contents cannot.
        Helpers.WaitFor(() => AllSettings.playTime > DateTime.Now.AddMinutes(9));

        // Single fails if the server saw anything but exactly one POST.
        var post = Form(server.Requests.Single(r => r.Method == "POST").Body);
        Assert.Equal("Radio øst", post["stationname"]);
        Assert.Equal("Sang A", post["now"]);
        Assert.Equal("Sang B", post["next"]);
        Assert.Equal("600", post["seconds"]);
        Assert.Equal("bruker", post["username"]);
        Assert.Equal("hemmelig", post["password"]);

        // Ny MetaDataFil i Settings.ini: vakten følger den nye filen.
        string other = WriteSettings(server, Path.Combine(dir, "annen.txt"));
        File.WriteAllText(other, "now: Sang C seconds: 30 next: Sang D");
        // Count sums every /generer request, so 2 means the new file's change was posted too.
        Helpers.WaitFor(() => server.Count("/generer") == 2);
        Assert.Equal("Sang C", Form(server.Requests.Last().Body)["now"]);
    }

    [Fact]
    public async Task AnUnsuccessfulOrRefusedPostLeavesThePlayTime()
    {
        using var server = new LocalServer();
        string meta = WriteSettings(server, Path.Combine(Helpers.NewWorkingFolder(), "naa.txt"));
        DateTime before = AllSettings.playTime;

        server.Routes["/generer"] = (200, "{\"success\": false}");
        // A false success flag must leave playTime untouched.
        await MainCode.Generate(meta);
        Assert.Equal(before, AllSettings.playTime);

        server.Routes["/generer"] = (500, "serveren er nede");
        // Reads the screen line once before the refused post, so the check below reads what that
        // post produced.
        Log.GetScreenLine();
        await MainCode.Generate(meta);
        Assert.Equal(before, AllSettings.playTime);
        Assert.Contains("Generate: serveren er nede", Log.GetScreenLine());
        // Both posts reached the server even though neither changed playTime.
        Assert.Equal(2, server.Count("/generer"));
    }

    [Fact]
    public void NowParsersReadThePlainAndTheXmlForm()
    {
        var plain = MainCode.NowParsers.ParseOrDefault("now: Sang A seconds: 42 next: Sang B");
        Assert.Equal(("Sang A", 42, "Sang B"), (plain.Now, plain.Seconds, plain.Next));

        var cast = MainCode.NowParsers.ParseOrDefault(
            "<PLAYER><TRACK ARTIST=\"Sondre Justad\" TITLE=\"Lifestyle\" DURATION=\"00:04:16\" CASTTITLE=\"x seconds_now:805\"/>"
            + "<NEXTTRACK><TRACK ARTIST=\"Neste\" TITLE=\"Sang\"/></NEXTTRACK></PLAYER>");
        // Now joins ARTIST and TITLE with " - ". The CASTTITLE value 805 wins over DURATION
        // 00:04:16, which would give 256.
        Assert.Equal(("Sondre Justad - Lifestyle", 805, "Neste - Sang"), (cast.Now, cast.Seconds, cast.Next));

        var duration = MainCode.NowParsers.ParseOrDefault("<PLAYER><TRACK ARTIST=\"Bare artist\" DURATION=\"04:16\"/></PLAYER>");
        // Without CASTTITLE, DURATION mm:ss 04:16 gives 4*60+16 = 256. A missing TITLE leaves just
        // the artist, and a missing NEXTTRACK leaves Next empty.
        Assert.Equal(("Bare artist", 256, ""), (duration.Now, duration.Seconds, duration.Next));

        Assert.False(MainCode.NowParsers.TryParse("ingenting her", out _));
        var none = MainCode.NowParsers.ParseOrDefault("<PLAYER/>");
        // XML with no TRACK still parses, to empty text and 0 seconds.
        Assert.Equal(("", 0, ""), (none.Now, none.Seconds, none.Next));
    }

    [Fact]
    public async Task AStaleStingIsReplacedByDummyWavWhenTheSizesDiffer()
    {
        string dir = Helpers.NewWorkingFolder();
        File.WriteAllText("dummy.wav", "stille");
        // The file name spells the station "Radio ost" while StationName is "Radio øst";
        // SilentIfOld is expected to use this form.
        string sting = Path.Combine(dir, "stikk_Radio ost.wav");
        // A playTime 3 minutes in the past makes the sting count as old.
        var settings = new MainCode.Settings { StationName = "Radio øst", format = "wav", destinationDirectory = dir, playTime = DateTime.Now.AddMinutes(-3) };

        File.WriteAllText(sting, "gammelt stikk");
        await MainCode.SilentIfOld(settings);
        // 13 bytes against dummy.wav's 6, so the old sting is replaced.
        Assert.Equal("stille", File.ReadAllText(sting));

        // Same 6-byte size as dummy.wav, so it is kept: only sizes are compared, not contents.
        File.WriteAllText(sting, "samme!");
        await MainCode.SilentIfOld(settings);
        Assert.Equal("samme!", File.ReadAllText(sting));

        File.WriteAllText(sting, "spilles nå");
        settings.playTime = DateTime.Now;
        // playTime is now, so the sting is not old and stays despite the size difference.
        await MainCode.SilentIfOld(settings);
        Assert.Equal("spilles nå", File.ReadAllText(sting));

        File.Delete(sting);
        settings.playTime = DateTime.Now.AddMinutes(-3);
        await MainCode.SilentIfOld(settings);
        // A missing sting is not created.
        Assert.False(File.Exists(sting));
    }
}
