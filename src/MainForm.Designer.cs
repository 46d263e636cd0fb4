using System.Drawing;
using System.Windows.Forms;

namespace ZendeZo;

partial class MainForm
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    private NotifyIcon JBnotifyIcon;
    private ContextMenuStrip Menu;
    private ToolStripMenuItem visToolStripMenuItem;
    private ToolStripMenuItem skjulToolStripMenuItem;
    private ToolStripMenuItem oppdaterNåToolStripMenuItem;
    private ToolStripSeparator menuSeparator;
    private ToolStripMenuItem omToolStripMenuItem;
    private ToolStripMenuItem exitToolStripMenuItem;
    private Panel headerPanel;
    private Panel headerTextPanel;
    private Label titleLabel;
    private Label statusLabel;
    private PictureBox pictureBox1;
    private Panel headerLine;
    private TabControl tabControl;
    private TabPage tabStatus;
    private Panel logHost;
    private RichTextBox logTextBox;
    private ProgressBar progressBarNextUpdate;
    private TabPage tabSettings;
    private Panel settingsPathHost;
    private Label settingsPathLabel;
    private Panel iniHost;
    private TextBox iniTextBox;
    private Panel settingsFooter;
    private Button buttonSave;
    private Label saveStatusLabel;
    private System.Windows.Forms.Timer uiTimer;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        JBnotifyIcon = new System.Windows.Forms.NotifyIcon(components);
        Menu = new System.Windows.Forms.ContextMenuStrip(components);
        visToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        skjulToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        oppdaterNåToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        menuSeparator = new System.Windows.Forms.ToolStripSeparator();
        omToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        headerPanel = new Panel();
        headerTextPanel = new Panel();
        titleLabel = new Label();
        statusLabel = new Label();
        pictureBox1 = new PictureBox();
        headerLine = new Panel();
        tabControl = new TabControl();
        tabStatus = new TabPage();
        progressBarNextUpdate = new ProgressBar();
        logHost = new Panel();
        logTextBox = new RichTextBox();
        tabSettings = new TabPage();
        settingsPathHost = new Panel();
        settingsPathLabel = new Label();
        iniHost = new Panel();
        iniTextBox = new TextBox();
        settingsFooter = new Panel();
        buttonSave = new Button();
        saveStatusLabel = new Label();
        uiTimer = new System.Windows.Forms.Timer(components);
        Menu.SuspendLayout();
        headerPanel.SuspendLayout();
        headerTextPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
        tabControl.SuspendLayout();
        tabStatus.SuspendLayout();
        logHost.SuspendLayout();
        tabSettings.SuspendLayout();
        settingsPathHost.SuspendLayout();
        iniHost.SuspendLayout();
        settingsFooter.SuspendLayout();
        SuspendLayout();
        //
        // JBnotifyIcon
        //
        JBnotifyIcon.ContextMenuStrip = Menu;
        JBnotifyIcon.Icon = (Icon)resources.GetObject("JBnotifyIcon.Icon");
        JBnotifyIcon.Text = "Downloader";
        JBnotifyIcon.Visible = true;
        JBnotifyIcon.MouseDoubleClick += JBnotifyIcon_MouseDoubleClick;
        //
        // Menu
        //
        Menu.ImageScalingSize = new Size(20, 20);
        Menu.Items.AddRange(new ToolStripItem[] { visToolStripMenuItem, skjulToolStripMenuItem, oppdaterNåToolStripMenuItem, menuSeparator, omToolStripMenuItem, exitToolStripMenuItem });
        Menu.Name = "Menu";
        Menu.ShowImageMargin = false;
        Menu.Size = new Size(180, 120);
        //
        // visToolStripMenuItem
        //
        visToolStripMenuItem.Name = "visToolStripMenuItem";
        visToolStripMenuItem.Size = new Size(179, 22);
        visToolStripMenuItem.Text = "Vis";
        visToolStripMenuItem.Click += visToolStripMenuItem_Click;
        //
        // skjulToolStripMenuItem
        //
        skjulToolStripMenuItem.Enabled = false;
        skjulToolStripMenuItem.Name = "skjulToolStripMenuItem";
        skjulToolStripMenuItem.Size = new Size(179, 22);
        skjulToolStripMenuItem.Text = "Skjul";
        skjulToolStripMenuItem.Click += skjulToolStripMenuItem_Click;
        //
        // oppdaterNåToolStripMenuItem
        //
        oppdaterNåToolStripMenuItem.Name = "oppdaterNåToolStripMenuItem";
        oppdaterNåToolStripMenuItem.Size = new Size(179, 22);
        oppdaterNåToolStripMenuItem.Text = "Last ned nå";
        oppdaterNåToolStripMenuItem.Click += oppdaterNåToolStripMenuItem_Click;
        //
        // menuSeparator
        //
        menuSeparator.Name = "menuSeparator";
        menuSeparator.Size = new Size(176, 6);
        //
        // omToolStripMenuItem
        //
        omToolStripMenuItem.Name = "omToolStripMenuItem";
        omToolStripMenuItem.Size = new Size(179, 22);
        omToolStripMenuItem.Text = "Om";
        omToolStripMenuItem.Click += omToolStripMenuItem_Click;
        //
        // exitToolStripMenuItem
        //
        exitToolStripMenuItem.Name = "exitToolStripMenuItem";
        exitToolStripMenuItem.Size = new Size(179, 22);
        exitToolStripMenuItem.Text = "Avslutt";
        exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
        //
        // headerPanel
        //
        headerPanel.BackColor = Color.White;
        headerPanel.Controls.Add(headerTextPanel);
        headerPanel.Controls.Add(pictureBox1);
        headerPanel.Controls.Add(headerLine);
        headerPanel.Dock = DockStyle.Top;
        headerPanel.Location = new Point(0, 0);
        headerPanel.Name = "headerPanel";
        headerPanel.Size = new Size(760, 88);
        headerPanel.TabIndex = 0;
        //
        // headerTextPanel
        //
        headerTextPanel.BackColor = Color.White;
        headerTextPanel.Controls.Add(statusLabel);
        headerTextPanel.Controls.Add(titleLabel);
        headerTextPanel.Dock = DockStyle.Fill;
        headerTextPanel.Location = new Point(0, 0);
        headerTextPanel.Name = "headerTextPanel";
        headerTextPanel.Padding = new Padding(20, 14, 12, 8);
        headerTextPanel.Size = new Size(550, 87);
        headerTextPanel.TabIndex = 0;
        //
        // titleLabel
        //
        titleLabel.Dock = DockStyle.Top;
        titleLabel.Font = new Font("Segoe UI", 16F, FontStyle.Bold, GraphicsUnit.Point);
        titleLabel.ForeColor = Color.FromArgb(32, 36, 42);
        titleLabel.Location = new Point(20, 14);
        titleLabel.Name = "titleLabel";
        titleLabel.Size = new Size(518, 34);
        titleLabel.TabIndex = 0;
        titleLabel.Text = "Downloader";
        titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        //
        // statusLabel
        //
        statusLabel.Dock = DockStyle.Fill;
        statusLabel.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        statusLabel.ForeColor = Color.FromArgb(96, 104, 112);
        statusLabel.Location = new Point(20, 48);
        statusLabel.Name = "statusLabel";
        statusLabel.Size = new Size(518, 31);
        statusLabel.TabIndex = 1;
        statusLabel.Text = "Starter …";
        statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        //
        // pictureBox1
        //
        pictureBox1.BackColor = Color.White;
        pictureBox1.Dock = DockStyle.Right;
        pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
        pictureBox1.Location = new Point(550, 0);
        pictureBox1.Name = "pictureBox1";
        pictureBox1.Size = new Size(210, 87);
        pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
        pictureBox1.TabIndex = 1;
        pictureBox1.TabStop = false;
        //
        // headerLine
        //
        headerLine.BackColor = Color.FromArgb(226, 230, 236);
        headerLine.Dock = DockStyle.Bottom;
        headerLine.Location = new Point(0, 87);
        headerLine.Name = "headerLine";
        headerLine.Size = new Size(760, 1);
        headerLine.TabIndex = 2;
        //
        // tabControl
        //
        tabControl.Controls.Add(tabStatus);
        tabControl.Controls.Add(tabSettings);
        tabControl.Dock = DockStyle.Fill;
        tabControl.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        tabControl.Location = new Point(0, 88);
        tabControl.Name = "tabControl";
        tabControl.Padding = new Point(16, 6);
        tabControl.SelectedIndex = 0;
        tabControl.Size = new Size(760, 552);
        tabControl.TabIndex = 1;
        tabControl.SelectedIndexChanged += tabControl_SelectedIndexChanged;
        //
        // tabStatus
        //
        tabStatus.BackColor = Color.FromArgb(245, 247, 250);
        tabStatus.Controls.Add(logHost);
        tabStatus.Controls.Add(progressBarNextUpdate);
        tabStatus.Location = new Point(4, 32);
        tabStatus.Name = "tabStatus";
        tabStatus.Padding = new Padding(0);
        tabStatus.Size = new Size(752, 516);
        tabStatus.TabIndex = 0;
        tabStatus.Text = "Status";

        //
        // progressBarNextUpdate
        //
        progressBarNextUpdate.Dock = DockStyle.Top;
        progressBarNextUpdate.Location = new Point(0, 0);
        progressBarNextUpdate.MarqueeAnimationSpeed = 20;
        progressBarNextUpdate.Maximum = 1;
        progressBarNextUpdate.Name = "progressBarNextUpdate";
        progressBarNextUpdate.Size = new Size(752, 8);
        progressBarNextUpdate.Style = ProgressBarStyle.Continuous;
        progressBarNextUpdate.TabIndex = 0;

        //
        // logHost
        //
        logHost.BackColor = Color.FromArgb(245, 247, 250);
        logHost.Controls.Add(logTextBox);
        logHost.Dock = DockStyle.Fill;
        logHost.Location = new Point(0, 8);
        logHost.Name = "logHost";
        logHost.Padding = new Padding(16, 12, 16, 16);
        logHost.Size = new Size(752, 422);
        logHost.TabIndex = 1;
        //
        // logTextBox
        //
        logTextBox.BackColor = Color.White;
        logTextBox.BorderStyle = BorderStyle.FixedSingle;
        logTextBox.DetectUrls = false;
        logTextBox.Dock = DockStyle.Fill;
        logTextBox.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
        logTextBox.ForeColor = Color.FromArgb(40, 44, 52);
        logTextBox.Location = new Point(16, 12);
        logTextBox.Name = "logTextBox";
        logTextBox.ReadOnly = true;
        logTextBox.ScrollBars = RichTextBoxScrollBars.Both;
        logTextBox.Size = new Size(720, 402);
        logTextBox.TabIndex = 0;
        logTextBox.Text = "";
        logTextBox.WordWrap = false;
        //
        // tabSettings
        //
        tabSettings.BackColor = Color.FromArgb(245, 247, 250);
        tabSettings.Controls.Add(iniHost);
        tabSettings.Controls.Add(settingsFooter);
        tabSettings.Controls.Add(settingsPathHost);
        tabSettings.Location = new Point(4, 32);
        tabSettings.Name = "tabSettings";
        tabSettings.Padding = new Padding(0);
        tabSettings.Size = new Size(752, 516);
        tabSettings.TabIndex = 1;
        tabSettings.Text = "Innstillinger";

        //
        // settingsPathHost
        //
        settingsPathHost.BackColor = Color.FromArgb(245, 247, 250);
        settingsPathHost.Controls.Add(settingsPathLabel);
        settingsPathHost.Dock = DockStyle.Top;
        settingsPathHost.Location = new Point(0, 0);
        settingsPathHost.Name = "settingsPathHost";
        settingsPathHost.Padding = new Padding(16, 12, 16, 4);
        settingsPathHost.Size = new Size(752, 40);
        settingsPathHost.TabIndex = 0;
        //
        // settingsPathLabel
        //
        settingsPathLabel.AutoEllipsis = true;
        settingsPathLabel.Dock = DockStyle.Fill;
        settingsPathLabel.ForeColor = Color.FromArgb(96, 104, 112);
        settingsPathLabel.Location = new Point(16, 12);
        settingsPathLabel.Name = "settingsPathLabel";
        settingsPathLabel.Size = new Size(720, 24);
        settingsPathLabel.TabIndex = 0;
        settingsPathLabel.Text = "Settings.ini";
        settingsPathLabel.TextAlign = ContentAlignment.MiddleLeft;

        //
        // iniHost
        //
        iniHost.BackColor = Color.FromArgb(245, 247, 250);
        iniHost.Controls.Add(iniTextBox);
        iniHost.Dock = DockStyle.Fill;
        iniHost.Location = new Point(0, 40);
        iniHost.Name = "iniHost";
        iniHost.Padding = new Padding(16, 0, 16, 8);
        iniHost.Size = new Size(752, 420);
        iniHost.TabIndex = 1;
        //
        // iniTextBox
        //
        iniTextBox.AcceptsReturn = true;
        iniTextBox.AcceptsTab = true;
        iniTextBox.BorderStyle = BorderStyle.FixedSingle;
        iniTextBox.Dock = DockStyle.Fill;
        iniTextBox.Font = new Font("Consolas", 10F, FontStyle.Regular, GraphicsUnit.Point);
        iniTextBox.Location = new Point(16, 0);
        iniTextBox.Multiline = true;
        iniTextBox.Name = "iniTextBox";
        iniTextBox.ScrollBars = ScrollBars.Both;
        iniTextBox.Size = new Size(720, 412);
        iniTextBox.TabIndex = 0;
        iniTextBox.WordWrap = false;
        iniTextBox.TextChanged += iniTextBox_TextChanged;
        iniTextBox.KeyDown += iniTextBox_KeyDown;

        //
        // settingsFooter
        //
        settingsFooter.BackColor = Color.FromArgb(245, 247, 250);
        settingsFooter.Controls.Add(saveStatusLabel);
        settingsFooter.Controls.Add(buttonSave);
        settingsFooter.Dock = DockStyle.Bottom;
        settingsFooter.Location = new Point(0, 460);
        settingsFooter.Name = "settingsFooter";
        settingsFooter.Size = new Size(752, 56);
        settingsFooter.TabIndex = 2;
        //
        // buttonSave
        //
        buttonSave.BackColor = Color.FromArgb(27, 100, 168);
        buttonSave.Cursor = Cursors.Hand;
        buttonSave.FlatAppearance.BorderSize = 0;
        buttonSave.FlatStyle = FlatStyle.Flat;
        buttonSave.ForeColor = Color.White;
        buttonSave.Location = new Point(16, 11);
        buttonSave.Name = "buttonSave";
        buttonSave.Size = new Size(100, 34);
        buttonSave.TabIndex = 0;
        buttonSave.Text = "Lagre";
        buttonSave.UseVisualStyleBackColor = false;
        buttonSave.Click += buttonSave_Click;
        //
        // saveStatusLabel
        //
        saveStatusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        saveStatusLabel.AutoEllipsis = true;
        saveStatusLabel.ForeColor = Color.FromArgb(20, 120, 70);
        saveStatusLabel.Location = new Point(132, 16);
        saveStatusLabel.Name = "saveStatusLabel";
        saveStatusLabel.Size = new Size(476, 24);
        saveStatusLabel.TabIndex = 2;
        saveStatusLabel.TextAlign = ContentAlignment.MiddleLeft;

        uiTimer.Interval = 200;
        uiTimer.Tick += uiTimer_Tick;
        //
        // MainForm
        //
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(245, 247, 250);
        ClientSize = new Size(760, 640);
        Controls.Add(tabControl);
        Controls.Add(headerPanel);
        Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        Icon = (Icon)resources.GetObject("$this.Icon");
        MinimumSize = new Size(720, 560);
        Name = "MainForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Downloader";
        FormClosing += MainForm_FormClosing;
        SizeChanged += MainForm_SizeChanged;
        Menu.ResumeLayout(false);
        headerTextPanel.ResumeLayout(false);
        headerPanel.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
        logHost.ResumeLayout(false);
        tabStatus.ResumeLayout(false);
        settingsPathHost.ResumeLayout(false);
        iniHost.ResumeLayout(false);
        iniHost.PerformLayout();
        settingsFooter.ResumeLayout(false);
        tabSettings.ResumeLayout(false);
        tabControl.ResumeLayout(false);
        ResumeLayout(false);
    }

    private static readonly Color SavedColor = Color.FromArgb(20, 120, 70);
    private static readonly Color DirtyColor = Color.FromArgb(140, 90, 20);

    #endregion
}
