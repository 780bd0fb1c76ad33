// Starts the stand-ins of smssends: the SQL Server stand-in with --sql-port, the SMS gateway
// stand-in with --http-port, or both; they run until the process is ended.
using stubs;

Dictionary<string, string> options = new Dictionary<string, string>
{
    { "--data", "." }, { "--database", "Accounting1E__logs#sms" }, { "--sql-user", "sa" }, { "--sql-password", "SQL_PASSWORD_PLACEHOLDER" },
    { "--gateway-user", "demo" }, { "--gateway-password", "demo-pass" }, { "--outbox", "outbox.txt" }, { "--cert", "gateway.pem" }
};
List<string> scripts = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--run") scripts.Add(args[i + 1]);
    else options[args[i]] = args[i + 1];
}
if (options.ContainsKey("--sql-port"))
{
    Directory.CreateDirectory(options["--data"]);
    SqlServer server = new SqlServer(options["--data"], options["--sql-user"], options["--sql-password"]);
    foreach (string script in scripts) server.load(options["--database"], File.ReadAllText(script));
    server.start(int.Parse(options["--sql-port"]));
    Console.WriteLine("SQL Server stand-in on 127.0.0.1," + options["--sql-port"] + ", database " + server.dbfile(options["--database"]));
}
if (options.ContainsKey("--http-port"))
{
    Gateway gateway = new Gateway(options["--gateway-user"], options["--gateway-password"], options["--outbox"]);
    gateway.start(int.Parse(options["--http-port"]), int.Parse(options["--https-port"]), options["--cert"]);
    Console.WriteLine("gateway stand-in on http://127.0.0.1:" + options["--http-port"] + " and https://localhost:" + options["--https-port"] + ", outbox " + options["--outbox"] + ", certificate " + options["--cert"]);
    gateway.wait();
}
else
{
    Thread.Sleep(Timeout.Infinite);
}
