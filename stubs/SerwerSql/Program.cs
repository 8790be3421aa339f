// Stand-in for SQL Server: speaks the part of TDS that System.Data.SqlClient uses in this program
// (PRELOGIN without encryption, LOGIN7 with a SQL login, SQL batches, RPC sp_executesql) and hands
// every statement on to PostgreSQL, which also checks the login's user and password.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;

namespace SerwerSql
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the TDS port (1433), then the PostgreSQL host and port (localhost 5432).
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string hostPostgres = args.Length > 1 ? args[1] : "localhost";
            int portPostgres = args.Length > 2 ? int.Parse(args[2]) : 5432;

            // Only the loopback address is bound, so unlike a default SQL Server instance this
            // server cannot be reached from other machines.
            TcpListener nasluch = new TcpListener(IPAddress.Loopback, port);
            nasluch.Start();
            Console.WriteLine("Nasłuch TDS na 127.0.0.1:" + port + ", PostgreSQL na " + hostPostgres + ":" + portPostgres);

            while (true)
            {
                TcpClient klient = nasluch.AcceptTcpClient();
                Sesja sesja = new Sesja(klient, hostPostgres, portPostgres);
                Task.Run(() => sesja.Obsluz());
            }
        }
    }

    /// <summary>
    /// One client connection and the PostgreSQL connection opened for it at login.
    /// </summary>
    public class Sesja
    {
        private const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10;
        private const ushort CMD_SELECT = 0xC1, CMD_ZMIANA = 0xC3;

        // Collation of the server and of every text column: LCID 0x0409, case-insensitive, sort id 52.
        private static readonly byte[] Kolacja = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient klient;
        private readonly NetworkStream strumien;
        private readonly string hostPostgres;
        private readonly int portPostgres;
        private NpgsqlConnection baza;
        private int rozmiarPakietu = 4096;

        public Sesja(TcpClient klient, string hostPostgres, int portPostgres)
        {
            this.klient = klient;
            this.strumien = klient.GetStream();
            this.hostPostgres = hostPostgres;
            this.portPostgres = portPostgres;
        }

        public void Obsluz()
        {
            try
            {
                while (true)
                {
                    byte typ;
                    byte[] dane = CzytajKomunikat(out typ);

                    switch (typ)
                    {
                        case 0x12:
                            Wyslij(OdpowiedzPrelogin());
                            break;
                        case 0x10:
                            if (!Zaloguj(dane))
                            {
                                return;
                            }
                            break;
                        case 0x01:
                            int naglowki = BitConverter.ToInt32(dane, 0);
                            Wykonaj(Encoding.Unicode.GetString(dane, naglowki, dane.Length - naglowki), new List<NpgsqlParameter>(), false);
                            break;
                        case 0x03:
                            WykonajRpc(dane);
                            break;
                        default:
                            // Attention packets, which SqlClient sends to cancel a command or on a
                            // timeout and SQL Server acknowledges, fall here too and end the
                            // session instead.
                            throw new NotSupportedException("Nieobsługiwany typ pakietu TDS: " + typ);
                    }
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("Błąd sesji: " + ex.Message);
            }
            finally
            {
                if (baza != null)
                {
                    baza.Dispose();
                }
                klient.Dispose();
            }
        }

        /// <summary>
        /// Reads packets up to the one marked end of message and returns their joined payload.
        /// </summary>
        private byte[] CzytajKomunikat(out byte typ)
        {
            MemoryStream wynik = new MemoryStream();
            byte[] naglowek = new byte[8];

            while (true)
            {
                strumien.ReadExactly(naglowek, 0, 8);
                typ = naglowek[0];

                byte[] dane = new byte[((naglowek[2] << 8) | naglowek[3]) - 8];
                strumien.ReadExactly(dane, 0, dane.Length);
                wynik.Write(dane, 0, dane.Length);

                if ((naglowek[1] & 0x01) != 0)
                {
                    return wynik.ToArray();
                }
            }
        }

        /// <summary>
        /// Sends a response (packet type 4) cut into packets of the negotiated size.
        /// </summary>
        private void Wyslij(byte[] dane)
        {
            int pozycja = 0;
            byte numer = 1;

            do
            {
                int dlugosc = Math.Min(rozmiarPakietu - 8, dane.Length - pozycja);
                byte[] pakiet = new byte[dlugosc + 8];

                pakiet[0] = 0x04;
                pakiet[1] = (byte)(pozycja + dlugosc == dane.Length ? 0x01 : 0x00);
                pakiet[2] = (byte)((dlugosc + 8) >> 8);
                pakiet[3] = (byte)(dlugosc + 8);
                pakiet[6] = numer++;
                Buffer.BlockCopy(dane, pozycja, pakiet, 8, dlugosc);

                strumien.Write(pakiet, 0, pakiet.Length);
                pozycja += dlugosc;
            }
            while (pozycja < dane.Length);
        }

        /// <summary>
        /// Options VERSION and ENCRYPTION (not supported), so the whole session stays unencrypted.
        /// </summary>
        private static byte[] OdpowiedzPrelogin()
        {
            return new byte[]
            {
                0x00, 0x00, 0x0B, 0x00, 0x06,
                0x01, 0x00, 0x11, 0x00, 0x01,
                0xFF,
                0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
                0x02
            };
        }

        /// <summary>
        /// Opens the PostgreSQL connection with the login's user, password and database; a refused
        /// login is answered with an error and ends the session.
        /// </summary>
        private bool Zaloguj(byte[] dane)
        {
            rozmiarPakietu = BitConverter.ToInt32(dane, 8);
            string uzytkownik = PoleLogowania(dane, 40);
            string nazwaBazy = PoleLogowania(dane, 68);

            // The password is sent with each byte XOR-ed with 0xA5 after its nibbles were swapped.
            byte[] haslo = new byte[BitConverter.ToUInt16(dane, 46) * 2];
            for (int i = 0; i < haslo.Length; i++)
            {
                int b = dane[BitConverter.ToUInt16(dane, 44) + i] ^ 0xA5;
                haslo[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }

            MemoryStream odpowiedz = new MemoryStream();
            BinaryWriter w = new BinaryWriter(odpowiedz);

            try
            {
                NpgsqlConnectionStringBuilder ustawienia = new NpgsqlConnectionStringBuilder();
                ustawienia.Host = hostPostgres;
                ustawienia.Port = portPostgres;
                ustawienia.Username = uzytkownik;
                ustawienia.Password = Encoding.Unicode.GetString(haslo);
                // There is no master database here: an empty or master name opens PostgreSQL's
                // postgres database, while the ENVCHANGE sent below still reports master.
                ustawienia.Database = (nazwaBazy == "" || nazwaBazy == "master") ? "postgres" : nazwaBazy;

                baza = new NpgsqlConnection(ustawienia.ConnectionString);
                baza.Open();
            }
            catch (Exception ex)
            {
                ZapiszBlad(w, 18456, 14, "Login failed for user '" + uzytkownik + "'. " + ex.Message);
                ZapiszDone(w, DONE, DONE_ERROR, 0, 0);
                Wyslij(odpowiedz.ToArray());
                return false;
            }

            ZapiszZmiane(w, 1, NapisB(nazwaBazy == "" ? "master" : nazwaBazy));
            ZapiszZmiane(w, 7, Polacz(new byte[] { 5 }, Kolacja));
            ZapiszZmiane(w, 4, NapisB(rozmiarPakietu.ToString(CultureInfo.InvariantCulture)));

            byte[] nazwaSerwera = NapisB("Microsoft SQL Server");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + nazwaSerwera.Length + 4));
            w.Write((byte)1);
            // TDS 7.4, written high byte first, then the server version 15.0.2000.
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write(nazwaSerwera);
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });

            ZapiszDone(w, DONE, 0, 0, 0);
            Wyslij(odpowiedz.ToArray());
            return true;
        }

        private static string PoleLogowania(byte[] dane, int pozycja)
        {
            return Encoding.Unicode.GetString(dane, BitConverter.ToUInt16(dane, pozycja), BitConverter.ToUInt16(dane, pozycja + 2) * 2);
        }

        /// <summary>
        /// RPC sp_executesql: the statement, the parameter declarations (not needed, as each value
        /// comes with its own type), then the named int and nvarchar values.
        /// </summary>
        private void WykonajRpc(byte[] dane)
        {
            int pozycja = BitConverter.ToInt32(dane, 0);
            ushort nazwaProcedury = BitConverter.ToUInt16(dane, pozycja);

            if (nazwaProcedury != 0xFFFF || BitConverter.ToUInt16(dane, pozycja + 2) != 10)
            {
                // SQL Server runs any stored procedure given by name or by id; here only the id
                // form with id 10, which TDS assigns to sp_executesql, is accepted.
                throw new NotSupportedException("Obsługiwane jest tylko RPC sp_executesql.");
            }
            pozycja += 6;

            List<NpgsqlParameter> parametry = new List<NpgsqlParameter>();
            while (pozycja < dane.Length)
            {
                string nazwa = Encoding.Unicode.GetString(dane, pozycja + 1, dane[pozycja] * 2);
                pozycja += 1 + dane[pozycja] * 2 + 1;
                byte typ = dane[pozycja++];

                NpgsqlParameter parametr = new NpgsqlParameter();
                parametr.ParameterName = nazwa;

                if (typ == 0x26)
                {
                    int dlugosc = dane[pozycja + 1];
                    parametr.NpgsqlDbType = NpgsqlDbType.Integer;
                    parametr.Value = dlugosc == 0 ? DBNull.Value : (object)BitConverter.ToInt32(dane, pozycja + 2);
                    pozycja += 2 + dlugosc;
                }
                else if (typ == 0xE7 && BitConverter.ToUInt16(dane, pozycja) != 0xFFFF)
                {
                    int dlugosc = BitConverter.ToUInt16(dane, pozycja + 7);
                    parametr.NpgsqlDbType = NpgsqlDbType.Text;
                    parametr.Value = dlugosc == 0xFFFF ? DBNull.Value : (object)Encoding.Unicode.GetString(dane, pozycja + 9, dlugosc);
                    pozycja += 9 + (dlugosc == 0xFFFF ? 0 : dlugosc);
                }
                else
                {
                    // Only int and nvarchar parameter values are read; any other TDS type, which
                    // SQL Server would take, throws here and ends the whole session.
                    throw new NotSupportedException("Nieobsługiwany typ parametru RPC: 0x" + typ.ToString("X2"));
                }

                parametry.Add(parametr);
            }

            string sql = (string)parametry[0].Value;
            parametry.RemoveRange(0, Math.Min(2, parametry.Count));
            Wykonaj(sql, parametry, true);
        }

        /// <summary>
        /// Runs the statement on PostgreSQL and answers each result as COLMETADATA, ROW and DONE
        /// tokens with the row count; a failure is answered with an ERROR token.
        /// </summary>
        private void Wykonaj(string sql, List<NpgsqlParameter> parametry, bool rpc)
        {
            MemoryStream odpowiedz = new MemoryStream();
            BinaryWriter w = new BinaryWriter(odpowiedz);
            byte znacznik = rpc ? DONEINPROC : DONE;
            ushort status = 0;

            try
            {
                using (NpgsqlCommand polecenie = new NpgsqlCommand(Przetlumacz(sql), baza))
                {
                    polecenie.Parameters.AddRange(parametry.ToArray());

                    using (NpgsqlDataReader czytnik = polecenie.ExecuteReader())
                    {
                        do
                        {
                            if (czytnik.FieldCount > 0)
                            {
                                ZapiszKolumny(w, czytnik);

                                long wiersze = 0;
                                while (czytnik.Read())
                                {
                                    ZapiszWiersz(w, czytnik);
                                    wiersze++;
                                }

                                ZapiszDone(w, znacznik, (ushort)(DONE_MORE | DONE_COUNT), CMD_SELECT, wiersze);
                            }
                        }
                        while (czytnik.NextResult());

                        czytnik.Close();
                        if (czytnik.RecordsAffected >= 0)
                        {
                            ZapiszDone(w, znacznik, (ushort)(DONE_MORE | DONE_COUNT), CMD_ZMIANA, czytnik.RecordsAffected);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                odpowiedz.SetLength(0);
                // SQL Server reports each error with its own number and severity; here every
                // failure becomes error 50000 of class 16 with PostgreSQL's message, and the part
                // of the answer written before the failure is dropped.
                ZapiszBlad(w, 50000, 16, ex.Message);
                status = DONE_ERROR;
            }

            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                ZapiszDone(w, DONEPROC, status, 0xE0, 0);
            }
            else
            {
                ZapiszDone(w, DONE, status, 0, 0);
            }

            Wyslij(odpowiedz.ToArray());
        }

        /// <summary>
        /// The catalogue query behind SqlConnection.GetSchema("Databases") is answered from
        /// PostgreSQL's own list of databases, templates left out and postgres shown as master.
        /// Every other statement goes on as it is.
        /// </summary>
        private static string Przetlumacz(string sql)
        {
            // Statements are not read as T-SQL: apart from this one catalogue query, the text
            // reaches PostgreSQL unchanged and must be valid PostgreSQL.
            if (sql.IndexOf("master..sysdatabases", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return sql;
            }

            return "SELECT database_name, dbid, create_date FROM (SELECT CASE WHEN datname = 'postgres' THEN 'master' ELSE datname END AS database_name, "
                + "oid::int AS dbid, NULL::timestamp AS create_date FROM pg_database WHERE NOT datistemplate) AS bazy "
                + "WHERE @Name IS NULL OR database_name = @Name ORDER BY database_name";
        }

        private static void ZapiszKolumny(BinaryWriter w, NpgsqlDataReader czytnik)
        {
            w.Write((byte)0x81);
            w.Write((ushort)czytnik.FieldCount);

            for (int i = 0; i < czytnik.FieldCount; i++)
            {
                Type typ = czytnik.GetFieldType(i);
                w.Write(0u);
                w.Write((ushort)0x0001);

                if (RozmiarLiczby(typ) > 0)
                {
                    w.Write((byte)0x26);
                    w.Write((byte)RozmiarLiczby(typ));
                }
                else if (typ == typeof(DateTime))
                {
                    w.Write((byte)0x6F);
                    w.Write((byte)8);
                }
                else
                {
                    // Columns of any other type, such as bool or decimal, are sent as nvarchar
                    // text, whereas SQL Server sends bit and decimal columns in their own TDS
                    // types.
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Kolacja);
                }

                w.Write(NapisB(czytnik.GetName(i)));
            }
        }

        private static void ZapiszWiersz(BinaryWriter w, NpgsqlDataReader czytnik)
        {
            w.Write((byte)0xD1);

            for (int i = 0; i < czytnik.FieldCount; i++)
            {
                Type typ = czytnik.GetFieldType(i);
                object wartosc = czytnik.GetValue(i);
                int rozmiar = RozmiarLiczby(typ);
                bool tekst = rozmiar == 0 && typ != typeof(DateTime);

                if (wartosc == DBNull.Value)
                {
                    if (tekst)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        w.Write((byte)0);
                    }
                }
                else if (rozmiar > 0)
                {
                    w.Write((byte)rozmiar);
                    w.Write(BitConverter.GetBytes(Convert.ToInt64(wartosc)), 0, rozmiar);
                }
                else if (!tekst)
                {
                    // Days since 1900-01-01, then the time of day in 1/300 of a second.
                    DateTime data = (DateTime)wartosc;
                    w.Write((byte)8);
                    w.Write((data.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)(data.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                }
                else
                {
                    byte[] bajty = Encoding.Unicode.GetBytes(Convert.ToString(wartosc, CultureInfo.InvariantCulture));
                    w.Write((ushort)bajty.Length);
                    w.Write(bajty);
                }
            }
        }

        private static int RozmiarLiczby(Type typ)
        {
            if (typ == typeof(short))
            {
                return 2;
            }
            if (typ == typeof(int))
            {
                return 4;
            }
            if (typ == typeof(long))
            {
                return 8;
            }
            return 0;
        }

        private static void ZapiszDone(BinaryWriter w, byte znacznik, ushort status, ushort polecenie, long wiersze)
        {
            w.Write(znacznik);
            w.Write(status);
            w.Write(polecenie);
            w.Write(wiersze);
        }

        private static void ZapiszBlad(BinaryWriter w, int numer, byte klasa, string tresc)
        {
            byte[] serwer = NapisB("SerwerSql");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + tresc.Length * 2 + serwer.Length + 1 + 4));
            w.Write(numer);
            w.Write((byte)1);
            w.Write(klasa);
            w.Write((ushort)tresc.Length);
            w.Write(Encoding.Unicode.GetBytes(tresc));
            w.Write(serwer);
            w.Write((byte)0);
            w.Write(1);
        }

        private static void ZapiszZmiane(BinaryWriter w, byte typ, byte[] nowa)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + nowa.Length + 1));
            w.Write(typ);
            w.Write(nowa);
            w.Write((byte)0);
        }

        /// <summary>
        /// B_VARCHAR: the length in characters, then the text in UTF-16.
        /// </summary>
        private static byte[] NapisB(string tekst)
        {
            return Polacz(new byte[] { (byte)tekst.Length }, Encoding.Unicode.GetBytes(tekst));
        }

        private static byte[] Polacz(byte[] a, byte[] b)
        {
            byte[] wynik = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, wynik, 0, a.Length);
            Buffer.BlockCopy(b, 0, wynik, a.Length, b.Length);
            return wynik;
        }
    }
}
