/*
 * Connection settings that BazaHelper.SprawdzPolaczenie turns into a connection string; the
 * setters are internal, so code outside this assembly sets values only through the constructor or
 * Ustaw.
 */
namespace zenrilor.dodatki.nexo
{
    public class DanePolaczeniaZeStartu
    {
        public string Serwer
        {
            get; internal set;
        }

        public string Baza
        {
            get; internal set;
        }

        public bool Autentykacja
        {
            get; internal set;
        }


        public string BazaUser
        {
            get; internal set;
        }

        public string BazaPassword
        {
            get; internal set;
        }

        public DanePolaczeniaZeStartu()
        {

        }

        /// <summary>
        /// By default integrated authentication is selected; BazaHelper then ignores the stored
        /// user and password.
        /// </summary>
        public DanePolaczeniaZeStartu(string serwer, string baza, bool autentykacja = true, string user = "sa", string pass = "")
        {
            Serwer = serwer;
            Baza = baza;
            Autentykacja = autentykacja;
            BazaUser = user;
            BazaPassword = pass;
        }

        public void Ustaw(string serwer, string baza, bool autentykacja = true, string user = "sa", string pass = "")
        {
            Serwer = serwer;
            Baza = baza;
            Autentykacja = autentykacja;
            BazaUser = user;
            BazaPassword = pass;
        }
    }
}
