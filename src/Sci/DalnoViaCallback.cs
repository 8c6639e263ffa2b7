/*
 * Adds the store id, store password and version to the caller's form fields, posts them to the
 * payment request URL, and returns the reply body decoded as UTF-8. The store credentials and
 * version are fixed at construction; only the URL can change, through SetUrl.
 */
using System.Net;
using System.Collections.Specialized;
using System.Text;

namespace BrisaRel.Sci
{
    public class DalnoViaCallback
    {
        private const string userAgent = "DalnoVia.NET Sci";

        protected string storeId;
        protected string storePassword;

        protected string url = "https://www.dalnovia.com/payments/request";
        protected string version = "1.3";

        public DalnoViaCallback(string storeId, string storePassword)
        {
            this.storeId = storeId;
            this.storePassword = storePassword;
        }

        public string GetStoreId()
        {
            return storeId;
        }

        public string GetStorePassword()
        {
            return storePassword;
        }

        public string GetUrl()
        {
            return url;
        }

        public void SetUrl(string url)
        {
            this.url = url;
        }

        public string GetVersion()
        {
            return version;
        }

        public string GetResponse(NameValueCollection data)
        {
            using (WebClient wb = new WebClient())
            {
                // The caller's collection is changed in place, and Add appends rather than
                // replacing. Passing the same collection twice therefore sends each of these keys
                // with two comma-joined values.
                data.Add("store_id", storeId);
                data.Add("security_password", storePassword);
                data.Add("v", version);

                wb.Headers.Add("User-Agent", userAgent);

                byte[] response = wb.UploadValues(url, data);

                return Encoding.UTF8.GetString(response);
            }
        }
    }
}
