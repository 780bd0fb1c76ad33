// Stand-in for the three SMS gateways of smssends, for tests and tries: servertype 40 (https
// /v1/send), 38 (http /index2.php) and 17 (the niazpardaz REST API, reached through this server as
// an http proxy). It takes messages for one user and password, gives each the next id from 10001
// up and appends it to an outbox file. No message leaves this machine.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace stubs
{
    public class Gateway
    {
        private readonly string user;
        private readonly string password;
        private readonly string outbox;
        private long lastid = 10000;
        private WebApplication app;

        public Gateway(string user, string password, string outbox)
        {
            this.user = user;
            this.password = password;
            this.outbox = outbox;
        }

        // http on 127.0.0.1, https on localhost with a self-signed certificate written to certfile.
        public void start(int httpport, int httpsport, string certfile)
        {
            X509Certificate2 cert = makecertificate(certfile);
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, httpport);
                k.ListenLocalhost(httpsport, l => l.UseHttps(cert));
            });
            app = builder.Build();
            app.Run(answer);
            app.Start();
        }

        public void stop()
        {
            app.StopAsync().Wait();
        }

        public void wait()
        {
            app.WaitForShutdown();
        }

        private async Task answer(HttpContext c)
        {
            IQueryCollection q = c.Request.Query;
            string path = c.Request.Path;
            long id;
            object reply;
            if (path == "/v1/send")
            {
                string reason = accept("40", q["username"], q["password"], q["line"], q["mobile"], q["text"], out id);
                reply = reason == "" ? new { status = 1, message = "موفق" } : new { status = 0, message = reason };
            }
            else if (path == "/index2.php" && q["method"] == "send")
            {
                string reason = accept("38", q["arg1"], q["arg2"], q["arg4"], q["arg3"], q["arg5"], out id);
                reply = reason == "" ? new { status = 0, identifier = id.ToString() } : (object)new { status = 1, message = reason };
            }
            else if (path == "/api/v1/RestWebApi/SendBatchSms")
            {
                IFormCollection f = await c.Request.ReadFormAsync();
                string reason = accept("17", f["userName"], f["password"], f["fromNumber"], f["toNumbers"], f["messageContent"], out id);
                reply = new { ErrorMessage = reason, BatchSmsId = id };
            }
            else
            {
                c.Response.StatusCode = 404;
                return;
            }
            await c.Response.WriteAsJsonAsync(reply, new System.Text.Json.JsonSerializerOptions());
        }

        private string accept(string api, string username, string pass, string line, string mobile, string text, out long id)
        {
            id = 0;
            if (username != user || pass != password) return "wrong username or password";
            if (string.IsNullOrEmpty(text)) return "empty text";
            lock (this)
            {
                id = ++lastid;
                File.AppendAllText(outbox, id + "\t" + api + "\t" + line + "\t" + mobile + "\t" + text + "\n");
            }
            return "";
        }

        private static X509Certificate2 makecertificate(string certfile)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost, OU=" + Guid.NewGuid(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    File.WriteAllText(certfile, cert.ExportCertificatePem());
                    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
