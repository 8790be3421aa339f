/*
 * Plain data holder for a user: numeric id, signature and name.
 */
namespace zenrilor.dodatki.nexo
{
    public class Uzytkownik
    {
        public int Id { get; set; }
        public string Sygnatura { get; set; }
        public string Nazwa { get; set; }
    }
}
