// Stand-in for the maker's API library (ApiNexoDodatki): the add-on's data sent to the licence server.
namespace ApiNexoDodatki
{
    public class DaneProgramu
    {
        public string Symbol
        {
            get; set;
        }

        public string Wersja
        {
            get; set;
        }

        public string Nazwa
        {
            get; set;
        }
    }
}
