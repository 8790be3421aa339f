/*
 * Tests BazaHelper against the TDS server in SerwerSql, which hands every statement to PostgreSQL
 * holding the seeded firma_demo database. Each test except the first fills DanePolaczenia through
 * Polacz and calls SprawdzPolaczenie before any query, so the queries run on the connection that
 * call prepares. The expected users, warehouses, warehouse blocks and NIP are the seed's rows. A
 * test that adds rows removes them again, so later tests still see only the seed's data in the
 * shared database.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace zenrilor.dodatki.nexo.Tests
{
    /// <summary>
    /// Runs against the SQL Server stand-in (stubs/SerwerSql) with the seed's data. BazaHelper
    /// shares one static connection, so these tests stay in one class and never run in parallel.
    /// </summary>
    public class BazaHelperTests
    {
        /// <summary>
        /// As StartWindow's "Uruchom" hands the connection on, then MainWindow checks it.
        /// </summary>
        private static void Polacz(string haslo = "Haslo123", string baza = "firma_demo")
        {
            BazaHelper.DanePolaczenia = new DanePolaczeniaZeStartu("localhost", baza, false, "sa", haslo);
        }

        [Fact]
        public void TestPolaczenia_ListaPodmiotow_ZawieraBazeFirmy()
        {
            // As StartWindow's testButton_Click: server and SQL login only, then the database list.
            BazaHelper.serverConnBuilder.DataSource = "localhost";
            BazaHelper.serverConnBuilder.IntegratedSecurity = false;
            BazaHelper.serverConnBuilder.UserID = "sa";
            BazaHelper.serverConnBuilder.Password = "Haslo123";
            BazaHelper.sqlConn.ConnectionString = BazaHelper.serverConnBuilder.ConnectionString;

            // sqlConn is static and SqlConnection.Open throws on a connection that is already
            // open, so the finally block closes it even when the assertion fails.
            BazaHelper.sqlConn.Open();
            try
            {
                // SqlClient answers GetSchema("Databases") with a master..sysdatabases query,
                // which SerwerSql rewrites into PostgreSQL's list of databases with the column
                // database_name.
                var bazy = BazaHelper.sqlConn.GetSchema("Databases").Rows.Cast<DataRow>().Select(r => r.Field<string>("database_name")).ToList();

                Assert.Contains("firma_demo", bazy);
            }
            finally
            {
                BazaHelper.sqlConn.Close();
            }
        }

        [Fact]
        public void SprawdzPolaczenie_LoginZSeeda_BledneHasloRzucaWyjatek()
        {
            Polacz();
            Assert.True(BazaHelper.SprawdzPolaczenie());

            Polacz("zle-haslo");
            // The second Polacz replaces the stored connection data; PostgreSQL refuses the wrong
            // password and SerwerSql sends login error 18456, which SqlClient raises as
            // SqlException.
            Assert.Throws<SqlException>(() => BazaHelper.SprawdzPolaczenie());
        }

        [Fact]
        public void PobierzUzytkownikow_TylkoAktywni()
        {
            Polacz();
            BazaHelper.SprawdzPolaczenie();

            // Sorting by Id keeps the assertions independent of the order in which the query
            // returns rows; users 1 to 3 are the seed's active ones.
            var uzytkownicy = BazaHelper.PobierzUzytkownikow().OrderBy(u => u.Id).ToList();

            Assert.Equal(new[] { 1, 2, 3 }, uzytkownicy.Select(u => u.Id));
            Assert.Equal(new[] { "ADM", "JN", "PW" }, uzytkownicy.Select(u => u.Sygnatura));
            Assert.Equal("Piotr Wiśniewski", uzytkownicy[2].Nazwa);

            // An active user without a first name is still listed, with the last name.
            using (SqlConnection polaczenie = new SqlConnection(BazaHelper.serverConnBuilder.ConnectionString))
            {
                polaczenie.Open();
                // AddWithValue gives int and nvarchar parameters, which are the only two parameter
                // types SerwerSql reads from an sp_executesql call.
                SqlCommand dodaj = new SqlCommand("INSERT INTO pd_Uzytkownik (uz_Id, uz_Login, uz_Nazwisko, uz_Status) VALUES (@v1, @v2, @v3, @v4)", polaczenie);
                dodaj.Parameters.AddWithValue("@v1", 5);
                dodaj.Parameters.AddWithValue("@v2", "MK");
                dodaj.Parameters.AddWithValue("@v3", "Kowal");
                dodaj.Parameters.AddWithValue("@v4", 1);
                dodaj.ExecuteNonQuery();
                try
                {
                    Uzytkownik bezImienia = Assert.Single(BazaHelper.PobierzUzytkownikow(), u => u.Id == 5);
                    // Trim lets the check pass whatever spaces surround the last name in Nazwa.
                    Assert.Equal("Kowal", bezImienia.Nazwa.Trim());
                }
                finally
                {
                    // User 5 is deleted even when an assertion fails, so the other tests still
                    // find only the seed's three active users.
                    SqlCommand usun = new SqlCommand("DELETE FROM pd_Uzytkownik WHERE uz_Id = @v1", polaczenie);
                    usun.Parameters.AddWithValue("@v1", 5);
                    usun.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void PobierzMagazyny_MagazynyZSeeda()
        {
            Polacz();
            BazaHelper.SprawdzPolaczenie();

            var magazyny = BazaHelper.PobierzMagazyny().OrderBy(m => m.Id).ToList();

            Assert.Equal(new[] { "MAG", "HURT", "SKLEP" }, magazyny.Select(m => m.Symbol));
            Assert.Equal("Magazyn główny", magazyny[0].Nazwa);
        }

        [Fact]
        public void DodajIUsunBlokade_ListaBlokadSieZmienia()
        {
            Polacz();
            BazaHelper.SprawdzPolaczenie();
            Uzytkownik uzytkownik = new Uzytkownik { Id = 3 };
            Magazyn magazyn = new Magazyn { Id = 1 };

            // The seed hides warehouse 3 from user 2.
            Assert.Single(BazaHelper.PobierzBlokadyMagazynu(), b => b.MagazynId == 3 && b.UzytkownikId == 2);

            Assert.True(BazaHelper.Dodaj_BlokadeMagazynu(uzytkownik, magazyn));
            BlokadaMagazyn blokada = Assert.Single(BazaHelper.PobierzBlokadyMagazynu(), b => b.MagazynId == 1 && b.UzytkownikId == 3);

            Assert.True(BazaHelper.Usun_BlokadeMagazynu(blokada));
            // The row is already gone after the first delete, so a second delete of the same block
            // returns false.
            Assert.False(BazaHelper.Usun_BlokadeMagazynu(blokada));
            // Only the seed's block of warehouse 3 for user 2 is left.
            Assert.Single(BazaHelper.PobierzBlokadyMagazynu());
        }

        [Fact]
        public void PobierzNIP_BezKresekISpacji_PustyGdyBrakBazy()
        {
            Polacz();
            BazaHelper.SprawdzPolaczenie();
            Assert.Equal("5250001234", BazaHelper.PobierzNIP());

            Polacz(baza: "brak_takiej_bazy");
            // PostgreSQL refuses a login to a database that does not exist, so SprawdzPolaczenie
            // throws; PobierzNIP then gives an empty string instead of throwing.
            Assert.Throws<SqlException>(() => BazaHelper.SprawdzPolaczenie());
            Assert.Equal("", BazaHelper.PobierzNIP());
        }
    }
}
