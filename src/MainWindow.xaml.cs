/*
 * Lets a user hide chosen warehouses from chosen users by adding and removing warehouse-block
 * records through BazaHelper. The constructor checks the database connection. After the first
 * render, the entered NIP is matched against the database, a log record is sent in the background,
 * and warehouses, users and blocks are loaded off the UI thread. The three lists are shared state:
 * each block gets its warehouse and user names from the other two lists, so those must be loaded
 * before any block refresh. The add and remove handlers write through BazaHelper and then reload
 * only the blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace zenrilor.dodatki.nexo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced by the constructor argument. It is also sent in every log record and compared
        /// with the database NIP when logging.
        /// </summary>
        private string nip = "demo";
        /// <summary>
        /// When true, the NIP check is skipped and adding is refused once one block exists.
        /// </summary>
        private bool demo;

        /// <summary>
        /// Lookup source for block names and the combo boxes. It is replaced only when a load
        /// returns a non-null list, so a failed load keeps the earlier contents.
        /// </summary>
        private List<Uzytkownik> ListaUzytkownikow_All = new List<Uzytkownik>();
        private List<Magazyn> ListaMagazynow_All = new List<Magazyn>();
        private List<BlokadaMagazyn> ListaBlokadMag_All = new List<BlokadaMagazyn>();

        public MainWindow(bool demo, string nip)
        {
            InitializeComponent();
            this.demo = demo;
            this.nip = nip;

            // If the check throws, the error is shown, sent as log text, and closing of the window
            // is requested from inside the constructor.
            try
            {
                BazaHelper.SprawdzPolaczenie();
            }
            catch (Exception x)
            {
                MessageBox.Show("Błąd podczas sprawdzania połączenia z bazą Subiekt GT:\n\n" + x.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                WyslijLog(x.Message);
                Close();
            }
        }

        /// <summary>
        /// The short delay yields to the dispatcher so the loading overlay can be drawn before the
        /// work starts.
        /// </summary>
        private async void kreatorWindow_ContentRendered(object sender, EventArgs e)
        {
            PokazLadowanie("Trwa inicjowanie aplikacji...");

            await Task.Delay(50);

            bool zakoncz = false;

            // The check queries the database, so it runs on a pool thread; the captured flag is
            // read only after the await. Demo mode or a null NIP skips it. Dashes are removed
            // first, so "12-34" becomes "1234".
            await Task.Run(() =>
            {
                if (!demo && nip != null)
                {
                    string NIP = nip.Replace("-", "");
                    if (!czyNipPoprawny(NIP))
                    {
                        zakoncz = true;
                    }
                }
            });

            // On a mismatch the log is still sent, without error text, so it carries the host
            // name. The whole process then exits instead of only this window closing.
            if (zakoncz)
            {
                WyslijLog();
                UkryjLadowanie();
                MessageBox.Show("Podany NIP nie odpowiada numerowi NIP wybranego podmiotu w Subiekcie GT. Sprawdź poprawność numeru NIP. \n\nAby skorzystać z wersji demonstracyjnej wpisz \"demo\" w pola NIP i Klucz.", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
                return;
            }

            WyslijLog();

            // The overlay is hidden so the modal warning is not covered, then shown again before
            // loading.
            if (demo == true)
            {
                UkryjLadowanie();
                MessageBox.Show("Program działa w wersji demo. \n\nTo znaczy, że można dodać do 1 blokady magazynu. \nJeśli chcesz skorzystać z pełnej funkcjonalności musisz zakupić licencję.", "Wersja demo", MessageBoxButton.OK, MessageBoxImage.Warning);
                PokazLadowanie("Trwa wczytywanie danych z bazy...");
            }

            await WczytajWszystkieDaneAsync();
            // Only reached after loading, so the promo page never delays the data.
            ZaladujPromoBox();
        }

        /// <summary>
        /// Runs as a task that is not awaited, and every failure inside it is swallowed, so logging
        /// never blocks or breaks the window. The IP is the public one from the API; if that
        /// throws, the first IPv4 address of the local host is used; otherwise it stays "nie
        /// pobrano".
        /// </summary>
        private void WyslijLog(string blad = null)
        {
            Task.Run(() =>
            {
                string ip = "nie pobrano";
                try
                {
                    ip = UstawieniaGlobalne.ApiZenrilor.GetPublicIP();
                }
                catch
                {
                    try
                    {
                        var cip = Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault();
                        if (cip != null)
                        {
                            ip = cip.ToString();
                        }
                    }
                    catch { }
                }

                try
                {
                    var hostname = Dns.GetHostEntry(Dns.GetHostName());
                    string SubiektGT_baza = BazaHelper.DanePolaczenia.Baza;
                    try
                    {
                        // If the database NIP is non-null and differs from the stored NIP, it is
                        // appended to the database name. For example, base "B", database NIP "111"
                        // and entered "demo" give "B(111)".
                        var dane_podmiotu = BazaHelper.PobierzNIP();
                        if (dane_podmiotu != nip && dane_podmiotu != null)
                        {
                            SubiektGT_baza = SubiektGT_baza + "(" + dane_podmiotu + ")";
                        }
                    }
                    catch { }

                    // The fifth argument carries the error text when one was given, otherwise the
                    // host name.
                    if (blad != null)
                    {
                        UstawieniaGlobalne.ApiZenrilor.WyslijLog(UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol, nip, UstawieniaGlobalne.Wersja, ip, blad, SubiektGT_baza);
                    }
                    else
                    {
                        UstawieniaGlobalne.ApiZenrilor.WyslijLog(UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol, nip, UstawieniaGlobalne.Wersja, ip, hostname.HostName, SubiektGT_baza);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Waits 500 ms, then queues navigation at ApplicationIdle priority, so it runs only when
        /// the dispatcher has no more urgent work; navigation errors are ignored.
        /// </summary>
        private async void ZaladujPromoBox()
        {
            await Task.Delay(500);
            this.Dispatcher.InvokeAsync(() =>
            {
                try { webBrowser.Navigate(UstawieniaGlobalne.PromoLink); } catch { }
            }, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Closes the database helper and then ends the whole process, so no other window stays
        /// open after this one closes.
        /// </summary>
        private void kreatorWindow_Closing(object sender, CancelEventArgs e)
        {
            BazaHelper.Zamknij();
            Environment.Exit(0);
        }

        /// <summary>
        /// Spaces and dashes are stripped. The result is true only when the database NIP is
        /// non-null and contains the entered digits as a substring, so a database value such as
        /// "PL1234" matches an entry of "1234".
        /// </summary>
        private bool czyNipPoprawny(string nip)
        {
            if (string.IsNullOrEmpty(nip)) return false;
            nip = nip.Replace(" ", "").Replace("-", "").ToString();

            var dbNip = BazaHelper.PobierzNIP();
            if (dbNip != null && dbNip.Contains(nip)) return true;

            return false;
        }

        /// <summary>
        /// Pop-ups are cancelled and the link under the cursor, read from StatusText, is opened
        /// with the shell only when it is an absolute http or https URI. If the sender is not a
        /// WinForms WebBrowser or the status text is empty, nothing is cancelled.
        /// </summary>
        private void webBrowser_NewWindow(object sender, CancelEventArgs e)
        {
            try
            {
                var wb = sender as System.Windows.Forms.WebBrowser;
                if (wb != null && !string.IsNullOrEmpty(wb.StatusText))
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
            catch { }
        }

        /// <summary>
        /// One overlay serves every operation; each call replaces its text.
        /// </summary>
        private void PokazLadowanie(string tekst)
        {
            GridLoading.Visibility = Visibility.Visible;
            TextBlockLoadingText.Text = tekst;
        }

        private void UkryjLadowanie()
        {
            GridLoading.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The three reads run in sequence on a pool thread. The first exception stops the rest,
        /// leaving their lists null, and the error box is marshalled to the UI thread.
        /// </summary>
        private async Task WczytajWszystkieDaneAsync()
        {
            PokazLadowanie("Trwa wczytywanie danych z bazy...");

            List<Magazyn> tempMagazyny = null;
            List<Uzytkownik> tempUzytkownicy = null;
            List<BlokadaMagazyn> tempBlokady = null;

            await Task.Run(() =>
            {
                try
                {
                    tempMagazyny = BazaHelper.PobierzMagazyny();
                    tempUzytkownicy = BazaHelper.PobierzUzytkownikow();
                    tempBlokady = BazaHelper.PobierzBlokadyMagazynu();
                }
                catch (Exception ex)
                {
                    this.Dispatcher.Invoke(() => MessageBox.Show("Błąd podczas pobierania danych z bazy: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error));
                }
            });

            // Warehouses and users are assigned before blocks, because the naming loop below looks
            // up ids in them.
            if (tempMagazyny != null) ListaMagazynow_All = tempMagazyny;
            if (tempUzytkownicy != null) ListaUzytkownikow_All = tempUzytkownicy;

            if (tempBlokady != null)
            {
                ListaBlokadMag_All = tempBlokady;
                for (int i = 0; i < ListaBlokadMag_All.Count; i++)
                {
                    var mag = ListaMagazynow_All.FirstOrDefault(x => x.Id == ListaBlokadMag_All[i].MagazynId);
                    // Ids with no match get a placeholder name instead of null.
                    ListaBlokadMag_All[i].MagazynNazwa = mag != null ? mag.Nazwa : "(Nieznany magazyn)";

                    var user = ListaUzytkownikow_All.FirstOrDefault(x => x.Id == ListaBlokadMag_All[i].UzytkownikId);
                    ListaBlokadMag_All[i].UzytkownikNazwa = user != null ? user.Nazwa : "(Nieznany użytkownik)";
                }
            }

            // Controls receive copies made with ToList, so rebinding never shares a list instance
            // with the fields.
            comboBoxMagazyn.ItemsSource = ListaMagazynow_All.ToList();
            comboBoxMagazyn.DisplayMemberPath = "Nazwa";
            comboBoxUzytkownik.ItemsSource = ListaUzytkownikow_All.ToList();
            comboBoxUzytkownik.DisplayMemberPath = "Nazwa";

            // The grid is cleared before the fresh copy is bound.
            dataGridViewMagazyny.ItemsSource = null;
            dataGridViewMagazyny.ItemsSource = ListaBlokadMag_All.ToList();

            UkryjLadowanie();
        }

        /// <summary>
        /// Reloads only the blocks and names them from the lists loaded at startup, so a warehouse
        /// or user added to the database since then shows the placeholder. On failure the grid
        /// keeps its old rows; the overlay is hidden either way.
        /// </summary>
        private async Task OdswiezBlokadyAsync()
        {
            PokazLadowanie("Trwa odświeżanie danych...");

            List<BlokadaMagazyn> tempBlokady = null;
            await Task.Run(() =>
            {
                try { tempBlokady = BazaHelper.PobierzBlokadyMagazynu(); }
                catch (Exception ex) { this.Dispatcher.Invoke(() => MessageBox.Show("Błąd podczas odświeżania blokad: " + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error)); }
            });

            if (tempBlokady != null)
            {
                ListaBlokadMag_All = tempBlokady;
                for (int i = 0; i < ListaBlokadMag_All.Count; i++)
                {
                    var mag = ListaMagazynow_All.FirstOrDefault(x => x.Id == ListaBlokadMag_All[i].MagazynId);
                    ListaBlokadMag_All[i].MagazynNazwa = mag != null ? mag.Nazwa : "(Nieznany magazyn)";

                    var user = ListaUzytkownikow_All.FirstOrDefault(x => x.Id == ListaBlokadMag_All[i].UzytkownikId);
                    ListaBlokadMag_All[i].UzytkownikNazwa = user != null ? user.Nazwa : "(Nieznany użytkownik)";
                }
                dataGridViewMagazyny.ItemsSource = null;
                dataGridViewMagazyny.ItemsSource = ListaBlokadMag_All.ToList();
            }

            UkryjLadowanie();
        }

        /// <summary>
        /// Both selections are required. Duplicates are checked against the in-memory list from the
        /// last load or refresh.
        /// </summary>
        private async void buttonBlokadaMag_Click(object sender, RoutedEventArgs e)
        {
            Magazyn mag = comboBoxMagazyn.SelectedItem as Magazyn;
            Uzytkownik user = comboBoxUzytkownik.SelectedItem as Uzytkownik;

            if (mag == null || user == null)
            {
                MessageBox.Show("Wybierz użytkownika oraz magazyn przed dodaniem blokady.", "Brak wyboru", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var existing = ListaBlokadMag_All.Where(b => b.MagazynId == mag.Id && b.UzytkownikId == user.Id).FirstOrDefault();
            if (existing != null)
            {
                MessageBox.Show("Istnieje już blokada dla tego użytkownika i magazynu", "Blokada istnieje", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                if (MessageBox.Show("Czy na pewno ukryć użytkownikowi " + user.Nazwa + " widoczność magazynu " + mag.Nazwa + "?", "Czy na pewno?", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // The demo limit is checked after confirmation. For example, with one existing
                    // block, Count 1 >= 1 throws, and the catch below shows the message.
                    if (demo && ListaBlokadMag_All.Count >= 1)
                        throw new Exception("Wersja demo - nie można dodać więcej blokad. Należy zakupić pełną wersję programu.");

                    PokazLadowanie("Trwa dodawanie blokady...");
                    bool isSuccess = false;
                    // The database write runs on a pool thread, and the captured result is read
                    // after the await.
                    await Task.Run(() => { isSuccess = BazaHelper.Dodaj_BlokadeMagazynu(user, mag); });

                    if (isSuccess)
                    {
                        MessageBox.Show("Dodano pomyślnie", "Dodano", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The refresh hides the overlay itself, so only the failure branch hides
                        // it here.
                        await OdswiezBlokadyAsync();
                    }
                    else
                    {
                        UkryjLadowanie();
                        MessageBox.Show("Wystąpił nieznany błąd podczas dodawania blokady :(\n\nByć może utracono połączenie z bazą w trakcie wykonywania operacji (np. firewalle, antywirusy, fizyczne odłączenie komputera od sieci lub serwera).", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception x)
            {
                UkryjLadowanie();
                MessageBox.Show("Błąd podczas dodawania blokady:\n\n" + x.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ButtonUsunBlokMag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The block comes from the DataContext of the clicked button, which is its grid
                // row.
                var blokada = (sender as Button).DataContext as BlokadaMagazyn;
                if (blokada != null)
                {
                    if (MessageBox.Show("Czy na pewno usunąć użytkownikowi " + blokada.UzytkownikNazwa + " blokadę widoczności magazynu " + blokada.MagazynNazwa + "?", "Czy na pewno?", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        PokazLadowanie("Trwa usuwanie blokady...");
                        bool isSuccess = false;
                        // Removal uses the row object as bound, so its ids are those from the last
                        // load or refresh.
                        await Task.Run(() => { isSuccess = BazaHelper.Usun_BlokadeMagazynu(blokada); });

                        if (isSuccess)
                        {
                            MessageBox.Show("Usunięto blokadę pomyślnie", "Usunięto", MessageBoxButton.OK, MessageBoxImage.Information);
                            await OdswiezBlokadyAsync();
                        }
                        else
                        {
                            UkryjLadowanie();
                            MessageBox.Show("Wystąpił nieznany błąd podczas usuwania blokady :(\n\nByć może utracono połączenie z bazą w trakcie wykonywania operacji (np. firewalle, antywirusy, fizyczne odłączenie komputera od sieci lub serwera) lub użytkownik nie ma uprawnień do takiej operacji.", "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                UkryjLadowanie();
                MessageBox.Show("Błąd podczas usuwania blokady:\n\n" + x.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
