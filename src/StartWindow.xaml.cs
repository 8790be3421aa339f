/*
 * Start window that collects SQL Server connection details, a NIP and a licence key, checks the
 * licence against a remote API and then opens MainWindow. Connection profiles are kept as seven
 * parallel semicolon-separated settings strings that are split into lists when the window is
 * built. The list box shows the NIP list, and its selected index picks the matching entry from
 * every other list, so adding or removing a profile must touch all seven lists together. Testing
 * the connection fills the shared BazaHelper connection, lists the user databases in the combo box
 * and closes the connection again. The licence check sets the demo flag, and the launch button
 * reads that flag after running the check again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace zenrilor.dodatki.nexo
{
    public partial class StartWindow : Window
    {
        /// <summary>
        /// Wires the combo-box handler and shows the running version from
        /// UstawieniaGlobalne.Wersja; the remote version check waits until Window_Loaded.
        /// </summary>
        public StartWindow()
        {
            InitializeComponent();

            podmiotyComboBox.SelectionChanged += OnPodmiotyComboBoxChanged;

            this.labelWersja.Text = "Wersja importera: " + UstawieniaGlobalne.Wersja;
        }

        /// <summary>
        /// Asks the API for the newest published version on a thread-pool thread so the window
        /// stays responsive, then returns to the UI thread through Dispatcher.Invoke, because
        /// labelWersja may only be touched there. Any failure, in the call or in the UI update, is
        /// swallowed and leaves the label as it was.
        /// </summary>
        private void PobierzInfoWersji()
        {
            Task.Run(() =>
            {
                try
                {
                    string symbol = UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol;

                    string[] z = UstawieniaGlobalne.ApiZenrilor.PobierzInfoWersji(symbol);
                    
                    this.Dispatcher.Invoke(() =>
                    {
                        // The raw reply is stored globally even when it is null.
                        UstawieniaGlobalne.InfoOWersji = z;
                        if (z != null && z[0] != null)
                        {
                            try
                            {
                                // Versions are compared as integers with the dots removed: "1.0.0"
                                // becomes 100 and a reply of "1.0.1" becomes 101, so 100 < 101
                                // paints the label red and appends "!". A non-numeric part throws,
                                // and the inner catch swallows it.
                                int aktualna = int.Parse(UstawieniaGlobalne.Wersja.Replace(".", ""));
                                int dostepna = int.Parse(z[0].Replace(".", ""));

                                labelWersja.ToolTip = new ToolTip();

                                // When the installed number is higher than the published one,
                                // neither branch runs and only an empty tooltip is attached.
                                if (dostepna == aktualna)
                                {
                                    labelWersja.Foreground = Brushes.DarkGreen;
                                    (labelWersja.ToolTip as ToolTip).Content = "Masz aktualną wersję programu";
                                }
                                else if (aktualna < dostepna)
                                {
                                    labelWersja.Foreground = Brushes.DarkRed;
                                    labelWersja.Text += "!";
                                    (labelWersja.ToolTip as ToolTip).Content = "Dostępna jest nowsza wersja programu - " + z[0];
                                }
                            }
                            catch { }
                        }
                    });
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Fills the profile list, starts the background version check, then restores the last-used
        /// values from settings. The automatic connection test runs only once dostosowano has been
        /// saved as true, which uruchomButton_Click does on a launch, so a fresh start does not try
        /// to connect with empty fields.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ladujNipy();
            PobierzInfoWersji();

            try
            {
                serwerTextBox.Text = Properties.Settings.Default.serwer;
                autentykacjaCheckBox.IsChecked = Properties.Settings.Default.autentykacja;
                userTextBox.Text = Properties.Settings.Default.sqluser;
                hasloTextBox.Password = Properties.Settings.Default.sqlpass;
                // Set as text because the combo box has no items yet; testButton_Click later
                // matches the saved podmiot against the listed databases.
                podmiotyComboBox.Text = Properties.Settings.Default.podmiot;
                this.textBoxNip.Text = Properties.Settings.Default.nip;
                textBoxKlucz.Text = Properties.Settings.Default.klucz;

                if (Properties.Settings.Default.dostosowano)
                {
                    testButton_Click(null, null);
                }

                ZaladujPromoBoxAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Waits half a second, then queues navigation at ApplicationIdle priority so the embedded
        /// browser loads only after the window has finished its own work; navigation errors are
        /// ignored.
        /// </summary>
        private async void ZaladujPromoBoxAsync()
        {
            await Task.Delay(500);

            // Wykonaj na głównym wątku
            this.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    webBrowser.Navigate(UstawieniaGlobalne.PromoLink);
                }
                catch { }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Runs the licence check once the window is first drawn, so the status labels fill without
        /// user action and any message box appears over a visible window.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            buttonSprawdzLicencje_Click(null, null);
        }

        /// <summary>
        /// Profile fields as parallel lists, where index i in every list belongs to the same
        /// profile. String.Split on an empty setting yields one empty string, so an empty store
        /// still gives one blank entry in each list.
        /// </summary>
        private List<string> serwery = Properties.Settings.Default.serwery.Split(';').ToList();
        private List<string> sqlusery = Properties.Settings.Default.sqlusery.Split(';').ToList();
        private List<string> sqlpassy = Properties.Settings.Default.sqlpassy.Split(';').ToList();
        private List<string> podmioty = Properties.Settings.Default.podmioty.Split(';').ToList();
        private List<string> autentykacje = Properties.Settings.Default.autentykacje.Split(';').ToList();
        private List<string> nipy = Properties.Settings.Default.nipy.Split(';').ToList();
        private List<string> klucze = Properties.Settings.Default.klucze.Split(';').ToList();


        /// <summary>
        /// Rebuilds the list box from nipy, so each list-box index equals the profile index in all
        /// seven lists.
        /// </summary>
        private void ladujNipy()
        {
            profileListBox.Items.Clear();
            for (int i = 0; i < nipy.Count; i++)
            {
                profileListBox.Items.Add(nipy[i]);
            }
        }

        /// <summary>
        /// Copies the form into the shared BazaHelper builder and then into sqlConn. The connection
        /// string must be assigned while sqlConn is closed, which is why testButton_Click closes
        /// the connection in its finally block. With Windows authentication ticked, the user and
        /// password already in the builder are left unchanged.
        /// </summary>
        private void PobierzDanePolaczeniaSQL()
        {
            BazaHelper.serverConnBuilder.DataSource = serwerTextBox.Text;
            if (autentykacjaCheckBox.IsChecked.Value)
            {
                BazaHelper.serverConnBuilder.IntegratedSecurity = true;
            }
            else
            {
                BazaHelper.serverConnBuilder.IntegratedSecurity = false;
                BazaHelper.serverConnBuilder.UserID = userTextBox.Text;
                BazaHelper.serverConnBuilder.Password = hasloTextBox.Password;
            }

            BazaHelper.sqlConn.ConnectionString = BazaHelper.serverConnBuilder.ConnectionString;
        }

        /// <summary>
        /// Opens the connection only to list the databases, then closes it again. Besides the
        /// button, Window_Loaded calls it with null arguments.
        /// </summary>
        private void testButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Pobierz i sprawdź dane
                PobierzDanePolaczeniaSQL();

                // Otwórz połączenie
                BazaHelper.sqlConn.Open();

                statusLabel.Content = "Status: Połączony";
                statusLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.DarkGreen);

                // Pobierz dostępne podmioty z bazy
                podmiotyComboBox.Items.Clear();
                // GetSchema("Databases") returns one row per database; the system databases and
                // the launcher database are filtered out, and the rest are sorted by name.
                foreach (String s in BazaHelper.sqlConn.GetSchema("Databases")
                    .Rows.Cast<DataRow>()
                    .Select(r => r.Field<String>("database_name"))
                    .Where(db => !(db.Equals("master") || db.Equals("tempdb") || db.Equals("model") || db.Equals("msdb") || db.Equals("InsERT_Launcher")))
                    .OrderBy(db => db).ToList())
                {
                    podmiotyComboBox.Items.Add(s);
                }

                // Reselects the saved podmiot if it is still listed; otherwise it picks the first
                // database, but only when the box shows no text, so a name loaded from a profile
                // is kept.
                if (podmiotyComboBox.Items.Contains(Properties.Settings.Default.podmiot))
                {
                    podmiotyComboBox.SelectedIndex = podmiotyComboBox.Items.IndexOf(Properties.Settings.Default.podmiot);
                }
                else if (podmiotyComboBox.Items.Count > 0 && podmiotyComboBox.Text == "")
                {
                    podmiotyComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                statusLabel.Content = "Status: Niepołączony";
                statusLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.DarkRed);
                MessageBox.Show(ex.Message, "Nie można połączyć", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                try
                {
                    // Close is guarded by State because Open may have failed; a Close error is
                    // ignored so it cannot replace the message shown above.
                    if (BazaHelper.sqlConn.State == ConnectionState.Open)
                    {
                        BazaHelper.sqlConn.Close();
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Reads the first newly selected database name whenever the selection changes.
        /// </summary>
        private void OnPodmiotyComboBoxChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                string selectedItem = (string)e.AddedItems[0];
            }
        }

        bool uruchomBylKlikniety = false;

        /// <summary>
        /// Launch path: requires a database name, then runs the licence check again so demo matches
        /// the current NIP and key. It asks before starting in demo mode, saves the form as the
        /// last-used settings and hands off to MainWindow.
        /// </summary>
        private void uruchomButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(podmiotyComboBox.Text))
            {
                MessageBox.Show(
                    "Nie wybrano podmiotu. Upewnij się, że test połączenia przebiegł pomyślnie i wybierz podmiot z listy.",
                    "Brak podmiotu",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            buttonSprawdzLicencje_Click(null, null);

            if (demo && MessageBox.Show("Brak ważnej licencji. Program zostanie uruchomiony w wersji demo. Czy chcesz kontynuować?",
                "Czy uruchomić demo?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                // DanePolaczenia is built from the form values, not from sqlConn, so launching
                // does not depend on an earlier successful test.
                BazaHelper.DanePolaczenia = new DanePolaczeniaZeStartu(serwerTextBox.Text, podmiotyComboBox.Text, autentykacjaCheckBox.IsChecked.Value, userTextBox.Text, hasloTextBox.Password);

                // Zapisz profil
                Properties.Settings.Default.serwer = serwerTextBox.Text;
                Properties.Settings.Default.autentykacja = autentykacjaCheckBox.IsChecked.Value;
                Properties.Settings.Default.sqluser = userTextBox.Text;
                Properties.Settings.Default.sqlpass = hasloTextBox.Password;
                Properties.Settings.Default.podmiot = podmiotyComboBox.SelectedValue.ToString();
                Properties.Settings.Default.nip = this.textBoxNip.Text;
                Properties.Settings.Default.klucz = this.textBoxKlucz.Text;
                // Records that a launch happened, which turns on the automatic connection test in
                // Window_Loaded next time.
                Properties.Settings.Default.dostosowano = true;

                Properties.Settings.Default.Save();
                uruchomBylKlikniety = true;
                MainWindow mw = new MainWindow(demo, this.textBoxNip.Text);
                // The window is hidden rather than closed, because closing runs Window_Closing,
                // which exits the process; ShowDialog blocks here until MainWindow closes.
                this.Hide();
                mw.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Błąd połączenia z bazą nexo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void anulujButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Loads the selected profile into the form by taking the same index from each list, then
        /// checks the licence again. If the lists have different lengths, the indexing throws and
        /// the catch reports a damaged configuration.
        /// </summary>
        private void profileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (profileListBox.SelectedIndex > -1)
                {
                    serwerTextBox.Text = serwery[profileListBox.SelectedIndex];
                    // The authentication mode is stored as "T" or "N"; any other value reads as
                    // unchecked.
                    autentykacjaCheckBox.IsChecked = autentykacje[profileListBox.SelectedIndex] == "T";
                    userTextBox.Text = sqlusery[profileListBox.SelectedIndex];
                    hasloTextBox.Password = sqlpassy[profileListBox.SelectedIndex];
                    podmiotyComboBox.Text = podmioty[profileListBox.SelectedIndex];
                    this.textBoxNip.Text = nipy[profileListBox.SelectedIndex];
                    this.textBoxKlucz.Text = klucze[profileListBox.SelectedIndex];

                    buttonSprawdzLicencje_Click(null, null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Wystąpił błąd podczas wczytywania profilu (prawdopodobnie plik konfiguracyjny jest uszkodzony): " + ex.Message, "Błąd profilu", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Appends the current form as a new profile to every list and writes each list back joined
        /// with ';'. Values must not contain ';', the separator the lists are split on when they
        /// are read back.
        /// </summary>
        private void dodajButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Serwery
                serwery.Add(serwerTextBox.Text);
                Properties.Settings.Default.serwery = String.Join(";", serwery.ToArray());

                // Użytkownicy
                sqlusery.Add(userTextBox.Text);
                Properties.Settings.Default.sqlusery = String.Join(";", sqlusery.ToArray());

                // Hasła
                sqlpassy.Add(hasloTextBox.Password);
                Properties.Settings.Default.sqlpassy = String.Join(";", sqlpassy.ToArray());

                // Podmioty
                podmioty.Add(podmiotyComboBox.Text);
                Properties.Settings.Default.podmioty = String.Join(";", podmioty.ToArray());

                // Nipy
                nipy.Add(this.textBoxNip.Text);
                Properties.Settings.Default.nipy = String.Join(";", nipy.ToArray());
                klucze.Add(this.textBoxKlucz.Text);
                Properties.Settings.Default.klucze = String.Join(";", klucze.ToArray());

                // Autentykacje
                if (autentykacjaCheckBox.IsChecked.Value)
                {
                    // The "T"/"N" code is read back by profileListBox_SelectionChanged.
                    autentykacje.Add("T");
                }
                else
                {
                    autentykacje.Add("N");
                }
                Properties.Settings.Default.autentykacje = String.Join(";", autentykacje.ToArray());

                Properties.Settings.Default.Save();

                // Reloading the list box keeps its indexes in step with the lists.
                ladujNipy();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Wystąpił błąd podczas dodawania profilu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected profile from all seven lists after the user confirms.
        /// </summary>
        private void usunButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (profileListBox.SelectedIndex > -1)
                {
                    if (MessageBox.Show("Czy na pewno chcesz usunąć profil " + profileListBox.SelectedItem?.ToString() + "?", "Czy usunąć?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // Serwery
                        serwery.RemoveAt(profileListBox.SelectedIndex);
                        Properties.Settings.Default.serwery = String.Join(";", serwery.ToArray());
                        // Użytkownicy
                        sqlusery.RemoveAt(profileListBox.SelectedIndex);
                        Properties.Settings.Default.sqlusery = String.Join(";", sqlusery.ToArray());
                        // Hasła
                        sqlpassy.RemoveAt(profileListBox.SelectedIndex);
                        Properties.Settings.Default.sqlpassy = String.Join(";", sqlpassy.ToArray());
                        // Podmioty
                        podmioty.RemoveAt(profileListBox.SelectedIndex);
                        Properties.Settings.Default.podmioty = String.Join(";", podmioty.ToArray());
                        // Nipy
                        nipy.RemoveAt(profileListBox.SelectedIndex);
                        Properties.Settings.Default.nipy = String.Join(";", nipy.ToArray());
                        klucze.RemoveAt(profileListBox.SelectedIndex);
                        Properties.Settings.Default.klucze = String.Join(";", klucze.ToArray());
                        // Autentykacje
                        autentykacje.RemoveAt(profileListBox.SelectedIndex);
                        Properties.Settings.Default.autentykacje = String.Join(";", autentykacje.ToArray());

                        Properties.Settings.Default.Save();

                        // The list box is rebuilt only after all the removals, so
                        // profileListBox.SelectedIndex pointed at the same profile for every
                        // RemoveAt above.
                        ladujNipy();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Wystąpił błąd podczas usuwania profilu: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Windows authentication needs no SQL login, so the user and password boxes are disabled
        /// while the box is ticked.
        /// </summary>
        private void autentykacjaCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            userTextBox.IsEnabled = hasloTextBox.IsEnabled = false;
        }

        private void autentykacjaCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            userTextBox.IsEnabled = hasloTextBox.IsEnabled = true;
        }



        /// <summary>
        /// Enables or disables every input and button together; true enables them.
        /// </summary>
        private void UI_ZmienStan(Boolean stan)
        {
            uruchomButton.IsEnabled =
            anulujButton.IsEnabled =
            testButton.IsEnabled =
            hasloTextBox.IsEnabled =
            textBoxKlucz.IsEnabled =
            textBoxNip.IsEnabled =
            serwerTextBox.IsEnabled =
            userTextBox.IsEnabled =
            dodajButton.IsEnabled =
            usunButton.IsEnabled =
            autentykacjaCheckBox.IsEnabled =
            buttonSprawdzLicencje.IsEnabled = podmiotyComboBox.IsEnabled = stan;
        }

        String nipLicencji = "";
        /// <summary>
        /// Starts as true, so until a check proves a valid licence the launch runs in demo mode;
        /// only SprawdzLicencje sets it to false.
        /// </summary>
        Boolean demo = true;
        /// <summary>
        /// Called from the button, from the first render, on profile selection, on Enter in the NIP
        /// box and before launch. A key of "demo" in any letter case skips the server; otherwise
        /// SprawdzLicencje runs synchronously on the UI thread. The NIP and key are saved either
        /// way, and save errors are swallowed.
        /// </summary>
        private void buttonSprawdzLicencje_Click(object sender, RoutedEventArgs e)
        {
            // Reset stanu na "sprawdzanie"
            labelStatusLicencji.Content = "Sprawdzanie licencji...";
            labelStatusLicencjiDo.Content = "";

            // Jeśli klucz nie jest DEMO, sprawdzamy licencję
            if (textBoxKlucz.Text.ToLower() != "demo")
            {
                // Red is set in advance so that every outcome of SprawdzLicencje except an active
                // licence keeps red labels; only the active branch turns them green.
                labelStatusLicencji.Foreground = System.Windows.Media.Brushes.DarkRed;
                labelStatusLicencjiDo.Foreground = System.Windows.Media.Brushes.DarkRed;
                SprawdzLicencje();
            }
            else
            {
                labelStatusLicencji.Content = "DEMO";
                labelStatusLicencjiDo.Content = "";
                labelStatusLicencji.Foreground = System.Windows.Media.Brushes.DarkGreen;
                labelStatusLicencjiDo.Foreground = System.Windows.Media.Brushes.DarkGreen;
            }

            // Zapisz NIP i klucz w ustawieniach, ale chroń użytkownika przed ewentualnym wyjątkiem
            try
            {
                Properties.Settings.Default.nip = this.textBoxNip.Text;
                Properties.Settings.Default.klucz = this.textBoxKlucz.Text;
                Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sprawdza licencję i aktualizuje GUI.
        /// </summary>
        private void SprawdzLicencje()
        {
            // Domyślnie traktujemy, że licencji nie ma / mamy wersję DEMO
            demo = true;

            // Spaces are stripped from the key before it is sent and compared. The cleaned key is
            // stored in PodanyKlucz, which CzyWaznaLicencja compares against later.
            try
            {
                // Wyczyść klucz ze spacji
                string klucz = textBoxKlucz.Text.Replace(" ", "");

                // Zapisz klucz globalnie
                UstawieniaGlobalne.PodanyKlucz = klucz;

                string formatDaty = "dd-MM-yyyy";

                // Sprawdzenie licencji na serwerze
                var licenja = UstawieniaGlobalne.ApiZenrilor.PobierzLicencjeGT(
                    textBoxNip.Text,
                    UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol,
                    klucz,
                    false);

                // A reply without a key counts as no licence. A licence becomes active only when
                // the returned key equals the cleaned key, WaznaDo is not before the
                // server-supplied DataDzis, and it is not blocked; each failed condition gets its
                // own label.
                if (licenja != null && licenja.Klucz != null && licenja.Klucz != "")
                {
                    // Sprawdź, czy klucz pasuje do podanego
                    if (licenja.Klucz == klucz)
                    {
                        // Czy licencja jest jeszcze ważna
                        if (licenja.WaznaDo >= licenja.DataDzis)
                        {
                            if (!licenja.Zablokowana)
                            {
                                labelStatusLicencji.Content = "Aktywna";

                                // Unlimited licences show "dożywotnio" instead of an end date.
                                if (licenja.CzyBezterminowa)
                                {
                                    labelStatusLicencjiDo.Content = "dożywotnio";
                                }
                                else
                                {
                                    labelStatusLicencjiDo.Content = "do " + licenja.WaznaDo.ToString(formatDaty);
                                }

                                demo = false;
                                labelStatusLicencji.Foreground = System.Windows.Media.Brushes.DarkGreen;
                                labelStatusLicencjiDo.Foreground = System.Windows.Media.Brushes.DarkGreen;
                            }
                            else
                            {
                                // The colon appears only when a reason follows in the second
                                // label; the reason is also set as that label's tooltip.
                                labelStatusLicencji.Content = licenja.ZablokowanaPowod != "" ? "Zablokowana:" : "Zablokowana";
                                labelStatusLicencjiDo.Content = licenja.ZablokowanaPowod;

                                demo = true;
                                labelStatusLicencjiDo.ToolTip = licenja.ZablokowanaPowod;
                            }
                        }
                        else
                        {
                            labelStatusLicencji.Content = "Wygasła";
                            labelStatusLicencjiDo.Content = licenja.WaznaDo.ToString(formatDaty);
                        }
                    }
                    else if (licenja.Klucz != klucz && licenja.WaznaDo >= licenja.DataDzis)
                    {
                        // Klucz nie zgadza się, a licencja istnieje na serwerze i jest ważna.
                        labelStatusLicencji.Content = "Błędny klucz";
                        labelStatusLicencjiDo.Content = "";
                    }
                    else
                    {
                        // Reached when the keys differ and the server's licence has already
                        // expired.
                        labelStatusLicencji.Content = "Błąd licencji";
                        labelStatusLicencjiDo.Content = "";
                    }
                }
                else
                {
                    // No licence record, or one with an empty key: the user is told the key may
                    // belong to a different add-on.
                    labelStatusLicencji.Content = "Brak takiej licencji";
                    labelStatusLicencjiDo.Content = "";

                    MessageBox.Show(
                        "Nie odnaleziono takiej licencji.\n\nJeżeli zakupiłeś klucz, to być może wpisujesz klucz z innego dodatku." +
                        "Czyli np. klucz z importera towarów wpisywany w programie do importu dokumentu, albo klucz zakupiony dla dodatku pod Subiekta GT, a uruchamiany na dodaktu dla wersji nexo.",
                        "Brak takiej licencji",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the API call, is reported as a connection
                // failure; demo stays true from the reset above.
                labelStatusLicencji.Content = "Błąd pobrania licencji";
                labelStatusLicencjiDo.Content = "";

                MessageBox.Show(
                    "Program nie mógł połączyć się z serwerem licencji.\n\nSprawdź połączenie z internetem.\n\n" +
                    "Niektóre firewalle lub antywirusy mogą blokować połączenie z serwerem licencji. " +
                    "Czasem przez zaawansowane konfiguracje sieci (np. proxy) również nie udaje się ustanowić połączenia. " +
                    "Należy wtedy skontaktować się z administratorem sieci lokalnej lub dostawcą internetu.",
                    "Brak połączenia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// Passes the link target to Process.Start and marks the event handled so the hyperlink
        /// does not navigate inside the window.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Environment.Exit ends the whole process, including background work and any other
            // window, whenever this window closes; the launch path therefore hides the window
            // instead of closing it.
            Environment.Exit(0);
        }

        private void textBoxNip_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the NIP box runs the licence check without clicking the button.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                buttonSprawdzLicencje_Click(null, null);
            }
        }

        static bool przekierowywac = false;

        /// <summary>
        /// Stops pop-up windows from the embedded WinForms browser and opens the target outside it.
        /// The target is taken from the browser's StatusText and opened only if it parses as an
        /// absolute http or https URI; otherwise the pop-up is only suppressed. If the sender is
        /// not a WinForms WebBrowser, nothing is cancelled.
        /// </summary>
        private void webBrowser_NewWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var wb = sender as System.Windows.Forms.WebBrowser;
            if (wb != null)
            {
                e.Cancel = true;
                Uri adres;
                if (Uri.TryCreate(wb.StatusText, UriKind.Absolute, out adres)
                    && (adres.Scheme == Uri.UriSchemeHttp || adres.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(adres.AbsoluteUri);
                }
            }
        }
    }
}
