/*
 * Runs a tray form that stays hidden until the user asks for it, and starts the background work
 * once the window handle exists. A 200 ms timer polls MainCode's status text and countdown fields
 * and the new log text from JBLibrary.Log, then mirrors them into the header label, the progress
 * bar and a log box capped at MaxLogLines. The settings tab edits Settings.ini as raw text. It
 * loads when the form is revealed or the tab is first opened, is compared against a snapshot to
 * flag unsaved edits, and is written back by the button or Ctrl+S. Closing by the user only hides
 * the form; quitting goes through CloseApplication, which sets MainCode.Shutdown and ends the
 * process.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ZendeZo;

public partial class MainForm : Form
{
    /// <summary>
    /// TrimLog keeps only this many trailing lines; for example, 250 lines are cut to the last 200.
    /// </summary>
    private const int MaxLogLines = 200;
    /// <summary>
    /// SetNotifyIconText cuts longer tooltip text to this length before assigning it.
    /// </summary>
    private const int NotifyIconTextMaxLength = 63;
    /// <summary>
    /// Shown in the editor when no Settings.ini exists; it reaches disk only if the user saves.
    /// </summary>
    private const string SettingsDraft = "Server=\r\nBrukernavn=\r\nPassord=\r\nFormat=\r\nFormatNavn=\r\nSampleRate=\r\nTjeneste=\r\nKopierTil=\r\nMinutter=10\r\nEksternFilPre=\r\nEksternFilPost=\r\nMetaDataFil=\r\nStasjonsnavn=\r\nGenerer=\r\nDebug=false\r\n";

    /// <summary>
    /// Set on the first SetVisibleCore call, so that call is intercepted only once.
    /// </summary>
    private bool _startupDone;
    /// <summary>
    /// Guards StartApplication so it runs at most once, even if it is queued twice.
    /// </summary>
    private bool _appStarted;
    /// <summary>
    /// SetVisibleCore refuses to show the form while this is false; only ShowForm sets it true.
    /// </summary>
    private bool _allowShow;
    /// <summary>
    /// Re-entrancy guard: changing WindowState inside HideForm raises SizeChanged, which would call
    /// HideForm again.
    /// </summary>
    private bool _hiding;
    /// <summary>
    /// Lets FormClosing pass a close through instead of turning it into a hide.
    /// </summary>
    private bool _exiting;

    // Innstillinger
    private bool _settingsLoaded;
    /// <summary>
    /// Stops TextChanged from marking the editor dirty while the code fills it.
    /// </summary>
    private bool _loadingSettings;
    private string _settingsPath = "";
    /// <summary>
    /// The editor text as last loaded or saved; TextChanged compares against it.
    /// </summary>
    private string _settingsSnapshot = "";

    public MainForm()
    {
        InitializeComponent();
        MaximizeBox = false;
    }

    /// <summary>
    /// The first call, made when the message loop first shows the main form, is forced to hidden.
    /// StartApplication is queued with BeginInvoke so it runs from the message loop. Later calls
    /// show the form only if ShowForm has set _allowShow.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Skjul ved oppstart og start appen når håndtaket finnes.
        if (!_startupDone)
        {
            _startupDone = true;
            base.SetVisibleCore(false);

            if (IsHandleCreated)
            {
                BeginInvoke(new Action(StartApplication));
            }
            else
            {
                // BeginInvoke needs a window handle, so the queueing waits for HandleCreated.
                HandleCreated += (_, _) => BeginInvoke(new Action(StartApplication));
            }

            return;
        }

        base.SetVisibleCore(_allowShow && value);
    }

    /// <summary>
    /// Returning true consumes the key, so KeyDown is not raised for it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+S lagrer det som vises når Innstillinger er aktiv.
        if (keyData == (Keys.Control | Keys.S) && tabControl.SelectedTab == tabSettings)
        {
            SaveSettings();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void StartApplication()
    {
        if (_appStarted)
        {
            return;
        }

        _appStarted = true;

        // The last segment of the exe folder; with a base directory of C:\Apps\Dl\ this gives
        // "Dl".
        string folderName = new System.IO.DirectoryInfo(AppContext.BaseDirectory).Name;
        SetNotifyIconText(Application.ProductName + " " + MainCode.versionNumber + " (" + folderName + ")");

        // Started before StartUp, so ticks can run whenever messages are processed during or after
        // it.
        uiTimer.Start();

        try
        {
            MainCode.StartUp();
            // Under Mono når ikke Application.Exit et skjult skjema, så avslutt som "Avslutt" gjør.
            if (MainCode.Shutdown)
            {
                // If StartUp returns with Shutdown already set, the app exits here.
                CloseApplication();
            }
        }
        catch (Exception ex)
        {
            // On failure the form stays alive in the tray and only this message is shown.
            MessageBox.Show("Downloader feilet ved oppstart: " + ex.Message, "Downloader", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void SetNotifyIconText(string text)
    {
        // A 70-character text keeps only its first 63 characters.
        if (text.Length > NotifyIconTextMaxLength)
        {
            text = text.Substring(0, NotifyIconTextMaxLength);
        }

        try
        {
            JBnotifyIcon.Text = text;
            JBnotifyIcon.Visible = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Assigns the label only when the text changes, so an unchanged status does not reset it on
    /// every tick.
    /// </summary>
    private void uiTimer_Tick(object? sender, EventArgs e)
    {
        string status = MainCode.FormLabelText;
        if (string.IsNullOrWhiteSpace(status))
        {
            status = "Starter …";
        }

        if (statusLabel.Text != status)
        {
            statusLabel.Text = status;
        }

        UpdateProgress(status);

        // Bare nye linjer fra JBLibrary.Log.
        string newLines = JBLibrary.Log.GetScreenLine();
        if (newLines.Length == 0)
        {
            return;
        }

        logTextBox.AppendText(newLines);
        TrimLog();

        logTextBox.SelectionStart = logTextBox.TextLength;
        logTextBox.ScrollToCaret();
    }

    private void UpdateProgress(string status)
    {
        // There are three modes. While a check or download is running, the bar is held full at
        // maximum 1. With a usable interval it fills as the countdown shrinks. Otherwise it sits
        // empty at 0 of 1.
        bool counting = status.StartsWith("Sjekker", StringComparison.Ordinal)
            || status.StartsWith("Laster ned", StringComparison.Ordinal);

        int configuredMax = MainCode.progressBarMaxValue;
        bool hasInterval = !counting && configuredMax > 0 && configuredMax != int.MaxValue;

        int max = hasInterval ? configuredMax : 1;
        int value = 0;
        if (counting)
        {
            value = max; // fullt til neste oppdatering skjer
        }
        else if (hasInterval)
        {
            // With configuredMax 600000 and 150000 ms left, value = 600000 - 150000 = 450000; a
            // negative countdown clamps to 0, so the bar shows full.
            value = max - Math.Clamp(MainCode.milliSecondsToNextUpdate, 0, max);
        }

        if (progressBarNextUpdate.Maximum != max)
        {
            // Lowers Value first so it never exceeds the new, smaller Maximum.
            if (progressBarNextUpdate.Value > max)
            {
                progressBarNextUpdate.Value = max;
            }

            progressBarNextUpdate.Maximum = max;
        }

        value = Math.Clamp(value, progressBarNextUpdate.Minimum, progressBarNextUpdate.Maximum);
        if (progressBarNextUpdate.Value != value)
        {
            progressBarNextUpdate.Value = value;
        }
    }

    private void TrimLog()
    {
        if (logTextBox.Lines.Length <= MaxLogLines)
        {
            return;
        }

        var lines = logTextBox.Lines;
        // Assigning Lines replaces the whole text, so the scroll position is restored by the caret
        // move in the tick.
        logTextBox.Lines = [.. lines.Skip(lines.Length - MaxLogLines)];
    }

    private void ShowForm()
    {
        // True whenever the form is shown from hidden. Each such reveal reloads Settings.ini,
        // which replaces any unsaved editor text.
        bool firstReveal = !Visible;

        visToolStripMenuItem.Enabled = false;
        skjulToolStripMenuItem.Enabled = true;

        // Must be set before Show(), or SetVisibleCore would keep the form hidden.
        _allowShow = true;
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        Show();
        Activate();

        // Les ferske verdier fra Settings.ini når skjemaet blir synlig.
        if (firstReveal)
        {
            LoadSettingsFromDisk();
        }
    }

    private void HideForm()
    {
        if (_hiding)
        {
            return;
        }

        _hiding = true;
        visToolStripMenuItem.Enabled = true;
        skjulToolStripMenuItem.Enabled = false;

        _allowShow = false;
        // Restores from minimized before hiding, so the next ShowForm opens a normal window; the
        // SizeChanged this raises is ignored through _hiding.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        // Mono viser vinduet igjen når ShowInTaskbar endres etter Hide.
        ShowInTaskbar = false;
        Hide();
        _hiding = false;
    }

    private void CloseApplication()
    {
        _exiting = true;
        MainCode.Shutdown = true;
        uiTimer.Stop();

        try
        {
            JBnotifyIcon.Visible = false;
            JBnotifyIcon.Dispose();
        }
        catch (Exception)
        {
        }

        // Ends the process directly, after the tray icon has been removed so it does not linger.
        Environment.Exit(0);
    }

    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Closes not started by the user, such as system shutdown, go through and only signal
        // shutdown; a user close becomes a hide.
        if (_exiting || e.CloseReason != CloseReason.UserClosing)
        {
            MainCode.Shutdown = true;
            uiTimer.Stop();
            return;
        }

        e.Cancel = true;
        HideForm();
    }

    private void MainForm_SizeChanged(object sender, EventArgs e)
    {
        if (_hiding)
        {
            return;
        }

        // Minimizing sends the form to the tray instead of the taskbar.
        if (WindowState == FormWindowState.Minimized)
        {
            HideForm();
        }
    }

    private void visToolStripMenuItem_Click(object sender, EventArgs e)
    {
        ShowForm();
    }

    private void skjulToolStripMenuItem_Click(object sender, EventArgs e)
    {
        HideForm();
    }

    private void oppdaterNåToolStripMenuItem_Click(object sender, EventArgs e)
    {
        // Only raises the flag; no download starts here.
        MainCode.updateNow = true;
    }

    private void omToolStripMenuItem_Click(object sender, EventArgs e)
    {
        MessageBox.Show(Application.ProductName + Environment.NewLine + "Versjon " + MainCode.versionNumber, "Om", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void exitToolStripMenuItem_Click(object sender, EventArgs e)
    {
        CloseApplication();
    }

    private void JBnotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        // Only a left double-click opens the form.
        if (e.Button == MouseButtons.Left)
        {
            ShowForm();
        }
    }

    private void tabControl_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // The settings load lazily on the first visit to the tab.
        if (tabControl.SelectedTab == tabSettings)
        {
            LoadSettingsIfNeeded();
        }
    }

    private void buttonSave_Click(object? sender, EventArgs e)
    {
        SaveSettings();
    }

    private void iniTextBox_TextChanged(object? sender, EventArgs e)
    {
        // Ignores changes made by ApplySettingsText and any before a load.
        if (_loadingSettings || !_settingsLoaded)
        {
            return;
        }

        // Vis status bare når teksten faktisk er endret.
        if (iniTextBox.Text != _settingsSnapshot)
        {
            saveStatusLabel.ForeColor = DirtyColor;
            saveStatusLabel.Text = "Ulagrede endringer";
        }
        else
        {
            saveStatusLabel.Text = "";
        }
    }

    private void iniTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Multiline TextBox i WinForms støtter ikke Ctrl+A.
        if (e.Control && e.KeyCode == Keys.A)
        {
            iniTextBox.SelectAll();
            e.SuppressKeyPress = true;
        }
        // Mono kaller ikke ProcessCmdKey fra Application.DoEvents, som MainLoop venter med.
        else if (e.Control && e.KeyCode == Keys.S)
        {
            SaveSettings();
            e.SuppressKeyPress = true;
        }
    }

    private void LoadSettingsIfNeeded()
    {
        if (_settingsLoaded)
        {
            return;
        }

        LoadSettingsFromDisk();
    }

    private void LoadSettingsFromDisk()
    {
        string path = ResolveSettingsPath();

        try
        {
            bool exists = System.IO.File.Exists(path);
            // The exists flag lets the path label mark a missing file; on a read error the editor
            // keeps its previous content.
            string text = exists
                ? System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8)
                : SettingsDraft;

            ApplySettingsText(path, text, exists);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kunne ikke lese innstillinger: " + ex.Message, "Innstillinger", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ApplySettingsText(string path, string text, bool exists)
    {
        _loadingSettings = true;
        _settingsPath = path;
        iniTextBox.Text = text;
        // The snapshot is read back from the box, so TextChanged compares against exactly what the
        // control holds.
        _settingsSnapshot = iniTextBox.Text;
        _settingsLoaded = true;
        _loadingSettings = false;

        UpdatePathLabel(exists);
        saveStatusLabel.Text = "";
    }

    private void SaveSettings()
    {
        if (!_settingsLoaded)
        {
            // Fills the editor from disk first, so an editor that was never loaded is not written
            // over the file.
            LoadSettingsIfNeeded();
        }

        if (string.IsNullOrWhiteSpace(_settingsPath))
        {
            _settingsPath = ResolveSettingsPath();
        }

        try
        {
            string? directory = System.IO.Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates a missing folder so that the write does not fail.
                System.IO.Directory.CreateDirectory(directory);
            }

            // Encoding.UTF8 makes File.WriteAllText write a byte-order mark.
            System.IO.File.WriteAllText(_settingsPath, iniTextBox.Text, System.Text.Encoding.UTF8);
            // The label is set directly; TextChanged does not fire here, because the text is
            // unchanged.
            _settingsSnapshot = iniTextBox.Text;

            UpdatePathLabel(true);
            saveStatusLabel.ForeColor = SavedColor;
            saveStatusLabel.Text = "Lagret. Tas i bruk ved neste sjekk.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Kunne ikke lagre innstillinger: " + ex.Message, "Innstillinger", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void UpdatePathLabel(bool exists)
    {
        settingsPathLabel.Text = exists ? _settingsPath : _settingsPath + " — finnes ikke ennå";
    }

    // Arbeidskatalog hvis Settings.ini finnes der, ellers exe-mappen.
    private static string ResolveSettingsPath()
    {
        string workingPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Environment.CurrentDirectory, "Settings.ini"));
        if (System.IO.File.Exists(workingPath))
        {
            return workingPath;
        }

        // Returned even when no file exists there, and LoadSettingsFromDisk then shows
        // SettingsDraft.
        return System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "Settings.ini"));
    }
}
