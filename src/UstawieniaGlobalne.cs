/*
 * Process-wide static settings and a licence check that can be used outside the start window. The
 * shared API client is created with a folder under the user's roaming application data.
 * Pobierz_DaneDodatku fills one shared DaneProgramu that describes this add-on. CzyWaznaLicencja
 * relies on PodanyKlucz having been set by the start window's licence check.
 */
using System;
using System.Security.Cryptography;

namespace zenrilor.dodatki.nexo
{
    public static class UstawieniaGlobalne
    {
        /// <summary>
        /// Adres URL prezentacji
        /// </summary>
        public static string PromoLink = "http://www.promo.example/promo_launcher/gt.php";

        public static string PodanyKlucz = "";

        public static readonly string FolderAplikacji =
          Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Zenrilor\\SGT_UKRYWANIE_MAGAZYNOW\\";

        public static ApiNexoDodatki.ApiZenrilor ApiZenrilor = new ApiNexoDodatki.ApiZenrilor(FolderAplikacji);
        public static string Wersja = "1.0.0";

        public static string[] InfoOWersji;

        private static ApiNexoDodatki.DaneProgramu DaneDodatku = new ApiNexoDodatki.DaneProgramu();
        /// <summary>
        /// Rewrites the same three fields on every call and returns the one shared instance, so all
        /// callers get the same object.
        /// </summary>
        public static ApiNexoDodatki.DaneProgramu Pobierz_DaneDodatku()
        {

            DaneDodatku.Symbol = "ukrywanieMag_GT";
            DaneDodatku.Wersja = UstawieniaGlobalne.Wersja;
            DaneDodatku.Nazwa = "Subiekt GT - Ukrywanie Magazynów";

            return DaneDodatku;
        }

        /// <summary>
        /// Returns true only when the server returns a licence whose key equals PodanyKlucz, whose
        /// WaznaDo is not before DataDzis, and which is not blocked. A nip of exactly "demo"
        /// returns false without a call. After an exception it waits 5 seconds before retrying,
        /// while a null reply retries at once, so five failing calls block the caller for about 25
        /// seconds.
        /// </summary>
        public static bool CzyWaznaLicencja(String nip)
        {
            bool czyWazny = false;
            try
            {
                if (nip != "demo")
                {
                    var daneProgramu = Pobierz_DaneDodatku();

                    if (daneProgramu != null)
                    {
                        ApiNexoDodatki.Licencja licenja = null;

                        // Dopuszczalna liczba prób pobrania informacji o licencji
                        int dopuszczalnaIloscProb = 5;

                        // Próbuj do 5 razy, dopóki połączenie się nie uda
                        for (int i = 0; i < dopuszczalnaIloscProb; i++)
                        {
                            try
                            {
                                licenja = UstawieniaGlobalne.ApiZenrilor.PobierzLicencjeGT(nip, daneProgramu.Symbol, PodanyKlucz, false);

                                // jeśli się nie da połączyć to będziemy próbować ponownie
                                // jeśli łączenie nie będzie możliwe wyskoczy wyjątek
                                if (licenja != null)
                                    break;
                            }
                            catch (Exception ex)
                            {
                                System.Threading.Thread.Sleep(5000);
                            }
                        }


                        if (licenja != null && licenja.Klucz != null && licenja.Klucz != "" && licenja.Klucz == PodanyKlucz)
                        {
                            if (licenja.WaznaDo >= licenja.DataDzis)
                            {
                                if (!licenja.Zablokowana)
                                {
                                    czyWazny = true;
                                }
                                else
                                {
                                   czyWazny = false;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return czyWazny;
        }
    }
}
