// Stand-in for SQL Server, for tests and tries of smssends: a plain TDS server on 127.0.0.1 that
// keeps each database as a SQLite file named after it and runs on SQLite the T-SQL that smssends
// and sql/schema.sql use. It is not SQL Server: no real cipher, no other T-SQL.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace stubs
{
    public class SqlServer
    {
        private readonly string folder;
        private readonly string user;
        private readonly string password;
        private TcpListener listener;

        public SqlServer(string folder, string user, string password)
        {
            this.folder = folder;
            this.user = user;
            this.password = password;
        }

        public string dbfile(string database)
        {
            return Path.Combine(folder, database + ".db");
        }

        // Runs a script into the database, batch by batch (GO lines between them), on one session.
        public void load(string database, string script)
        {
            using (Session session = new Session(dbfile(database), SqliteOpenMode.ReadWriteCreate))
            {
                foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length > 0) session.execute(batch, new Dictionary<string, object>());
                }
            }
        }

        public int start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void stop()
        {
            listener.Stop();
        }

        private void serve(TcpClient client)
        {
            Session session = null;
            try
            {
                NetworkStream net = client.GetStream();
                while (true)
                {
                    byte type;
                    byte[] body = readmessage(net, out type);
                    if (body == null) break;
                    MemoryStream answer = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(answer);
                    if (type == 0x12)
                    {
                        prelogin(w);
                    }
                    else if (type == 0x10)
                    {
                        session = login(body, w);
                        if (session == null)
                        {
                            send(net, answer.ToArray());
                            break;
                        }
                    }
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(body, 0);
                        run(session, Encoding.Unicode.GetString(body, headers, body.Length - headers), new Dictionary<string, object>(), w);
                    }
                    else if (type == 0x03)
                    {
                        rpc(session, body, w);
                    }
                    else
                    {
                        // Any other request type, such as a transaction manager request, gets a
                        // bare DONE and nothing is done, where SQL Server would act on it.
                        done(w, 0, 0);
                    }
                    send(net, answer.ToArray());
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (session != null) session.Dispose();
                client.Close();
            }
        }

        private static byte[] readmessage(NetworkStream net, out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (net.ReadAtLeast(header, 8, false) < 8) return null;
                type = header[0];
                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                net.ReadExactly(part);
                body.Write(part);
                if ((header[1] & 0x01) != 0) return body.ToArray();
            }
        }

        private static void send(NetworkStream net, byte[] data)
        {
            int at = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(4096 - 8, data.Length - at);
                int length = n + 8;
                net.Write(new byte[] { 4, (byte)(at + n == data.Length ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, id++, 0 });
                net.Write(data, at, n);
                at += n;
            } while (at < data.Length);
        }

        private static void prelogin(BinaryWriter w)
        {
            // Option table: token, big-endian offset and length; then the data at offset 26.
            byte[] table = { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF };
            w.Write(table);
            w.Write(new byte[] { 16, 0, 0, 0, 0, 0 }); // VERSION
            // Always answers that encryption is not supported, where SQL Server can offer TLS, so
            // the login and every later packet go unencrypted.
            w.Write((byte)0x02); // ENCRYPT_NOT_SUP
            w.Write((byte)0); // INSTOPT
            w.Write((byte)0); // MARS
        }

        private Session login(byte[] body, BinaryWriter w)
        {
            byte[] pass = new byte[BitConverter.ToUInt16(body, 46) * 2];
            Array.Copy(body, BitConverter.ToUInt16(body, 44), pass, 0, pass.Length);
            for (int i = 0; i < pass.Length; i++)
            {
                int b = pass[i] ^ 0xA5;
                pass[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            string name = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 40), BitConverter.ToUInt16(body, 42) * 2);
            string database = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 68), BitConverter.ToUInt16(body, 70) * 2);
            if (name != user || Encoding.Unicode.GetString(pass) != password)
            {
                error(w, 18456, "Login failed for user '" + name + "'.");
                return null;
            }
            // A login with no database name is refused here unless a file named .db exists, where
            // SQL Server would open the login's default database.
            if (!File.Exists(dbfile(database)))
            {
                error(w, 4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                return null;
            }
            token(w, 0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0, 0, 4 });
                bvarchar(t, "stubs");
                t.Write(new byte[] { 16, 0, 0, 0 });
            });
            token(w, 0xE3, t =>
            {
                t.Write((byte)1);
                bvarchar(t, database);
                bvarchar(t, "");
            });
            token(w, 0xE3, t =>
            {
                t.Write((byte)7);
                t.Write(new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            });
            done(w, 0, 0);
            return new Session(dbfile(database), SqliteOpenMode.ReadWrite);
        }

        // sp_executesql: parameter 1 is the statement, 2 the declarations, then the values by name.
        private void rpc(Session session, byte[] body, BinaryWriter w)
        {
            // Any procedure call is run as sp_executesql: the procedure name or number in the
            // request is skipped and never checked, where SQL Server runs the procedure named.
            int at = BitConverter.ToInt32(body, 0);
            int namelength = BitConverter.ToUInt16(body, at);
            at += 2 + (namelength == 0xFFFF ? 2 : namelength * 2) + 2;
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            while (at < body.Length)
            {
                int n = body[at];
                names.Add(Encoding.Unicode.GetString(body, at + 1, n * 2));
                at += 1 + n * 2 + 1;
                // Only fixed-length nvarchar parameters are read; nvarchar(max) or any other type
                // throws, and serve then drops the connection, while SQL Server accepts them all.
                if (body[at] != 0xE7 || BitConverter.ToUInt16(body, at + 1) == 0xFFFF) throw new IOException("only nvarchar parameters are taken");
                at += 1 + 2 + 5;
                int bytes = BitConverter.ToUInt16(body, at);
                at += 2;
                if (bytes == 0xFFFF)
                {
                    values.Add(null);
                }
                else
                {
                    values.Add(Encoding.Unicode.GetString(body, at, bytes));
                    at += bytes;
                }
            }
            Dictionary<string, object> args = new Dictionary<string, object>();
            for (int i = 2; i < names.Count; i++) args[names[i]] = values[i];
            run(session, (string)values[0], args, w);
        }

        private static void run(Session session, string sql, Dictionary<string, object> args, BinaryWriter w)
        {
            Result result;
            try
            {
                result = session.execute(sql, args);
            }
            catch (Exception e)
            {
                // Every failure comes back as error 50000 with SQLite's own message, not the
                // number and text SQL Server would give for that fault.
                error(w, 50000, e.Message);
                return;
            }
            if (result.names == null)
            {
                done(w, 0x10, result.affected);
                return;
            }
            int count = result.names.Count;
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001); // fNullable
                char kind = result.kinds[i];
                if (kind == 'I' || kind == 'L')
                {
                    w.Write((byte)0x26);
                    w.Write((byte)(kind == 'I' ? 4 : 8));
                }
                else if (kind == 'B')
                {
                    w.Write((byte)0xA5);
                    w.Write((ushort)8000);
                }
                else
                {
                    // Every column that is neither integer nor binary, dates and decimals
                    // included, is described as nvarchar(8000) with one fixed collation, where SQL
                    // Server would send the column's own type.
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                bvarchar(w, result.names[i]);
            }
            foreach (object[] row in result.rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    object value = row[i];
                    char kind = result.kinds[i];
                    if (kind == 'I' || kind == 'L')
                    {
                        if (value is DBNull)
                        {
                            w.Write((byte)0);
                        }
                        else
                        {
                            byte[] data = kind == 'I' ? BitConverter.GetBytes(Convert.ToInt32(value)) : BitConverter.GetBytes(Convert.ToInt64(value));
                            w.Write((byte)data.Length);
                            w.Write(data);
                        }
                    }
                    else if (value is DBNull)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((ushort)data.Length);
                        w.Write(data);
                    }
                }
            }
            done(w, 0x10, result.rows.Count);
        }

        private static void error(BinaryWriter w, int number, string message)
        {
            token(w, 0xAA, t =>
            {
                t.Write(number);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                bvarchar(t, "stubs");
                bvarchar(t, "");
                t.Write(0);
            });
            done(w, 0x02, 0);
        }

        private static void done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void token(BinaryWriter w, byte type, Action<BinaryWriter> write)
        {
            MemoryStream data = new MemoryStream();
            write(new BinaryWriter(data));
            w.Write(type);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void bvarchar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }

    public class Result
    {
        public List<string> names;
        public List<char> kinds;
        public List<object[]> rows;
        public int affected;
    }

    // One connection's session: its SQLite connection and the symmetric keys it has opened.
    public class Session : IDisposable
    {
        private static readonly Regex keystatement = new Regex(@"^\s*(?:--[^\n]*\n\s*)*(?:IF\s+NOT\s+EXISTS\s*\(.*?\)\s*)?(CREATE|OPEN)\s+(MASTER\s+KEY|CERTIFICATE|SYMMETRIC\s+KEY)\s*(\w*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly SqliteConnection db;
        private readonly HashSet<string> openkeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Session(string file, SqliteOpenMode mode)
        {
            db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = mode }.ToString());
            db.Open();
            // len() leaves out trailing spaces; CONVERT(nvarchar, x) reads bytes as UTF-16LE and
            // keeps 30 characters, SQL Server's default length.
            db.CreateFunction("len", (object s) => s is DBNull ? null : (object)Convert.ToString(s).TrimEnd(' ').Length);
            db.CreateFunction("convert_nvarchar", (object s) =>
            {
                if (s is DBNull) return null;
                string text = s is byte[] bytes ? Encoding.Unicode.GetString(bytes) : Convert.ToString(s, System.Globalization.CultureInfo.InvariantCulture);
                return text.Length > 30 ? text.Substring(0, 30) : text;
            });
            // Gives back the key name itself, where SQL Server's KEY_GUID returns the key's GUID,
            // or NULL for an unknown key.
            db.CreateFunction("key_guid", (string name) => name);
            // No cipher: like SQL Server, both work only once this session has opened the key.
            db.CreateFunction("encryptbykey", (string key, object s) => s is DBNull || key == null || !openkeys.Contains(key) ? null : Encoding.Unicode.GetBytes(Convert.ToString(s)));
            // Returns the stored bytes unchanged once any key is open in this session, whichever
            // key wrote them; SQL Server decrypts only with the key that encrypted the value.
            db.CreateFunction("decryptbykey", (object s) => s is DBNull || openkeys.Count == 0 ? null : s);
        }

        public Result execute(string sql, Dictionary<string, object> args)
        {
            Result result = new Result();
            // CREATE MASTER KEY, CERTIFICATE or SYMMETRIC KEY does nothing here, and OPEN
            // SYMMETRIC KEY only records the name, without the existence and password checks SQL
            // Server makes.
            Match key = keystatement.Match(sql);
            if (key.Success)
            {
                if (key.Groups[1].Value.ToUpper() == "OPEN" && key.Groups[2].Value.ToUpper().StartsWith("SYMMETRIC")) openkeys.Add(key.Groups[3].Value);
                return result;
            }
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*nvarchar\s*,", "convert_nvarchar(", RegexOptions.IgnoreCase);
            using (SqliteCommand cmd = db.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (KeyValuePair<string, object> arg in args) cmd.Parameters.AddWithValue(arg.Key, arg.Value ?? DBNull.Value);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        result.affected = reader.RecordsAffected;
                        return result;
                    }
                    result.names = new List<string>();
                    result.rows = new List<object[]>();
                    string[] types = new string[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++) result.names.Add(reader.GetName(i));
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        result.rows.Add(row);
                        for (int i = 0; i < row.Length; i++)
                        {
                            if (types[i] == null || !(row[i] is DBNull)) types[i] = reader.GetDataTypeName(i);
                        }
                    }
                    result.kinds = new List<char>();
                    for (int i = 0; i < types.Length; i++) result.kinds.Add(kind(types[i] ?? "", result.rows, i));
                }
            }
            return result;
        }

        // The SQL Server type of a column: by its declared type, else (an expression) by its values.
        private static char kind(string type, List<object[]> rows, int i)
        {
            type = type.ToLower();
            if (type.Contains("bigint")) return 'L';
            if (type.Contains("int")) return rows.Any(row => row[i] is long value && value != (int)value) ? 'L' : 'I';
            if (type.Contains("binary") || type == "blob") return 'B';
            return 'S';
        }

        public void Dispose()
        {
            db.Dispose();
        }
    }
}
