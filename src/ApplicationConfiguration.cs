/*
 * The start-up settings that newer .NET generates for Windows Forms and net48 does not.
 */
namespace TCPViewerPro;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
