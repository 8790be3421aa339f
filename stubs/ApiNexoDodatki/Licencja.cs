// Stand-in for the maker's API library (ApiNexoDodatki): a licence as the licence server would describe it.
using System;

namespace ApiNexoDodatki
{
    public class Licencja
    {
        public string Klucz
        {
            get; set;
        }

        public DateTime WaznaDo
        {
            get; set;
        }

        public DateTime DataDzis
        {
            get; set;
        }

        public bool Zablokowana
        {
            get; set;
        }

        public string ZablokowanaPowod
        {
            get; set;
        }

        public bool CzyBezterminowa
        {
            get; set;
        }
    }
}
