/*
 * Reads and changes a SQL Server database through one static connection whose settings come from
 * DanePolaczenia. SprawdzPolaczenie builds the connection string and test-opens it, so it must run
 * first: the query methods only open the connection and never set its connection string. Each
 * query method opens the shared connection if it is not open, runs one command, and closes it
 * again in finally, so the connection is closed between calls. Rows of sl_MagazynProfil pair a
 * user id with a warehouse id and can be listed, added and removed. Errors reach the caller,
 * except in PobierzNIP.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace zenrilor.dodatki.nexo
{
    public static class BazaHelper
    {
        #region PROPERTIES
        /// <summary>
        /// Reused on every call; SprawdzPolaczenie overwrites its server, database and credential
        /// fields from DanePolaczenia each time.
        /// </summary>
        public static SqlConnectionStringBuilder serverConnBuilder = new SqlConnectionStringBuilder();
        /// <summary>
        /// One connection object shared by every method; its open or closed state decides whether a
        /// method opens it first.
        /// </summary>
        public static SqlConnection sqlConn = new SqlConnection();

        /// <summary>
        /// Must be assigned before SprawdzPolaczenie runs; while it is null, that call throws a
        /// NullReferenceException, which is rethrown.
        /// </summary>
        public static DanePolaczeniaZeStartu DanePolaczenia = null;
        #endregion PROPERTIES

        /// <summary>
        /// Closes and disposes the shared connection only when it is open; any exception is
        /// ignored.
        /// </summary>
        public static void Zamknij()
        {
            try
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                    sqlConn.Dispose();
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Builds the connection string from DanePolaczenia and opens the connection, closing it
        /// again in finally; returns true on success and otherwise rethrows, so it never returns
        /// false.
        /// </summary>
        public static bool SprawdzPolaczenie()
        {
            bool wynik = false;

            try
            {
                serverConnBuilder.DataSource = DanePolaczenia.Serwer;
                serverConnBuilder.InitialCatalog = DanePolaczenia.Baza;

                // With integrated (Windows) authentication no user or password is set; otherwise
                // the SQL login from DanePolaczenia is used.
                if (DanePolaczenia.Autentykacja)
                {
                    serverConnBuilder.IntegratedSecurity = true;
                }
                else
                {
                    serverConnBuilder.IntegratedSecurity = false;
                    serverConnBuilder.UserID = DanePolaczenia.BazaUser;
                    serverConnBuilder.Password = DanePolaczenia.BazaPassword;
                }

                // Setting ConnectionString needs a closed connection; the finally blocks keep it
                // closed between calls.
                sqlConn.ConnectionString = serverConnBuilder.ConnectionString;
                sqlConn.Open();

                wynik = true;
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return wynik;
        }

        /// <summary>
        /// Returns one Uzytkownik per row with uz_Status 1, or an empty list when none match.
        /// </summary>
        public static List<Uzytkownik> PobierzUzytkownikow()
        {
            List<Uzytkownik> wynik = new List<Uzytkownik>();

            try
            {
                if (sqlConn.State != System.Data.ConnectionState.Open)
                {
                    sqlConn.Open();
                }

                // Only users with uz_Status = 1 are returned; a NULL name part counts as empty, so
                // the concatenation is never NULL.
                SqlCommand command = new SqlCommand("SELECT uz_Id, uz_Login, (COALESCE(uz_Imie, '') + ' ' + COALESCE(uz_Nazwisko, '')) as Nazwa FROM pd_Uzytkownik WHERE uz_Status = 1", sqlConn);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Uzytkownik nowyUzytkownik = new Uzytkownik();

                        nowyUzytkownik.Id = reader.GetInt32(0);
                        // The login column goes into Sygnatura.
                        nowyUzytkownik.Sygnatura = reader.GetString(1);
                        // Never null because of COALESCE; a user with no first name and the
                        // surname Kowalski gets " Kowalski", with a leading space.
                        nowyUzytkownik.Nazwa = reader.GetString(2);

                        wynik.Add(nowyUzytkownik);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return wynik;
        }

        /// <summary>
        /// Lists every row of sl_Magazyn, with no filter, as a Magazyn with its id, symbol and
        /// name.
        /// </summary>
        public static List<Magazyn> PobierzMagazyny()
        {
            List<Magazyn> wynik = new List<Magazyn>();

            try
            {
                if (sqlConn.State != System.Data.ConnectionState.Open)
                {
                    sqlConn.Open();
                }

                SqlCommand command = new SqlCommand("SELECT mag_Id, mag_Symbol, mag_Nazwa FROM sl_Magazyn", sqlConn);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Magazyn nowyMagazyn = new Magazyn();

                        nowyMagazyn.Id = reader.GetInt32(0);
                        nowyMagazyn.Symbol = reader.GetString(1);
                        nowyMagazyn.Nazwa = reader.GetString(2);

                        wynik.Add(nowyMagazyn);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return wynik;
        }

        /// <summary>
        /// Lists every row of sl_MagazynProfil; the first selected column is the constant 1, so Id
        /// is 1 on every entry, and Usun_BlokadeMagazynu identifies a row by its user and warehouse
        /// ids instead.
        /// </summary>
        public static List<BlokadaMagazyn> PobierzBlokadyMagazynu()
        {
            List<BlokadaMagazyn> wynik = new List<BlokadaMagazyn>();

            try
            {
                if (sqlConn.State != System.Data.ConnectionState.Open)
                {
                    sqlConn.Open();
                }

                SqlCommand command = new SqlCommand("SELECT 1, pf_IdObiektu, pf_idUzytkownika FROM sl_MagazynProfil", sqlConn);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        BlokadaMagazyn nowyBlokadaMagazyn = new BlokadaMagazyn();

                        nowyBlokadaMagazyn.Id = reader.GetInt32(0);
                        nowyBlokadaMagazyn.MagazynId = reader.GetInt32(1);
                        // MagazynNazwa and UzytkownikNazwa are not read here and stay null.
                        nowyBlokadaMagazyn.UzytkownikId = reader.GetInt32(2);

                        wynik.Add(nowyBlokadaMagazyn);
                    }
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return wynik;
        }

        /// <summary>
        /// Inserts one row pairing user.Id with mag.Id and returns true when at least one row was
        /// written; nothing here checks for an existing identical pair.
        /// </summary>
        public static bool Dodaj_BlokadeMagazynu(Uzytkownik user, Magazyn mag)
        {
            bool wynik = false;

            try
            {
                if (sqlConn.State != System.Data.ConnectionState.Open)
                {
                    sqlConn.Open();
                }

                SqlCommand command = new SqlCommand("INSERT INTO sl_MagazynProfil (pf_idUzytkownika, pf_IdObiektu) VALUES (@v1, @v2)", sqlConn);

                // @v1 is the user and @v2 the warehouse, matching the column order of the INSERT.
                command.Parameters.AddWithValue("@v1", user.Id);
                command.Parameters.AddWithValue("@v2", mag.Id);

                int result = command.ExecuteNonQuery();

                if (result > 0)
                {
                    wynik = true;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return wynik;
        }

        /// <summary>
        /// Deletes every row with the same user and warehouse ids as blokada, ignoring its Id;
        /// returns false when no row matched, for example when the pair is already gone.
        /// </summary>
        public static bool Usun_BlokadeMagazynu(BlokadaMagazyn blokada)
        {
            bool wynik = false;

            try
            {
                if (sqlConn.State != System.Data.ConnectionState.Open)
                {
                    sqlConn.Open();
                }

                SqlCommand command = new SqlCommand("DELETE FROM sl_MagazynProfil WHERE pf_idUzytkownika = @v1 AND pf_IdObiektu = @v2", sqlConn);

                command.Parameters.AddWithValue("@v1", blokada.UzytkownikId);
                command.Parameters.AddWithValue("@v2", blokada.MagazynId);

                int result = command.ExecuteNonQuery();

                if (result > 0)
                {
                    wynik = true;
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return wynik;
        }

        /// <summary>
        /// Reads adr_NIP from the adr__Ewid row with object id 1 and address type 8, then removes
        /// spaces and dashes; any exception is swallowed and the empty string is returned.
        /// </summary>
        public static string PobierzNIP()
        {
            string wynik = "";

            try
            {
                if (sqlConn.State != System.Data.ConnectionState.Open)
                {
                    sqlConn.Open();
                }


                SqlCommand command = new SqlCommand("SELECT adr_NIP FROM adr__Ewid WHERE (adr_IdObiektu = 1) AND (adr_TypAdresu = 8)", sqlConn);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // When several rows match, the last non-null value wins; a NULL leaves the
                    // earlier value in place.
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            wynik = reader.GetString(0);
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (sqlConn.State == System.Data.ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            if (wynik != null)
            {
                // For example, "123-456 78 90" becomes "1234567890".
                wynik = wynik.Replace(" ", "").Replace("-", "").Trim();
            }

            return wynik;
        }
    }
}
