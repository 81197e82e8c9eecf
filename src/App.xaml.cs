/*
 * Starts the manager. A worker switch as the first argument means this instance is the elevated
 * second process: it runs the worker with all arguments, shows no window and exits with the
 * worker's code. Otherwise the plugin library window opens.
 */
using System.Windows;
using PelnoDor.Hub.Services;

namespace PelnoDor.Hub;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0 && ElevatedPluginOperations.IsWorkerCommand(e.Args[0]))
        {
            Shutdown(ElevatedPluginOperations.RunWorker(e.Args));
            return;
        }
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
