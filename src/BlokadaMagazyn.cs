/*
 * Data holder pairing a warehouse id with a user id from sl_MagazynProfil; BazaHelper leaves the
 * two name fields unset.
 */
namespace zenrilor.dodatki.nexo
{
    public class BlokadaMagazyn
    {
        public int Id
        {
            get; set;
        }

        public int MagazynId
        {
            get; set;
        }

        public int UzytkownikId
        {
            get; set;
        }

        public string MagazynNazwa
        {
            get; set;
        }

        public string UzytkownikNazwa
        {
            get; set;
        }
    }
}
