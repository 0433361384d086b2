using System.Windows;

namespace MelviRix.DAQTest
{
    /// <summary>
    /// The start: the login dialog (session and server data), then the main window, the owner of
    /// every dialog; the session ends with the program.
    /// </summary>
    public partial class App : Application
    {
        private ClientSession session;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            session = ClientSession.FromConfig();
            LoginWindow login = new LoginWindow(session);
            if (login.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            MainWindow main = new MainWindow(login.DataModel);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            session?.Logout();
            base.OnExit(e);
        }
    }
}
