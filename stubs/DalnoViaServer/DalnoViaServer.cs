// Stand-in for the DalnoVia payment service, which cannot be reached from here. It is not the real
// service: a small replacement written from what BrisaRel sends and reads, holding one account from
// account.json in memory, so that the library can be run and tested on this machine.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrisaRel.Stubs
{
    /// <summary>
    /// Answers the JSON API and the SCI checkout page over HTTP on 127.0.0.1, and over TLS as
    /// www.dalnovia.com inside a CONNECT tunnel when it is used as an https proxy.
    /// </summary>
    public class DalnoViaServer
    {
        protected const string host = "www.dalnovia.com";

        protected TcpListener listener;
        protected JObject account;
        protected X509Certificate2 certificate;
        protected string certificateFile;

        public DalnoViaServer(int port)
        {
            account = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "account.json")));
            listener = new TcpListener(IPAddress.Loopback, port);

            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());
                certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
        }

        public static void Main(string[] args)
        {
            DalnoViaServer server = new DalnoViaServer(args.Length > 0 ? int.Parse(args[0]) : 8999);
            server.Start();
            Console.WriteLine("DalnoVia stand-in listening on http://127.0.0.1:" + server.Port);
            Console.WriteLine("certificate: " + server.CertificateFile);
            Thread.Sleep(Timeout.Infinite);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public X509Certificate2 Certificate
        {
            get { return certificate; }
        }

        public string CertificateFile
        {
            get { return certificateFile; }
        }

        public void Start()
        {
            listener.Start();
            certificateFile = Path.Combine(Path.GetTempPath(), "dalnovia-" + Port + ".pem");
            File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
            Task.Run(acceptLoop);
        }

        public void Stop()
        {
            listener.Stop();
            File.Delete(certificateFile);
        }

        protected async Task acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() =>
                {
                    using (client)
                    {
                        try
                        {
                            serve(client.GetStream(), false);
                        }
                        catch (Exception err)
                        {
                            Console.Error.WriteLine("stand-in: " + err.Message);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Reads one request and writes one reply with Connection: close. A CONNECT opens TLS on the
        /// same stream and serves the one request inside it.
        /// </summary>
        protected void serve(Stream stream, bool tunnelled)
        {
            string[] lines = readHead(stream).Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            int length = 0;
            foreach (string line in lines.Skip(1))
            {
                string[] header = line.Split(':', 2);
                if (header[0].Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(header[1].Trim());
                if (header[0].Equals("Expect", StringComparison.OrdinalIgnoreCase))
                    write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }

            if (requestLine[0] == "CONNECT" && !tunnelled)
            {
                write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (SslStream ssl = new SslStream(stream))
                {
                    ssl.AuthenticateAsServer(certificate);
                    serve(ssl, true);
                }
                return;
            }

            byte[] body = new byte[length];
            stream.ReadExactly(body);

            // A request through a proxy carries an absolute URL; the path is all that counts.
            Uri uri = new Uri(new Uri("http://" + host), requestLine[1]);
            NameValueCollection fields = HttpUtility.ParseQueryString(requestLine[0] == "POST" ? Encoding.UTF8.GetString(body) : uri.Query);

            string status = "200 OK";
            string type = "text/plain";
            string reply;
            int api = uri.AbsolutePath.IndexOf("/api/json/");
            if (api >= 0)
            {
                lock (account)
                {
                    reply = answerApi(uri.AbsolutePath.Substring(api + "/api/json/".Length), fields).ToString(Formatting.None);
                }
                type = "application/json";
            }
            else if (uri.AbsolutePath.EndsWith("/payments/request"))
                reply = answerSci(fields);
            else
            {
                status = "404 Not Found";
                reply = "Not found\n";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            write(stream, "HTTP/1.1 " + status + "\r\nContent-Type: " + type + "; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(bytes);
            stream.Flush();
        }

        protected static string readHead(Stream stream)
        {
            List<byte> head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 4] != '\r' || head[head.Count - 3] != '\n' || head[head.Count - 2] != '\r' || head[head.Count - 1] != '\n')
            {
                int next = stream.ReadByte();
                if (next < 0)
                    throw new IOException("connection closed before the request's head ended");
                head.Add((byte)next);
            }
            return Encoding.ASCII.GetString(head.ToArray(), 0, head.Count - 4);
        }

        protected static void write(Stream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text));
            stream.Flush();
        }

        /// <summary>
        /// Checks the account, the API id and the signature h, then answers the action from the
        /// account held in memory.
        /// </summary>
        protected JObject answerApi(string action, NameValueCollection fields)
        {
            if (fields["account_name"] != (string)account["account_name"] || fields["api_id"] != (string)account["api_id"])
                return fail("Invalid API credentials");

            IEnumerable<string> signed = fields.AllKeys.Where(k => k != "h").OrderBy(k => k, StringComparer.Ordinal).Select(k => fields[k]);
            string text = (string)account["api_password"] + "|" + string.Join("|", signed);
            if (fields["h"] != Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))))
                return fail("Invalid request signature");

            JArray transactions = (JArray)account["transactions"];
            JToken subscription = account["subscriptions"].FirstOrDefault(s => (string)s["sReferenceNumber"] == fields["sReferenceNumber"]);
            JObject reply = new JObject();
            reply["status"] = "OK";
            switch (action)
            {
                case "balance":
                    reply.Merge(account["balances"]);
                    return reply;
                case "transfer":
                    return transfer(fields, reply);
                case "findTransaction":
                    JToken found = transactions.FirstOrDefault(t => (string)t["transactionId"] == fields["transactionId"]);
                    if (found == null)
                        return fail(fields["transactionId"] == null ? "Transaction ID is required" : "Transaction not found");
                    reply.Merge(found);
                    return reply;
                case "history":
                    return page(reply, "transactions", transactions.OrderByDescending(t => (string)t["date"], StringComparer.Ordinal), fields);
                case "soldSubscriptions":
                    return page(reply, "subscriptions", account["subscriptions"].Where(s => (string)s["role"] == "sold"), fields);
                case "purchasedSubscriptions":
                    return page(reply, "subscriptions", account["subscriptions"].Where(s => (string)s["role"] == "purchased"), fields);
                case "subscriptionTransactions":
                    if (subscription == null)
                        return fail("Subscription not found");
                    reply["transactions"] = new JArray(transactions.Where(t => (string)t["sReferenceNumber"] == fields["sReferenceNumber"]));
                    return reply;
                case "cancelSubscription":
                    if (subscription == null)
                        return fail("Subscription not found");
                    if ((string)subscription["state"] != "active")
                        return fail("Subscription is already canceled");
                    subscription["state"] = "canceled";
                    reply.Merge(subscription);
                    return reply;
                default:
                    return fail("Unknown action");
            }
        }

        protected JObject transfer(NameValueCollection fields, JObject reply)
        {
            string currency = fields["currency"] ?? "";
            JToken balance = account["balances"][currency];
            decimal amount;
            if (balance == null)
                return fail("Invalid currency");
            if (!decimal.TryParse(fields["amount"], NumberStyles.Float, CultureInfo.InvariantCulture, out amount) || amount <= 0)
                return fail("Invalid amount");
            if (amount > (decimal)balance)
                return fail("Insufficient funds");

            account["balances"][currency] = (decimal)balance - amount;
            JObject transaction = new JObject();
            transaction["transactionId"] = newReference();
            transaction["date"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            transaction["type"] = "transfer";
            transaction["payeeEmail"] = fields["payeeEmail"];
            transaction["amount"] = amount;
            transaction["currency"] = currency;
            transaction["details"] = fields["details"];
            ((JArray)account["transactions"]).Add(transaction);
            reply.Merge(transaction);
            return reply;
        }

        /// <summary>
        /// iCurrentPage counts from 1; without iRowsPerPage one page holds every row.
        /// </summary>
        protected static JObject page(JObject reply, string name, IEnumerable<JToken> rows, NameValueCollection fields)
        {
            List<JToken> all = rows.ToList();
            int size = all.Count;
            int current = 1;
            if ((fields["iRowsPerPage"] != null && (!int.TryParse(fields["iRowsPerPage"], out size) || size < 1))
                || (fields["iCurrentPage"] != null && (!int.TryParse(fields["iCurrentPage"], out current) || current < 1)))
                return fail("Invalid paging parameters");
            reply[name] = new JArray(all.Skip((current - 1) * size).Take(size));
            return reply;
        }

        protected static JObject fail(string message)
        {
            JObject reply = new JObject();
            reply["status"] = "ERROR";
            reply["error_message"] = message;
            return reply;
        }

        /// <summary>
        /// A checkout page with a new reference and every field but the password, or an error line
        /// when the store's credentials do not match.
        /// </summary>
        protected string answerSci(NameValueCollection fields)
        {
            if (fields["store_id"] != (string)account["store_id"] || fields["security_password"] != (string)account["store_password"])
                return "ERROR: Invalid store credentials\n";

            StringBuilder page = new StringBuilder("DalnoVia checkout\nreference: " + newReference() + "\n");
            foreach (string key in fields.AllKeys.Where(k => k != "security_password"))
                page.Append(key + ": " + fields[key] + "\n");
            return page.ToString();
        }

        protected static string newReference()
        {
            const string symbols = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return string.Join("-", Enumerable.Range(0, 3).Select(g => new string(Random.Shared.GetItems(symbols.ToCharArray(), 6))));
        }
    }
}
