/*
 * Plain data holder pairing an OddzialId and OddzialSymbol with a user identified by a Guid,
 * unlike the int user id of BlokadaMagazyn.
 */
using System;

namespace zenrilor.dodatki.nexo
{
    public class BlokadaOddzial
    {
        public int Id
        {
            get; set;
        }

        public int OddzialId
        {
            get; set;
        }

        public Guid UzytkownikId
        {
            get; set;
        }

        public string OddzialSymbol
        {
            get; set;
        }

        public string UzytkownikNazwa
        {
            get; set;
        }
    }
}
