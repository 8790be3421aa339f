// Stand-in for the maker's API library (ApiNexoDodatki): the maker's server is replaced by the folder
// given to the constructor, and the licence server always refuses.
using System;
using System.IO;

namespace ApiNexoDodatki
{
    public class ApiZenrilor
    {
        private readonly string folder;

        public ApiZenrilor(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The licence server is not rebuilt: no licence is ever returned, whatever is asked.
        /// </summary>
        public Licencja PobierzLicencjeGT(string nip, string symbol, string klucz, bool opcja)
        {
            return null;
        }

        /// <summary>
        /// Lines of the file named after the symbol (the first one is the newest version), or null
        /// when there is no such file.
        /// </summary>
        public string[] PobierzInfoWersji(string symbol)
        {
            string plik = Path.Combine(folder, symbol);

            if (!File.Exists(plik))
            {
                return null;
            }

            return File.ReadAllLines(plik);
        }

        /// <summary>
        /// There is no internet here, so the public address can't be had.
        /// </summary>
        public string GetPublicIP()
        {
            throw new InvalidOperationException("Brak połączenia z internetem - nie można pobrać publicznego adresu IP.");
        }

        /// <summary>
        /// Appends one line with all the arguments to the log file in the folder.
        /// </summary>
        public void WyslijLog(string symbol, string nip, string wersja, string ip, string opis, string baza)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "log.txt"), string.Join("\t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), symbol, nip, wersja, ip, opis, baza) + Environment.NewLine);
        }
    }
}
