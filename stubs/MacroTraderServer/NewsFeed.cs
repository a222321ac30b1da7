// Stand-in for the news feed MacroTrader downloads its events from (MacroTrader SheetStrategies
// Button_DownloadEvents), which cannot be had here. An HTTPS server with a certificate of its own
// for the program's two feed hosts: /api/events?week_shift=N answers the events of the week N weeks
// from now as a JSON array and a newline, /summary_events the distinct events. The events come from
// a data file of weekly events (weekday and US Eastern time) laid on the requested week.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MacroTraderServer
{
    public class NewsFeed : TcpService
    {
        /// <summary>
        /// Every field the program reads; those the data file has no column for are empty.
        /// </summary>
        private static readonly string[] sFields = { "ID", "report_id", "name", "country", "trigger1", "trigger2", "trigger3", "trigger1_percent", "trigger2_percent", "trigger3_percent", "alt_trigger1", "alt_trigger2", "alt_trigger3", "alt_trigger1_percent", "alt_trigger2_percent", "alt_trigger3_percent", "datetime", "time", "date", "date2", "day_of_week", "date_count", "deviation", "signal_send", "hide", "auto_hide", "need_record", "prior", "actual", "fcast", "modif", "risk", "performance", "instrument_id" };

        private readonly string _eventsFile;
        private readonly X509Certificate2 _certificate;

        public NewsFeed(IPAddress address, int nPort, string sEventsFile, X509Certificate2 certificate)
            : base(address, nPort)
        {
            _eventsFile = sEventsFile;
            _certificate = certificate;
        }

        /// <summary>
        /// The first start makes a self-signed certificate for reports. and charts.newsfeed.example
        /// and keeps it (sPfxFile), with its public part beside it as a .cer file to be trusted.
        /// </summary>
        public static X509Certificate2 LoadOrCreateCertificate(string sPfxFile)
        {
            if (!File.Exists(sPfxFile))
            {
                using (RSA rsa = RSA.Create(2048))
                {
                    CertificateRequest request = new CertificateRequest("CN=newsfeed.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                    names.AddDnsName("reports.newsfeed.example");
                    names.AddDnsName("charts.newsfeed.example");
                    request.CertificateExtensions.Add(names.Build());
                    using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                    {
                        File.WriteAllBytes(sPfxFile, created.Export(X509ContentType.Pfx));
                        File.WriteAllBytes(Path.ChangeExtension(sPfxFile, ".cer"), created.Export(X509ContentType.Cert));
                    }
                }
            }
            return X509CertificateLoader.LoadPkcs12FromFile(sPfxFile, null);
        }

        protected override async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    SslStream stream = new SslStream(client.GetStream());
                    await stream.AuthenticateAsServerAsync(_certificate);
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string[] sRequest = (await reader.ReadLineAsync() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }

                    Uri uri = new Uri("http://feed" + (sRequest.Length > 1 ? sRequest[1] : "/"));
                    string sStatus = "200 OK", sBody;
                    if (uri.AbsolutePath == "/api/events")
                        sBody = GetEvents(int.Parse(HttpUtility.ParseQueryString(uri.Query)["week_shift"] ?? "0")).ToString(Formatting.None) + "\n";
                    else if (uri.AbsolutePath == "/summary_events")
                        sBody = GetSummary().ToString(Formatting.None);
                    else
                    {
                        sStatus = "404 Not Found";
                        sBody = "";
                    }

                    byte[] body = Encoding.UTF8.GetBytes(sBody);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + sStatus + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(body, 0, body.Length);
                }
                catch (Exception e) when (e is IOException || e is FormatException || e is AuthenticationException)
                {
                    Console.WriteLine("news request dropped: " + e.Message);
                }
            }
        }

        private List<Dictionary<string, string>> ReadWeeklyEvents()
        {
            string[] sLines = File.ReadAllLines(_eventsFile).Where(x => x.Trim() != "").ToArray();
            string[] sHeader = sLines[0].Split(';');
            return sLines.Skip(1).Select(x => sHeader.Zip(x.Split(';'), (k, v) => (k, v)).ToDictionary(p => p.k, p => p.v)).ToList();
        }

        private JArray GetEvents(int nWeekShift)
        {
            TimeZoneInfo estZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            DateTime today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, estZone).Date;
            DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) + 7 * nWeekShift);
            CultureInfo us = CultureInfo.GetCultureInfo("en-US");

            var events = ReadWeeklyEvents().Select(e =>
            {
                int nDay = Array.IndexOf(new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" }, e["day_of_week"]);
                return (e, when: monday.AddDays(nDay) + TimeSpan.Parse(e["time"], CultureInfo.InvariantCulture));
            }).OrderBy(x => x.when).ToList();

            JArray result = new JArray();
            foreach (var (e, when) in events)
            {
                JObject evt = new JObject();
                foreach (string sField in sFields)
                    evt[sField] = e.TryGetValue(sField, out string sValue) ? sValue : "";
                evt["ID"] = e["report_id"] + when.ToString("yyyyMMdd", us);
                evt["datetime"] = when.ToString("yyyy-MM-dd HH:mm:ss", us);
                evt["time"] = when.ToString("HH:mm", us);
                evt["date"] = when.ToString("yyyy.MM.dd", us);
                evt["date2"] = when.ToString("MMM dd , yyyy", us);
                evt["day_of_week"] = when.ToString("ddd", us);
                evt["date_count"] = events.Count(x => x.when.Date == when.Date).ToString();
                result.Add(evt);
            }
            return result;
        }

        private JArray GetSummary()
        {
            return new JArray(ReadWeeklyEvents().Select(e => (e["name"], e["country"])).Distinct()
                .Select(x => new JObject { { "event_name", x.Item1 }, { "country", x.Item2 } }));
        }
    }
}
