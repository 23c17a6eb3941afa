/*
 * Shows the login dialog before any main window exists. Only a true dialog result opens the main
 * window with the logged-in name and remaining hours; otherwise the application shuts down.
 */
using System.Windows;

namespace ClickVideoWpf
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // 先登录，取消则退出
            var login = new LoginWindow();
            if (login.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
            var main = new MainWindow(login.Username, login.RemainingHours);
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.Show();
        }
    }
}
