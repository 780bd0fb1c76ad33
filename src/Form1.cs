/*
 * Runs one batch of SMS sending from the form's constructor. It allows a single running instance,
 * reads the SQL Server instance, database, row filter and optional credentials from the command
 * line, and derives a log folder from the database name. getvaluesfromconf then loads the provider
 * settings from the conf table and decrypts the password. Pending rows of the sms table are sent
 * through the HTTP provider chosen by servertype: 40 and 38 go through dojob and sendsms, and 17
 * goes through an async form post. Each sent row gets a tracking value and the current Persian
 * date written back. Every method reads the fields set in this order, so logfile, constr and the
 * provider fields must be filled before any sending starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace smssends
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// All of the work happens here. Every path ends the process with Environment.Exit: 10 for
        /// a second instance, 1 after dojob, and 0 for early stops and errors. The exception is the
        /// servertype 17 path, which returns and leaves the exit to the async method.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            // Takes the module file name and keeps the part before its first dot. The name must
            // contain a dot, because IndexOf returning -1 makes Substring throw, and this code
            // runs outside the try.
            string pName = System.IO.Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName);
            pName = pName.Substring(0, pName.IndexOf("."));
            System.Diagnostics.Process[] procs;
            procs = System.Diagnostics.Process.GetProcessesByName(pName);
            // The list includes the current process, so two or more matches means another copy is
            // already running.
            if (procs.Length >= 2)
            {
                Environment.Exit(10); // already running
            }
            string logfolder = "";
            try
            {
                // Index 0 is the program path, so arguments 1 to 3 are required. A missing one
                // throws IndexOutOfRangeException, which the catch below writes to the default
                // logfile, c:\smslog.txt, before exiting with 0.
                string[] CommandLine = System.Environment.GetCommandLineArgs();
                sqlinstance = CommandLine[1];
                databasename = CommandLine[2];
                smsfilter = CommandLine[3];
                // Five or more entries means a user name and a password are both expected. With
                // exactly five entries, reading index 5 throws.
                if (CommandLine.Length > 4)
                {
                    sqlusername = CommandLine[4];
                    sqlpassword = CommandLine[5];
                }
                if (databasename.Length < 3) Environment.Exit(0);
                constr = "Data Source=instance;Initial Catalog=database;Persist Security Info=true;User ID=usersa;password=passsh";
                constr = constr.Replace("instance", sqlinstance);
                constr = constr.Replace("database", databasename);
                constr = constr.Replace("usersa", sqlusername);
                constr = constr.Replace("passsh", sqlpassword);
                //create logfile
                logfile = databasename;
                // The log folder is encoded in the database name. After the first 11 characters,
                // the next character is a drive letter, two characters are skipped, and each #
                // becomes a backslash. For example, a remainder of D__work#sms gives D:\work\sms.
                logfile = logfile.Substring(11);
                if (!logfile.Substring(0, 1).Equals("-"))
                {
                    logfile = logfile.Substring(0, 1) + @":\" + logfile.Substring(3).Replace("#", @"\");
                    logfolder = logfile;
                }
                else
                {
                    // In this branch logfile is still the raw remainder that starts with "-". It
                    // is opened as a file path relative to the working directory, and then the
                    // process exits with 0.
                    using (StreamWriter file = new StreamWriter(logfile, true))
                    {
                        writelog(file, "Only main year");
                    }
                    Environment.Exit(0);
                }
                using (StreamWriter file = new StreamWriter(logfile + @"\smslog.txt", true))
                {
                    writelog(file, getshamsidate(0, 0, 0) + " Start");
                }
                using (StreamWriter file = new StreamWriter(logfile + @"\smslog.txt", true))
                {
                    writelog(file, "Conneting to " + logfile);
                }
                logfile = logfile + @"\smslog.txt";
                // This must run before the servertype check, because it is the only place that
                // sets servertype and the smsurl, smsdomain, smsuser and smspass fields.
                getvaluesfromconf();
                if (servertype == 17)
                {
                    // The returned Task is not awaited. The constructor returns once the method
                    // reaches its first unfinished await, and that method calls
                    // Environment.Exit(1) when it finishes.
                    niazpardaz();
                    return;
                }
                dojob(logfolder);
                Environment.Exit(1);
            }
            catch (Exception ee)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, ee.Message);
                }
            }
            Environment.Exit(0);
        }
        /// <summary>
        /// Each caller opens the log in append mode inside a using, so the line is flushed when the
        /// writer is disposed. The default sqlpassword literal is replaced by "pass" before the
        /// line is written.
        /// </summary>
        public void writelog(StreamWriter file, string sh)
        {
            file.WriteLine(sh.Replace("SQL_PASSWORD_PLACEHOLDER", "pass"));
        }
        public void dojob(string dir)
        {
            string cmdtext = "";
            string sqlindvalue = "";
            // The filter picks the mode and is compared case-insensitively. "ALL" selects every
            // pending row. A value starting with "TO" selects rows up to an sqlind. Any other
            // value is treated as one exact sqlind.
            if (smsfilter.ToUpper().Equals("ALL"))
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Sending all");
                }
                // A pending row has an empty tarikh3 (not yet sent), a non-empty tarikh2 and sh,
                // and an 11-character mobile. Because LEN(NULL) is NULL, rows with NULL in these
                // columns are left out.
                cmdtext = "select sqlind,sh,mobile,tarikh3,peygiri,scode from sms where len(tarikh3)<1 and len(tarikh2)>0 and len(sh)>0 and len(mobile)=11 order by sqlind";
            }
            else if (smsfilter.ToUpper().StartsWith("TO"))
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Sending until cursor");
                }
                // The two leading characters are dropped, so TO250 sends pending rows with sqlind
                // up to 250, in ascending order.
                cmdtext = "select sqlind,sh,mobile,tarikh3,peygiri,scode from sms where len(tarikh3)<1 and len(tarikh2)>0 and len(sh)>0 and len(mobile)=11 and sqlind<=@sqlind order by sqlind";
                sqlindvalue = smsfilter.Substring(2);
            }
            else
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Sending selected row");
                }
                cmdtext = "select sqlind,sh,mobile,tarikh3,peygiri,scode from sms where len(tarikh3) < 1 and len(tarikh2) > 0 and len(sh)>0 and len(mobile)=11 and sqlind=@sqlind";
                sqlindvalue = smsfilter;
            }
            int ted = 0;
            System.Data.SqlClient.SqlConnection con = new SqlConnection();
            try
            {
                con.ConnectionString = constr;
                con.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("", con);
                cmd.CommandText = cmdtext;
                // The parameter is always added as a string. For the ALL query it goes unused, and
                // for the others SQL Server converts it when comparing with sqlind.
                cmd.Parameters.AddWithValue("@sqlind", sqlindvalue);
                SqlDataReader myDataReader = cmd.ExecuteReader();
                if (myDataReader.HasRows)
                {
                    // sendsms updates rows through dodataaction, which opens its own connection.
                    // That is required because this connection stays busy while the reader is
                    // open.
                    while (myDataReader.Read())
                    {
                        using (StreamWriter file = new StreamWriter(logfile, true))
                        {
                            writelog(file, "Sending to " + (string)myDataReader["mobile"]);
                        }
                        // The casts expect mobile and sh as strings and sqlind as an int. ted
                        // counts only the rows for which sendsms returned true.
                        if (sendsms((string)myDataReader["mobile"], (string)myDataReader["sh"], (int)myDataReader["sqlind"]) == true)
                        {
                            ted++;
                        }
                    }
                    myDataReader.Close();
                }
                else
                {
                    using (StreamWriter file = new StreamWriter(logfile, true))
                    {
                        writelog(file, "No sms to send");
                    }
                }
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, e.Message);
                }
            }
            con.Close();
            if (ted > 0)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, ted.ToString() + " sms sent");
                }
            }
        }
        /// <summary>
        /// Returns true only when the provider reports success and the row update has been issued.
        /// A failure inside dodataaction is only logged there, so it still counts as sent. A
        /// servertype other than 40 or 38 logs one line and returns false.
        /// </summary>
        public bool sendsms(string mobile, string sh, int sqlind)
        {
            bool sent = false;
            string responseString = "";
            try
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Sending to " + mobile);
                }
                if (servertype == 40)
                {
                    // Every query value is escaped with Uri.EscapeDataString. The line field takes
                    // smsdomain.
                    System.Net.HttpWebRequest myWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://" + smsurl + "/v1/send?&username=" + Uri.EscapeDataString(smsuser) + "&password=" + Uri.EscapeDataString(smspass) + "&mobile=" + Uri.EscapeDataString(mobile) + "&line=" + Uri.EscapeDataString(smsdomain) + "&text=" + Uri.EscapeDataString(sh));
                    myWebRequest.Method = "get";
                    myWebRequest.KeepAlive = true;
                    myWebRequest.ContentType = "appication/json";
                    // The second assignment replaces the first, so the request carries the
                    // form-urlencoded content type.
                    myWebRequest.ContentType = "application/x-www-form-urlencoded";
                    // GetResponse throws a WebException for error statuses. That lands in the
                    // catch at the end of this method, which logs it with the mobile number.
                    System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)myWebRequest.GetResponse();
                    if (webResponse.StatusDescription.Equals("OK"))
                    {
                        using (var streamReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            responseString = streamReader.ReadToEnd();
                        }
                        dynamic jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject(responseString);
                        // Success requires status 1 together with the exact message text written
                        // here. Any other reply leaves sent false and logs nothing more.
                        if (jsonObj["status"].Value == 1 && jsonObj["message"].Value == "موفق")
                        {
                            using (StreamWriter file = new StreamWriter(logfile, true))
                            {
                                writelog(file, "Sent to " + mobile);
                            }
                            // This provider's reply gives no tracking value, so the fixed
                            // 111111111 is stored in peygiri. The first 10 characters of
                            // getshamsidate(0,0,0) are the Persian date in yyyy/MM/dd form,
                            // without the time.
                            string cmd = @"update sms set peygiri=" + 111111111 + ",tarikh3='" + getshamsidate(0, 0, 0).Substring(0, 10) + "' where sqlind=" + sqlind.ToString();
                            dodataaction(cmd);
                            sent = true;
                        }
                    }
                    else
                    {
                        webResponse.Close();
                        using (StreamWriter file = new StreamWriter(logfile, true))
                        {
                            writelog(file, "problem Sending to " + mobile);
                        }
                    }
                }
                else if (servertype == 38)
                {
                    // The credentials, mobile, line (smsdomain) and text are passed as arg1 to
                    // arg5 of a plain-http GET.
                    System.Net.HttpWebRequest myWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://" + smsurl + "/index2.php?goto=webservice/json&method=send&arg1=" + Uri.EscapeDataString(smsuser) + "&arg2=" + Uri.EscapeDataString(smspass) + "&arg3=" + Uri.EscapeDataString(mobile) + "&arg4=" + Uri.EscapeDataString(smsdomain) + "&arg5=" + Uri.EscapeDataString(sh));
                    myWebRequest.Method = "get";
                    myWebRequest.KeepAlive = true;
                    myWebRequest.ContentType = "appication/json";
                    myWebRequest.ContentType = "application/x-www-form-urlencoded";
                    System.Net.HttpWebResponse webResponse = (System.Net.HttpWebResponse)myWebRequest.GetResponse();
                    if (webResponse.StatusDescription.Equals("OK"))
                    {
                        using (var streamReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            responseString = streamReader.ReadToEnd();
                        }
                        dynamic jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject(responseString);
                        // Success means status 0 and an identifier that parses as an Int64 greater
                        // than 10000. That identifier becomes peygiri in the update below.
                        if (jsonObj["status"].Value == 0 && Int64.Parse(jsonObj["identifier"].Value) > 10000)
                        {
                            using (StreamWriter file = new StreamWriter(logfile, true))
                            {
                                writelog(file, "Sent to " + mobile);
                            }
                            string cmd = @"update sms set peygiri=" + jsonObj["identifier"].Value + ",tarikh3='" + getshamsidate(0, 0, 0).Substring(0, 10) + "' where sqlind=" + sqlind.ToString();
                            dodataaction(cmd);
                            sent = true;
                        }
                    }
                    else
                    {
                        webResponse.Close();
                        using (StreamWriter file = new StreamWriter(logfile, true))
                        {
                            writelog(file, "problem Sending to " + mobile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Problem Sending to " + mobile + " " + e.Message);
                }
            }
            return sent;
        }
        /// <summary>
        /// One static HttpClient is shared by every post in the loop.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private const string niazBaseAddress = "login.niazpardaz.ir";
        /// <summary>
        /// Uses the same row selection as dojob, but posts each row as form fields instead of
        /// calling sendsms. It counts a row as sent when ErrorMessage is at most one character
        /// long, and calls Environment.Exit(1) at the end even after an error.
        /// </summary>
        public async Task niazpardaz()
        {
            string cmdtext = "";
            string sqlindvalue = "";
            if (smsfilter.ToUpper().Equals("ALL"))
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Sending all");
                }
                cmdtext = "select sqlind,sh,mobile,tarikh3,peygiri,scode from sms where len(tarikh3)<1 and len(tarikh2)>0 and len(sh)>0 and len(mobile)=11 order by sqlind";
            }
            else if (smsfilter.ToUpper().StartsWith("TO"))
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Sending until cursor");
                }
                cmdtext = "select sqlind,sh,mobile,tarikh3,peygiri,scode from sms where len(tarikh3)<1 and len(tarikh2)>0 and len(sh)>0 and len(mobile)=11 and sqlind<=@sqlind order by sqlind";
                sqlindvalue = smsfilter.Substring(2);
            }
            else
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Sending selected row");
                }
                cmdtext = "select sqlind,sh,mobile,tarikh3,peygiri,scode from sms where len(tarikh3) < 1 and len(tarikh2) > 0 and len(sh)>0 and len(mobile)=11 and sqlind=@sqlind";
                sqlindvalue = smsfilter;
            }
            int ted = 0;
            System.Data.SqlClient.SqlConnection con = new SqlConnection();
            try
            {
                con.ConnectionString = constr;
                con.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("", con);
                cmd.CommandText = cmdtext;
                cmd.Parameters.AddWithValue("@sqlind", sqlindvalue);
                SqlDataReader myDataReader = cmd.ExecuteReader();
                if (myDataReader.HasRows)
                {
                    while (myDataReader.Read())
                    {
                        using (StreamWriter file = new StreamWriter(logfile, true))
                        {
                            writelog(file, "Sending to " + (string)myDataReader["mobile"]);
                        }
                        // fromNumber takes smsdomain, and toNumbers holds a single mobile per
                        // request even though the endpoint is a batch one.
                        var values = new Dictionary<string, string>
                        {
                            { "userName", smsuser },
                            { "password", smspass },
                            { "fromNumber", smsdomain },
                            { "toNumbers", (string)myDataReader["mobile"] },
                            { "messageContent", (string)myDataReader["sh"] },
                            { "isFlash", "False" }
                        };
                        var content = new FormUrlEncodedContent(values);
                        var response = await client.PostAsync($"http://{niazBaseAddress}/api/v1/RestWebApi/SendBatchSms", content);
                        var responseString = await response.Content.ReadAsStringAsync();
                        JObject json = JObject.Parse(responseString);
                        // A reply without an ErrorMessage key makes this indexer return null, and
                        // the ToString call throws. The catch below then logs it and the loop
                        // stops.
                        if (json["ErrorMessage"].ToString().Length > 1)
                        {
                            using (StreamWriter file = new StreamWriter(logfile, true))
                            {
                                writelog(file, responseString);
                            }
                        }
                        else
                        {
                            using (StreamWriter file = new StreamWriter(logfile, true))
                            {
                                writelog(file, "Sent to " + (string)myDataReader["mobile"]);
                            }
                            long batchid;
                            // If BatchSmsId is missing or does not parse, TryParse leaves batchid
                            // at 0, and 0 is what gets stored in peygiri.
                            long.TryParse(Convert.ToString(json["BatchSmsId"]), out batchid);
                            // The update is built while the reader is still open. It relies on
                            // dodataaction using a separate connection, just as in dojob.
                            string updatecmd = "update sms set peygiri=" + batchid.ToString() + ",tarikh3='" + getshamsidate(0, 0, 0).Substring(0, 10) + "' where sqlind=" + ((int)myDataReader["sqlind"]).ToString();
                            dodataaction(updatecmd);
                            ted++;
                        }
                    }
                    myDataReader.Close();
                }
                else
                {
                    using (StreamWriter file = new StreamWriter(logfile, true))
                    {
                        writelog(file, "No sms to send");
                    }
                }
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, e.Message);
                }
            }
            con.Close();
            if (ted > 0)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, ted.ToString() + " sms sent");
                }
            }
            Environment.Exit(1);
        }
        /// <summary>
        /// Expects text starting with dd/MM/yyyy and returns the Persian date as yyyy/MM/dd,
        /// followed by a space and whatever came after the tenth character. Input shorter than 10
        /// characters, or a date that fails to parse, is returned unchanged.
        /// </summary>
        public string converttoshamsi(string ge)
        {
            string ff = ge;
            if (ge.Length < 10)
            {
                return ff;
            }
            // tt keeps everything after the date, including its leading separator. So a time part
            // such as " 10:30" ends up after two spaces.
            string tt = ge.Substring(10);
            if (ge.Contains("M")) ge = ge.Substring(0, 10);
            try
            {
                ge = ge.Substring(0, 10);
                // The en-GB culture fixes the day-first order, and ParseExact needs two-digit day
                // and month values.
                DateTime dh = DateTime.ParseExact(ge, "dd/MM/yyyy", new System.Globalization.CultureInfo("en-GB"));
                System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
                ff = pc.GetYear(dh).ToString() + "/";
                if (pc.GetMonth(dh).ToString().Length == 1)
                {
                    ff = ff + "0" + pc.GetMonth(dh).ToString() + "/";
                }
                else
                {
                    ff = ff + pc.GetMonth(dh).ToString() + "/";
                }
                if (pc.GetDayOfMonth(dh).ToString().Length == 1)
                {
                    ff = ff + "0" + pc.GetDayOfMonth(dh).ToString();
                }
                else
                {
                    ff = ff + pc.GetDayOfMonth(dh).ToString();
                }
                // Both log lines below are written only on success. A parse error is written with
                // the prefix 10 instead.
                ff = ff + " " + tt;
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "Only main year");
                }
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "9 " + ge + " " + ff);
                }
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "10 " + ge + " " + e.Message);
                }
            }
            return ff;
        }
        /// <summary>
        /// Parses dd/MM/yyyy HH:mm under the fa-IR culture and returns the date in
        /// GregorianCalendar as yyyy/MM/dd. The parsed time is not included in the result. The
        /// input must match the format exactly; otherwise the original string is returned and the
        /// error is logged with prefix 101.
        /// </summary>
        public string converttomiladi(string ge)
        {
            string ff = ge;
            if (ge.Length < 10)
            {
                return ff;
            }
            try
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "99 ge=" + ge);
                }
                DateTime td = DateTime.ParseExact(ge, "dd/MM/yyyy HH:mm", new System.Globalization.CultureInfo("fa-Ir"));
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "99 td=" + td.ToString());
                }
                System.Globalization.Calendar pc = new System.Globalization.GregorianCalendar();
                ff = pc.GetYear(td).ToString() + "/";
                if (pc.GetMonth(td).ToString().Length == 1)
                {
                    ff = ff + "0" + pc.GetMonth(td).ToString() + "/";
                }
                else
                {
                    ff = ff + pc.GetMonth(td).ToString() + "/";
                }
                if (pc.GetDayOfMonth(td).ToString().Length == 1)
                {
                    ff = ff + "0" + pc.GetDayOfMonth(td).ToString();
                }
                else
                {
                    ff = ff + pc.GetDayOfMonth(td).ToString();
                }
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "99 " + ge + " " + ff);
                }
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "101 " + ge + " " + e.Message);
                }
            }
            return ff;
        }
        /// <summary>
        /// Builds today's Persian date as yyyy/MM/dd HH:mm with zero-padded month and day. Only one
        /// adjustment applies, checked in order: dr &lt; 0 shifts by dr days, mh &gt; 0 adds
        /// months, and otherwise dy &gt;= 0 subtracts dy days. The time is the current HH:mm only
        /// when dy is -1; otherwise it is 00:00.
        /// </summary>
        public static string getshamsidate(int dr, int dy, int mh)
        {
            System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
            string year, day, month;
            year = pc.GetYear(System.DateTime.Now).ToString();
            month = pc.GetMonth(System.DateTime.Now).ToString();
            day = pc.GetDayOfMonth(System.DateTime.Now).ToString();
            if (dr < 0)
            {
                // A negative dr is added to the day. If the day drops to zero or below, it borrows
                // the length of the previous month. For example, day 2 with dr -3 gives -1, and
                // with a 31-day previous month that becomes 30 of the earlier month.
                day = (short.Parse(day) + dr).ToString();
                if (short.Parse(day) <= 0)
                {
                    month = (short.Parse(month) - 1).ToString();
                    // The borrow goes back at most one month, so a shift larger than the current
                    // day plus the previous month's length still leaves a day at zero or below.
                    day = (pc.GetDaysInMonth(pc.GetYear(pc.AddMonths(System.DateTime.Now, -1)), pc.GetMonth(pc.AddMonths(System.DateTime.Now, -1))) + short.Parse(day)).ToString();
                }
                // Moving back from month 1 produces month 0. That becomes month 12 of the previous
                // year.
                if (short.Parse(month) < 1)
                {
                    year = (short.Parse(year) - 1).ToString();
                    month = "12";
                }
            }
            else if (mh > 0)
            {
                // Months wrap once past 12, so month 11 plus 3 gives month 2 of the next year. The
                // day is not checked against the length of the target month.
                int intmonth = short.Parse(month);
                intmonth += mh;
                int intyear = short.Parse(year);
                if (intmonth > 12)
                {
                    intmonth = intmonth - 12;
                    intyear++;
                }
                month = intmonth.ToString();
                year = intyear.ToString();
            }
            else
            {
                // dy is subtracted, and a non-positive day borrows the previous month the same way
                // as the dr branch. The calls in this file pass zeros, which takes this branch
                // with no shift.
                if (dy >= 0)
                {
                    day = (short.Parse(day) - dy).ToString();
                    if (short.Parse(day) <= 0)
                    {
                        month = (short.Parse(month) - 1).ToString();
                        day = (pc.GetDaysInMonth(pc.GetYear(pc.AddMonths(System.DateTime.Now, -1)), pc.GetMonth(pc.AddMonths(System.DateTime.Now, -1))) + short.Parse(day)).ToString();
                    }
                    if (short.Parse(month) < 1)
                    {
                        year = (short.Parse(year) - 1).ToString();
                        month = "12";
                    }
                }
            }
            if (day.Length == 1)
            {
                day = day.Insert(0, "0");
            }
            if (month.Length == 1)
            {
                month = month.Insert(0, "0");
            }
            if (dy == -1)
            {
                return year + "/" + month + "/" + day + " " + System.DateTime.Now.ToString("HH:mm");
            }
            return year + "/" + month + "/" + day + " " + "00:00";
        }
        /// <summary>
        /// Returns how many whole minutes have passed from the Persian timestamp tm until now. The
        /// result is negative when tm is in the future, and 0 when tm cannot be parsed.
        /// </summary>
        public int timeperiod(string tm)
        {
            int dif = 0;
            try
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "tm " + tm);
                }
                System.Globalization.PersianCalendar pc = new System.Globalization.PersianCalendar();
                // Uses fixed offsets, so tm must be laid out exactly as yyyy/MM/dd HH:mm, which is
                // the form getshamsidate(…, -1, …) produces.
                DateTime ft = pc.ToDateTime(int.Parse(tm.Substring(0, 4)), int.Parse(tm.Substring(5, 2)), int.Parse(tm.Substring(8, 2)), int.Parse(tm.Substring(11, 2)), int.Parse(tm.Substring(14, 2)), 0, 0);
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "fr " + ft.ToString());
                }
                int year, day, month, hour, minute;
                year = pc.GetYear(System.DateTime.Now);
                month = pc.GetMonth(System.DateTime.Now);
                day = pc.GetDayOfMonth(System.DateTime.Now);
                hour = pc.GetHour(System.DateTime.Now);
                minute = pc.GetMinute(System.DateTime.Now);
                // Now is rebuilt from its Persian parts with zero seconds, so both sides are whole
                // minutes. For example, a tm 90 minutes earlier gives 90.
                DateTime sc = pc.ToDateTime(year, month, day, hour, minute, 0, 0);
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "sc " + sc.ToString());
                }
                TimeSpan ts = sc - ft;
                dif = (int)ts.TotalMinutes;
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "res " + dif.ToString());
                }
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, "88 " + e.Message);
                }
            }
            return dif;
        }
        /// <summary>
        /// Reads one column from the first row of table tb and returns it as a string. A missing
        /// row, an error or an unrecognised type gives "" when type is "string" and "0" for every
        /// other type.
        /// </summary>
        public string getvalue(string tb, string fname, string filter, string type)
        {
            String str1 = "";
            filter = filterwithN(filter);
            // Every occurrence of the table name's text is removed from the filter, not only a
            // prefix such as a table qualifier.
            if (filter.Contains(tb)) filter = filter.Replace(tb, "");
            System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection();
            try
            {
                myConnection.ConnectionString = constr;
                myConnection.Open();
                System.Data.SqlClient.SqlCommand myCommand = new SqlCommand("", myConnection);
                myCommand.CommandType = CommandType.Text;
                string selx = "";
                // A plain column name is wrapped in isnull, with '' or 0 depending on type, and
                // aliased to its own name. An fname that already contains " as " is used in the
                // query unchanged.
                if (!fname.Contains(" as "))
                {
                    if (type == "string") selx = " isnull(" + fname + ",'')";
                    else selx = " isnull(" + fname + ",0)";
                    selx = selx + " as " + fname;
                }
                else
                {
                    selx = fname;
                }
                myCommand.CommandText = "select " + selx + " from [" + tb + "]";
                if (filter.Length > 0)
                {
                    myCommand.CommandText += " where " + filter;
                }
                // The reader is indexed by the alias, so for "expr as x" the column read is x.
                if (fname.Contains(" as "))
                {
                    fname = fname.Substring(fname.IndexOf(" as ") + 4);
                }
                System.Data.SqlClient.SqlDataReader myDataReader = myCommand.ExecuteReader();
                if (myDataReader.HasRows)
                {
                    // Each cast must match the column's SQL type exactly, for example int64 for
                    // bigint and double for float. A mismatch throws InvalidCastException, which
                    // is logged and gives the default result.
                    myDataReader.Read();
                    if (type == "string")
                    {
                        str1 = (string)myDataReader[fname];
                    }
                    else
                    {
                        if (type == "int")
                        {
                            str1 = ((int)myDataReader[fname]).ToString();
                        }
                        else
                        {
                            if (type == "int64")
                            {
                                str1 = ((System.Int64)myDataReader[fname]).ToString();
                            }
                            else
                            {
                                if (type == "int16")
                                {
                                    str1 = ((short)myDataReader[fname]).ToString();
                                }
                                else
                                {
                                    if (type == "double" || type == "float")
                                    {
                                        str1 = ((double)myDataReader[fname]).ToString();
                                    }
                                    else
                                    {
                                        if (type == "bool" || type == "boolean")
                                        {
                                            str1 = ((bool)myDataReader[fname]).ToString();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, e.Message);
                }
            }
            myConnection.Close();
            if (str1 == "" && type != "string") str1 = "0";
            return str1;
        }
        /// <summary>
        /// Loads the provider settings from the first conf row whose gfontname is non-empty. Any
        /// failure is only logged and leaves the fields at whatever they held, so servertype can
        /// remain 0 or a partial sum.
        /// </summary>
        public void getvaluesfromconf()
        {
            System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection();
            try
            {
                myConnection.ConnectionString = constr;
                myConnection.Open();
                System.Data.SqlClient.SqlCommand myCommand = new SqlCommand("", myConnection);
                myCommand.CommandType = CommandType.Text;
                // The master key, certificate and symmetric key are set up on this same connection
                // because DecryptByKey can only use a key that is open in the current session.
                myCommand.CommandText = "OPEN MASTER KEY DECRYPTION BY PASSWORD='MASTER_KEY_PASSWORD_PLACEHOLDER'";
                myCommand.ExecuteNonQuery();
                // The IF NOT EXISTS guards let these statements run on every start without trying
                // to create a second certificate or key.
                myCommand.CommandText = "IF NOT EXISTS(SELECT * FROM sys.certificates WHERE name='jalvalio1')CREATE CERTIFICATE jalvalio1 WITH SUBJECT = 'Northwind apps'";
                myCommand.ExecuteNonQuery();
                myCommand.CommandText = "IF NOT EXISTS(SELECT * FROM sys.symmetric_keys WHERE name='jalvalio1_key')CREATE SYMMETRIC KEY jalvalio1_key WITH ALGORITHM=AES_256 ENCRYPTION BY CERTIFICATE jalvalio1";
                myCommand.ExecuteNonQuery();
                myCommand.CommandText = "OPEN SYMMETRIC KEY jalvalio1_key DECRYPTION BY CERTIFICATE jalvalio1";
                myCommand.ExecuteNonQuery();
                // CONVERT to nvarchar without a length keeps at most 30 characters of the
                // decrypted password. DecryptByKey returns NULL when it cannot decrypt, and the
                // string cast of that null throws after servertype and the other fields are
                // already set.
                myCommand.CommandText = "select smsdomain,smsuser,smspname,smspport,smsfrom,smsto,boolvar,boolvar1,smsurl,CONVERT(nvarchar, DecryptByKey(smspass)) as smspass from conf where len(gfontname)>0";
                System.Data.SqlClient.SqlDataReader myDataReader = myCommand.ExecuteReader();
                if (myDataReader.HasRows)
                {
                    myDataReader.Read();
                    string b1 = (string)myDataReader["boolvar"];
                    string b2 = (string)myDataReader["boolvar1"];
                    servertype = 0;
                    // servertype is the sum of five single digit characters: positions 193 and 229
                    // of boolvar, and 14, 24 and 83 of boolvar1. The result is between 0 and 45.
                    // For example, digits 9,8,0,0,0 give 17. A short string or a non-digit throws
                    // partway through the sum.
                    string l1 = b1.Substring(193, 1);
                    servertype = int.Parse(l1);
                    l1 = b1.Substring(229, 1);
                    servertype = servertype + int.Parse(l1);
                    l1 = b2.Substring(14, 1);
                    servertype = servertype + int.Parse(l1);
                    l1 = b2.Substring(24, 1);
                    servertype = servertype + int.Parse(l1);
                    l1 = b2.Substring(83, 1);
                    servertype = servertype + int.Parse(l1);
                    smsurl = (string)myDataReader["smsurl"];
                    smsdomain = (string)myDataReader["smsdomain"];
                    smsuser = (string)myDataReader["smsuser"];
                    smspass = (string)myDataReader["smspass"];
                }
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, e.Message);
                }
            }
            myConnection.Close();
        }
        /// <summary>
        /// Turns like ' into like N' so that the pattern literal is sent as Unicode. The check
        /// ignores case but Replace does not, so an upper-case LIKE passes the check and is left
        /// unchanged. Filters of 4 characters or fewer are returned as they are.
        /// </summary>
        public string filterwithN(string filter)
        {
            string ff = filter;
            if (ff.Length > 4 && ff.ToLower().Contains("like '"))
            {
                ff = ff.Replace("like '", "like N'");
            }
            return ff;
        }
        /// <summary>
        /// Runs one statement on a fresh connection, so it can be called while another connection
        /// has a reader open. Errors are logged and not rethrown, so callers cannot tell whether
        /// the statement succeeded.
        /// </summary>
        public void dodataaction(string dataaction)
        {
            System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection();
            try
            {
                myConnection.ConnectionString = constr;
                myConnection.Open();
                System.Data.SqlClient.SqlCommand mycommand = new SqlCommand("", myConnection);
                mycommand.CommandType = CommandType.Text;
                mycommand.CommandText = dataaction;
                mycommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                using (StreamWriter file = new StreamWriter(logfile, true))
                {
                    writelog(file, e.Message);
                }
            }
            myConnection.Close();
        }
    }
}
