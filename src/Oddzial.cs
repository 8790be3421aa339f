/*
 * Plain data holder with an id and a symbol.
 */
namespace zenrilor.dodatki.nexo
{
    public class Oddzial
    {
        public int Id
        {
            get; set;
        }

        public string Symbol
        {
            get; set;
        }
    }
}
