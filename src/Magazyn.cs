/*
 * Plain record of one sl_Magazyn row, filled by BazaHelper.PobierzMagazyny.
 */
namespace zenrilor.dodatki.nexo
{
    public class Magazyn
    {
        public int Id
        {
            get; set;
        }

        public string Symbol
        {
            get; set;
        }

        public string Nazwa
        {
            get; set;
        }
    }
}
