/*
 * Starts the window, unless the self-update arguments make the updater take over instead.
 */
namespace TCPViewerPro;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if(SelfUpdateBootstrapper.TryHandle(args)) return;
        System.Windows.Forms.Application.Run(new MainForm());
    }
}
