/*
 * Tests three helpers: BetweenTags, ReadFromAndExcludeEmpty and the Tools date strings.
 */
using JBLibrary;

namespace Downloader.Tests;

public class HelperTests
{
    [Fact]
    public void BetweenTagsIsEmptyWhenTheStartTagIsMissing()
    {
        var strings = new JB_Strings();
        Assert.Equal("1", strings.BetweenTags("<a><time>1</time></a>", "<time>", "</time>"));
        // A missing start tag gives an empty string, even when the end tag is empty.
        Assert.Equal("", strings.BetweenTags("<a><size>1</size></a>", "<time>", "</time>"));
        Assert.Equal("", strings.BetweenTags("<a><size>1</size></a>", "<time>", ""));
    }

    [Fact]
    public void ReadFromAndExcludeEmptyIsNullWhenTheFileCannotBeRead()
    {
        string file = Path.Combine(Helpers.NewWorkingFolder(), "liste.txt");
        File.WriteAllText(file, "en\n\nto\n");
        var files = new JB_Files();
        Assert.Equal(new[] { "en", "to" }, files.ReadFromAndExcludeEmpty(file, false));

        // An exclusive lock on the file makes the read fail, which the method reports as null
        // instead of throwing.
        using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Null(files.ReadFromAndExcludeEmpty(file, false));
    }

    [Fact]
    public void DateTimeNowHasTheDateBeforeTheTime()
    {
        var tools = new Tools();
        string now = tools.Date_TimeNow("-");
        // Date_TimeNow is the date, the separator, then the time, every part two digits except the
        // four-digit year.
        Assert.StartsWith(tools.DateToday("-") + "-", now);
        Assert.Matches(@"^\d{4}-\d{2}-\d{2}-\d{2}-\d{2}-\d{2}$", now);
    }
}
