// Runs smssends.exe under its runtime copy src/bin/Debug/net48/smssends, as README starts it,
// in a fresh working folder, against the stand-ins of stubs/ loaded with sql/schema.sql and
// stubs/example.sql.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using stubs;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    public class Harness : IDisposable
    {
        public const string database = "Accounting1E__logs#sms";
        public static readonly string root = findroot();
        public readonly string dir = Directory.CreateTempSubdirectory("smssends").FullName;
        public SqlServer sql;
        public string sqlinstance;
        public Gateway gateway;
        public int httpport;
        public int httpsport;

        /// <summary>
        /// On Unix the drive letter and backslashes are plain characters, so this names one file in
        /// dir; on Windows Path.Combine would return the rooted path.
        /// </summary>
        public string logfile => Path.Combine(dir, @"E:\logs\sms\smslog.txt");
        public string outbox => Path.Combine(dir, "outbox.txt");

        private static string findroot()
        {
            // Climbs from the test binaries to the first folder holding sql/schema.sql; past the
            // root, GetDirectoryName gives null and Path.Combine throws.
            string d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "sql", "schema.sql"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public static int freeport()
        {
            // Binding port 0 lets the OS pick a free loopback port, which is released at once for
            // the caller to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void startsql(string user = "sa", string password = "SQL_PASSWORD_PLACEHOLDER", params string[] scripts)
        {
            sql = new SqlServer(dir, user, password);
            foreach (string script in new[] { "sql/schema.sql", "stubs/example.sql" }.Concat(scripts)) sql.load(database, File.ReadAllText(Path.Combine(root, script)));
            // schema.sql, example.sql, then any extra scripts go into one file before listening;
            // port 0 lets start pick and return a free port, written as SQL Server's host,port
            // instance.
            sqlinstance = "127.0.0.1," + sql.start(0);
        }

        public void startgateway(string password = "demo-pass")
        {
            httpport = freeport();
            httpsport = freeport();
            gateway = new Gateway("demo", password, outbox);
            gateway.start(httpport, httpsport, Path.Combine(dir, "gateway.pem"));
            // Adds the self-signed certificate to the user's Mono trust store so that smssends
            // accepts https to localhost.
            Process.Start("cert-sync", new[] { "--quiet", "--user", Path.Combine(dir, "gateway.pem") }).WaitForExit();
        }

        // Statements and queries straight on the stand-in's SQLite file.
        public List<object[]> query(string text, params object[] values)
        {
            // Pooling=False frees the file on dispose so the folder can be deleted; values bind as
            // @p0, @p1 and so on.
            using (SqliteConnection db = new SqliteConnection("Data Source=" + sql.dbfile(database) + ";Pooling=False"))
            {
                db.Open();
                SqliteCommand cmd = db.CreateCommand();
                cmd.CommandText = text;
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                List<object[]> rows = new List<object[]>();
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
                return rows;
            }
        }

        public Process start(string proxy, params string[] args)
        {
            string bin = Path.Combine(root, "src", "bin", "Debug", "net48");
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(bin, "smssends")) { WorkingDirectory = dir, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(bin, "smssends.exe"));
            foreach (string a in args) info.ArgumentList.Add(a);
            info.Environment["no_proxy"] = "127.0.0.1,localhost";
            info.Environment.Remove("http_proxy");
            if (proxy != null) info.Environment["http_proxy"] = proxy;
            return Process.Start(info);
        }

        public int run(params string[] args)
        {
            return wait(start(null, args));
        }

        public static int wait(Process p)
        {
            // Draining standard error keeps a full pipe from stalling the child; after 60 s it is
            // killed, and the second wait ensures it has exited before ExitCode is read.
            p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(60000)) p.Kill();
            p.WaitForExit();
            return p.ExitCode;
        }

        public string log()
        {
            // Deleting the log makes the next call see only the next run's lines; with no log file
            // this throws.
            string text = File.ReadAllText(logfile);
            File.Delete(logfile);
            return text;
        }

        public void Dispose()
        {
            if (sql != null) sql.stop();
            if (gateway != null) gateway.stop();
            Directory.Delete(dir, true);
        }
    }
}
