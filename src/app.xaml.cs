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
            // Settings of an earlier version are carried over once, into a configuration not yet
            // marked, before the start window reads them; later saves are then never overwritten.
            var ustawienia = zenrilor.dodatki.nexo.Properties.Settings.Default;
            if (string.IsNullOrEmpty(ustawienia.dostosowano_DoWersji))
            {
                ustawienia.Upgrade();
                ustawienia.dostosowano_DoWersji = UstawieniaGlobalne.Wersja;
                ustawienia.Save();
            }

            StartWindow okno = new StartWindow();

            // ShowDialog blocks startup until the start window is closed.
            okno.ShowDialog();
        }
    }
}
