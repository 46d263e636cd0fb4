/*
 * Drives MainForm without running the app: NewForm marks it as already started through private
 * fields, so start-up does not launch MainCode, then shows it through the Vis menu item. Private
 * controls, menu items and handlers are reached by name through reflection, so renaming them in
 * MainForm breaks these tests. The tests cover the Settings.ini editor tab, the status tab fed by
 * MainCode's static fields and Log, and showing and hiding through the menu and the tray icon.
 */
using System.Reflection;
using JBLibrary;
using ZendeZo;

namespace Downloader.Tests;

public class MainFormTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    // Skjemaet som programmet bygger det, vist med "Vis", uten at StartApplication starter MainCode.
    private static MainForm NewForm()
    {
        var form = new MainForm();
        typeof(MainForm).GetField("_appStarted", Private)!.SetValue(form, true);
        typeof(MainForm).GetField("_startupDone", Private)!.SetValue(form, true);
        MenuItem(form, "visToolStripMenuItem").PerformClick();
        Assert.True(form.Visible);
        return form;
    }

    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    /// <summary>
    /// Menu items are read from MainForm's private fields, as ToolStripItems are not in Controls.
    /// </summary>
    private static ToolStripItem MenuItem(Form form, string name) => (ToolStripItem)typeof(MainForm).GetField(name, Private)!.GetValue(form)!;

    private static void Invoke(Form form, string method, params object?[] args) => typeof(MainForm).GetMethod(method, Private)!.Invoke(form, args);

    [Fact]
    public void SettingsTabLoadsEditsAndSavesTheWorkingFoldersSettingsIni()
    {
        string dir = Helpers.NewWorkingFolder();
        File.WriteAllText("Settings.ini", "Tjeneste=nyheter\n");
        using var form = NewForm();
        var ini = Find<TextBox>(form, "iniTextBox");
        var status = Find<Label>(form, "saveStatusLabel");

        // Selecting the second tab loads the working folder's Settings.ini into the editor.
        Find<TabControl>(form, "tabControl").SelectedIndex = 1;
        Assert.Equal("Tjeneste=nyheter\n", ini.Text);
        Assert.Equal(Path.Combine(dir, "Settings.ini"), Find<Label>(form, "settingsPathLabel").Text);

        ini.Text = "Tjeneste=sport\n";
        // The status tracks whether the text differs from the file: an edit shows unsaved changes,
        // and typing the original back clears it.
        Assert.Equal("Ulagrede endringer", status.Text);
        ini.Text = "Tjeneste=nyheter\n";
        Assert.Equal("", status.Text);

        ini.Text = "Tjeneste=sport\n";
        Find<Button>(form, "buttonSave").PerformClick();
        Assert.Equal("Tjeneste=sport\n", File.ReadAllText("Settings.ini"));
        Assert.Equal("Lagret. Tas i bruk ved neste sjekk.", status.Text);

        ini.Text = "Tjeneste=musikk";
        // The handler is called directly with key events: Ctrl+S saves the text, and Ctrl+A
        // selects all of it.
        Invoke(form, "iniTextBox_KeyDown", ini, new KeyEventArgs(Keys.Control | Keys.S));
        Assert.Equal("Tjeneste=musikk", File.ReadAllText("Settings.ini"));
        Invoke(form, "iniTextBox_KeyDown", ini, new KeyEventArgs(Keys.Control | Keys.A));
        Assert.Equal(ini.Text.Length, ini.SelectionLength);
    }

    [Fact]
    public void WithoutSettingsIniTheDraftIsShown()
    {
        Helpers.NewWorkingFolder();
        string exeSettings = Path.Combine(AppContext.BaseDirectory, "Settings.ini");
        // The test relies on there being no Settings.ini next to the test binaries, so the label
        // reports that path as not existing yet.
        Assert.False(File.Exists(exeSettings));

        using var form = NewForm();
        Assert.Equal(exeSettings + " — finnes ikke ennå", Find<Label>(form, "settingsPathLabel").Text);
        Assert.StartsWith("Server=\r\nBrukernavn=", Find<TextBox>(form, "iniTextBox").Text);
    }

    [Fact]
    public void StatusTabFollowsMainCodeAndKeepsTheLast200LogLines()
    {
        using var form = NewForm();
        Log.GetScreenLine();
        // 250 lines are logged, more than the box keeps, and the newest must come last.
        for (int i = 1; i <= 250; i++)
            Log.ToAll("Linje", i.ToString());
        MainCode.FormLabelText = "Neste sjekk: 12:00:00";
        MainCode.progressBarMaxValue = 1000;
        MainCode.milliSecondsToNextUpdate = 250;

        // One timer tick copies MainCode's state onto the form.
        Invoke(form, "uiTimer_Tick", null, EventArgs.Empty);

        Assert.Equal("Neste sjekk: 12:00:00", Find<Label>(form, "statusLabel").Text);
        // The bar shows elapsed time: maximum 1000 minus 250 ms left gives 750.
        Assert.Equal(750, Find<ProgressBar>(form, "progressBarNextUpdate").Value);
        var lines = Find<RichTextBox>(form, "logTextBox").Lines.Where(l => l != "").ToArray();
        Assert.True(lines.Length <= 200 && lines.Length >= 199);
        Assert.EndsWith("Linje: 250", lines.Last());

        MainCode.FormLabelText = "Sjekker...";
        Invoke(form, "uiTimer_Tick", null, EventArgs.Empty);
        var bar = Find<ProgressBar>(form, "progressBarNextUpdate");
        // With the status set to Sjekker... the bar is filled to its maximum.
        Assert.Equal(bar.Maximum, bar.Value);
    }

    [Fact]
    public void VisAndTheIconShowTheWindowClosingAndSkjulHideIt()
    {
        using var form = NewForm();
        Assert.False(MenuItem(form, "visToolStripMenuItem").Enabled);

        // Closing only hides the form and re-enables Vis, so the app keeps running with its tray
        // icon.
        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);
        Assert.True(MenuItem(form, "visToolStripMenuItem").Enabled);

        Invoke(form, "JBnotifyIcon_MouseDoubleClick", null, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
        Assert.True(form.Visible);
        MenuItem(form, "skjulToolStripMenuItem").PerformClick();
        Assert.False(form.Visible);
        MenuItem(form, "visToolStripMenuItem").PerformClick();
        Assert.True(form.Visible);

        MainCode.updateNow = false;
        // The oppdaterNå item sets MainCode.updateNow, which the last line resets for other tests.
        MenuItem(form, "oppdaterNåToolStripMenuItem").PerformClick();
        Assert.True(MainCode.updateNow);
        MainCode.updateNow = false;
    }
}
