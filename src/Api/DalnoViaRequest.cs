/*
 * Sends HTTP requests with a fixed User-Agent and decodes the whole reply body as UTF-8. For a
 * POST, every dictionary entry is copied in the dictionary's order into a form-encoded body. HTTP
 * or network failures surface as WebException from WebClient.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using System.Collections.Specialized;

namespace BrisaRel.Api
{
    public static class DalnoViaRequest
    {
        private const string userAgent = "DalnoVia.Net Api";

        public static string HttpGetRequest(string url)
        {
            using (WebClient wb = new WebClient())
            {
                wb.Headers.Add("User-Agent", userAgent);
                byte[] response = wb.DownloadData(url);

                return Encoding.UTF8.GetString(response);
            }
        }


        public static string HttpPostRequest(string url, SortedDictionary<string, string> data)
        {
            using (WebClient wb = new WebClient())
            {
                NameValueCollection options = new NameValueCollection();

                wb.Headers.Add("User-Agent", userAgent);

                foreach (KeyValuePair<string, string> kvp in data)
                {
                    options.Add(kvp.Key, kvp.Value);
                }

                // UploadValues posts with the form-urlencoded content type and blocks until the
                // whole reply has been read.
                byte[] response = wb.UploadValues(url, options);

                return Encoding.UTF8.GetString(response);
            }
        }
    }
}
