namespace ZendeZo;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // MainForm starter appen først når håndtaket finnes (se SetVisibleCore).
        var form = new MainForm();
        _ = form.Handle;
        Application.Run(form);
    }
}
