using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace tests
{
    public class JobTests
    {
        /// <summary>
        /// Turns every '9' in conf.boolvar and every '7' and '6' in boolvar1 into '0'; run by the
        /// tests that start no gateway.
        /// </summary>
        private const string nogateway = "update conf set boolvar = replace(boolvar, '9', '0'), boolvar1 = replace(replace(boolvar1, '7', '0'), '6', '0')";

        /// <summary>
        /// Today's Persian-calendar date with month and day padded, so month 7 and day 5 become 07
        /// and 05: the form expected in tarikh3 of rows sent in the run.
        /// </summary>
        private static string today()
        {
            PersianCalendar pc = new PersianCalendar();
            DateTime now = DateTime.Now;
            return pc.GetYear(now) + "/" + pc.GetMonth(now).ToString("00") + "/" + pc.GetDayOfMonth(now).ToString("00");
        }

        /// <summary>
        /// Substring(11) skips "Sending to " and Trim drops a trailing \r; only a repeat of the
        /// previous mobile is dropped, so A, A, B, A gives A, B, A.
        /// </summary>
        private static List<string> sentto(string log)
        {
            List<string> mobiles = new List<string>();
            foreach (string line in log.Split('\n'))
            {
                string mobile = line.StartsWith("Sending to ") ? line.Substring(11).Trim() : null;
                if (mobile != null && (mobiles.Count == 0 || mobiles[mobiles.Count - 1] != mobile)) mobiles.Add(mobile);
            }
            return mobiles;
        }

        // sqlind, tarikh3, peygiri of each row
        private static List<string> rows(Harness h)
        {
            // DBNull joins as an empty string, so "2||" is row 2 with neither tarikh3 nor peygiri
            // set.
            return h.query("select sqlind, tarikh3, peygiri from sms order by sqlind").Select(r => string.Join("|", r)).ToList();
        }

        [Fact]
        public void EarlyExits()
        {
            using (Harness h = new Harness())
            {
                // With no arguments smssends still exits 0, logging the array index error to a
                // file named c:\smslog.txt inside dir.
                Assert.Equal(0, h.run());
                Assert.Contains("Index was outside the bounds of the array.", File.ReadAllText(Path.Combine(h.dir, @"c:\smslog.txt")));
                Assert.Equal(0, h.run("127.0.0.1,1", "Accounting1-only.txt", "ALL"));
                Assert.Contains("Only main year", File.ReadAllText(Path.Combine(h.dir, "-only.txt")));
                Directory.Delete(h.dir, true);
                Directory.CreateDirectory(h.dir);
                Assert.Equal(0, h.run("127.0.0.1,1", "ab", "ALL"));
                Assert.Empty(Directory.GetFileSystemEntries(h.dir));
            }
        }

        [Fact]
        public void OneCopyAtATime()
        {
            using (Harness h = new Harness())
            {
                TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                // The silent listener accepts but never answers, which holds the first copy at its
                // connection; a second copy must then exit with 10.
                System.Diagnostics.Process first = h.start(null, "127.0.0.1," + ((IPEndPoint)silent.LocalEndpoint).Port, Harness.database, "ALL");
                try
                {
                    Assert.True(silent.AcceptTcpClientAsync().Wait(30000));
                    Assert.Equal(10, h.run("127.0.0.1,1", Harness.database, "ALL"));
                }
                finally
                {
                    first.Kill();
                    first.WaitForExit();
                    silent.Stop();
                }
            }
        }

        [Fact]
        public void PendingRowsByFilter()
        {
            using (Harness h = new Harness())
            {
                h.startsql();
                h.query(nogateway);
                // Row 5 has an empty sh and row 6 an empty tarikh2; neither is ever sent, so ALL
                // reaches only rows 1 and 3.
                h.query("insert into sms (sqlind, sh, mobile, tarikh2) values (5, '', '09120000005', '1405/09/20'), (6, 'x', '09120000006', '')");
                Assert.Equal(1, h.run(h.sqlinstance, Harness.database, "ALL"));
                Assert.Equal(new[] { "09120000001", "09120000003" }, sentto(h.log()));
                Assert.Equal(1, h.run(h.sqlinstance, Harness.database, "to1"));
                Assert.Equal(new[] { "09120000001" }, sentto(h.log()));
                Assert.Equal(1, h.run(h.sqlinstance, Harness.database, "3"));
                Assert.Equal(new[] { "09120000003" }, sentto(h.log()));
            }
        }

        [Fact]
        public void SqlLoginFromArguments()
        {
            using (Harness h = new Harness())
            {
                h.startsql("smsapp", "s3cret");
                h.query(nogateway);
                Assert.Equal(1, h.run(h.sqlinstance, Harness.database, "3", "smsapp", "s3cret"));
                Assert.Equal(new[] { "09120000003" }, sentto(h.log()));
                h.run(h.sqlinstance, Harness.database, "3", "smsapp", "wrong");
                Assert.Contains("Login failed for user 'smsapp'.", h.log());
            }
        }

        [Fact]
        public void AllThrough40()
        {
            using (Harness h = new Harness())
            {
                h.startsql(scripts: "stubs/use40.sql");
                h.startgateway();
                // The https port is named as localhost because the certificate is issued for
                // localhost.
                h.query("update conf set smsurl = @p0", "localhost:" + h.httpsport);
                h.query("update sms set sh = 'Tom & Jerry #2 + 1' where sqlind = 3");
                Assert.Equal(1, h.run(h.sqlinstance, Harness.database, "ALL"));
                Assert.Contains("2 sms sent", h.log());
                // Rows 1 and 3 get today's date and peygiri 111111111, row 2 stays unsent, and row
                // 4 keeps the values it was loaded with.
                Assert.Equal(new[] { "1|" + today() + "|111111111", "2||", "3|" + today() + "|111111111", "4|1405/09/02|10001" }, rows(h));
                string outbox = File.ReadAllText(h.outbox);
                Assert.Contains("09120000001\tسلام، نوبت شما فردا ساعت ۱۰ است", outbox);
                Assert.Contains("09120000003\tTom & Jerry #2 + 1\n", outbox);
            }
        }

        [Fact]
        public void ToThrough38()
        {
            using (Harness h = new Harness())
            {
                h.startsql();
                h.startgateway();
                h.query("update conf set smsurl = @p0", "127.0.0.1:" + h.httpport);
                h.query("update sms set sh = 'Tom & Jerry #2 + 1' where sqlind = 1");
                Assert.Equal(1, h.run(h.sqlinstance, Harness.database, "TO1"));
                Assert.Equal(new[] { "1|" + today() + "|10001", "2||", "3||", "4|1405/09/02|10001" }, rows(h));
                Assert.Contains("09120000001\tTom & Jerry #2 + 1\n", File.ReadAllText(h.outbox));
            }
        }

        [Fact]
        public void OneRowThrough17()
        {
            using (Harness h = new Harness())
            {
                h.startsql(scripts: "stubs/use17.sql");
                h.startgateway();
                Assert.Equal(1, Harness.wait(h.start("http://127.0.0.1:" + h.httpport, h.sqlinstance, Harness.database, "3")));
                Assert.Equal(new[] { "1||", "2||", "3|" + today() + "|10001", "4|1405/09/02|10001" }, rows(h));
            }
        }

        [Fact]
        public void GatewayRefusesWrongPassword()
        {
            using (Harness h = new Harness())
            {
                h.startsql();
                h.startgateway("other-pass");
                h.query("update conf set smsurl = @p0", "127.0.0.1:" + h.httpport);
                Assert.Equal(1, h.run(h.sqlinstance, Harness.database, "ALL"));
                Assert.Equal(new[] { "1||", "2||", "3||", "4|1405/09/02|10001" }, rows(h));
                Assert.False(File.Exists(h.outbox));
            }
        }
    }
}
