using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text.RegularExpressions;
using BrisaRel.Api.Tests;
using Xunit;

namespace BrisaRel.Tests
{
    public class ReportTests : StandInTest
    {
        [Fact]
        public void RunReportsEveryCallAgainstTheDefaultEndpoint()
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            RemoteCertificateValidationCallback validation = ServicePointManager.ServerCertificateValidationCallback;
            WebRequest.DefaultWebProxy = new WebProxy(baseUrl);
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate != null && certificate.GetCertHashString() == server.Certificate.GetCertHashString();
            string report;
            try
            {
                report = new DalnoViaApiTestCaseAll(auth, agent).Run();
            }
            finally
            {
                // Both process-wide settings are put back in finally, so a failing report cannot
                // leave the proxy or the callback in place for later tests.
                WebRequest.DefaultWebProxy = proxy;
                ServicePointManager.ServerCertificateValidationCallback = validation;
            }

            foreach (string banner in new[] { "Balance Test Case 4", "Transfer Test Case 1", "Find Transaction Test Case 3", "History Test Case 2",
                "Sold Subscriptions Test Case 2", "Purchased Subscriptions Test Case 2", "Trying to get subscription transactions", "Cancel Subscription Test Case 1" })
                Assert.Contains(banner, report);
            Assert.Contains("USD : 250.5\nEUR : 80.25\n", report);
            Assert.Contains("RUS: \nInvalid Currency Provided\n", report);
            string reference = Regex.Match(report, "Trying to transfer money:\nstatus : OK\ntransactionId : ([A-Z0-9]{6}-[A-Z0-9]{6}-[A-Z0-9]{6})\n").Groups[1].Value;
            Assert.Contains("\"transactionId\": \"" + reference + "\"", report);
            Assert.Contains("8LH5AB-6JZS1M-5LQ6HN\nstatus : OK\ntransactionId : 8LH5AB-6JZS1M-5LQ6HN\n", report);
            Assert.Contains("\"sReferenceNumber\": \"S-5A4CZ9-DP6TC4-YPB3\"", report);
            Assert.Contains("sReferenceNumber : S-BVALKQ-KCHHJ8-6E7Z\n", report);
            // The report must hold exactly these two error lines, in this order, and no other.
            Assert.Equal(new[] { "Error: Transaction not found", "Error: Transaction ID is required" }, Regex.Matches(report, "Error: .*").Select(m => m.Value));
        }
    }
}
