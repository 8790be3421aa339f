using System.Windows;

namespace zenrilor.dodatki.nexo
{
    public partial class App : Application
    {
        /// <summary>
        /// Startup shows only the start window; no main window is set here.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            StartWindow okno = new StartWindow();

            // ShowDialog blocks startup until the start window is closed.
            okno.ShowDialog();
        }
    }
}
