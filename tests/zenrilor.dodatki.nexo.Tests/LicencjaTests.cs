/*
 * Checks that UstawieniaGlobalne.CzyWaznaLicencja returns false both before and after a key is put
 * in PodanyKlucz.
 */
using Xunit;

namespace zenrilor.dodatki.nexo.Tests
{
    public class LicencjaTests
    {
        [Fact]
        public void CzyWaznaLicencja_BezLicencjiZSerwera_Niewazna()
        {
            Assert.False(UstawieniaGlobalne.CzyWaznaLicencja("demo"));

            UstawieniaGlobalne.PodanyKlucz = "ABCD-1234-EFGH";
            Assert.False(UstawieniaGlobalne.CzyWaznaLicencja("5250001234"));
        }
    }
}
