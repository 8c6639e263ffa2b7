using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrisaRel.Api;
using BrisaRel.Api.Agents;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrisaRel.Tests
{
    public class ApiAgentTests : StandInTest
    {
        /// <summary>
        /// Builds a one-entry, ordinal-sorted parameter set that a test may extend, as the paging
        /// test does when it adds iCurrentPage.
        /// </summary>
        protected SortedDictionary<string, string> fields(string key, string value)
        {
            SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
            parameters.Add(key, value);
            return parameters;
        }

        [Fact]
        public void BalanceGivesAllOneOrAnInvalidCurrency()
        {
            JObject all = (JObject)agent.GetBalance("");
            Assert.Equal(80.25, (double)all["EUR"]);
            Assert.Equal(250.5, agent.GetBalance("USD"));
            Assert.Equal("Invalid Currency Provided", agent.GetBalance("RUS"));
        }

        [Fact]
        public void TransferLowersTheBalanceAndIsFoundUnlessItIsTooLarge()
        {
            JObject sent = (JObject)agent.GetTransfer("receiver@test.com", 10, "USD", "Test payment");
            Assert.Equal(240.5, agent.GetBalance("USD"));
            JObject found = (JObject)agent.GetFindTransaction((string)sent["transactionId"]);
            Assert.Equal("receiver@test.com", (string)found["payeeEmail"]);

            DalnoViaException err = Assert.Throws<DalnoViaException>(() => agent.GetTransfer("receiver@test.com", 1000, "USD", "Test payment"));
            Assert.Equal("Insufficient funds", err.Message);

            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
            try
            {
                agent.GetTransfer("receiver@test.com", 0.5, "USD", "Test payment");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(240.0, agent.GetBalance("USD"));
        }

        [Fact]
        public void FindTransactionWithAnEmptyReferenceRaisesTheServiceError()
        {
            DalnoViaException err = Assert.Throws<DalnoViaException>(() => agent.GetFindTransaction(""));
            Assert.Equal("Transaction ID is required", err.Message);
        }

        [Fact]
        public void HistoryWithAndWithoutPaging()
        {
            Assert.Equal(3, ((JArray)((JObject)agent.GetHistory(null))["transactions"]).Count);
            SortedDictionary<string, string> paging = fields("iRowsPerPage", "2");
            Assert.Equal(2, ((JArray)((JObject)agent.GetHistory(paging))["transactions"]).Count);
            // Page 2 at two rows per page skips (2 − 1) × 2 = 2 of the newest-first rows, leaving
            // only the oldest.
            paging["iCurrentPage"] = "2";
            Assert.Single((JArray)((JObject)agent.GetHistory(paging))["transactions"]);
        }

        [Fact]
        public void SoldAndPurchasedSubscriptions()
        {
            JObject sold = (JObject)agent.GetSoldSubscriptions(null);
            Assert.Equal("S-5A4CZ9-DP6TC4-YPB3", (string)sold["subscriptions"].Single()["sReferenceNumber"]);
            JObject purchased = (JObject)agent.GetPurchasedSubscriptions(fields("iRowsPerPage", "1"));
            Assert.Equal("S-BVALKQ-KCHHJ8-6E7Z", (string)purchased["subscriptions"].Single()["sReferenceNumber"]);
        }

        [Fact]
        public void SubscriptionTransactionsGiveItsPayments()
        {
            JObject reply = (JObject)agent.GetSubscriptionTransactions(fields("sReferenceNumber", "S-5A4CZ9-DP6TC4-YPB3"));
            Assert.Equal(new[] { "Q2W7RT-0KD3LP-7TY2MX", "H8N4ZC-3VB6QE-1RJ5UW" }, reply["transactions"].Select(t => (string)t["transactionId"]));
        }

        [Fact]
        public void CancelSubscriptionSucceedsOnce()
        {
            JObject reply = (JObject)agent.GetCancelSubscription(fields("sReferenceNumber", "S-BVALKQ-KCHHJ8-6E7Z"));
            Assert.Equal("canceled", (string)reply["state"]);
            Assert.Throws<DalnoViaException>(() => agent.GetCancelSubscription(fields("sReferenceNumber", "S-BVALKQ-KCHHJ8-6E7Z")));
        }

        [Fact]
        public void AWrongApiPasswordIsRefused()
        {
            DalnoViaApiJsonAgent wrong = new DalnoViaApiJsonAgent(new DalnoViaAuth("brisarel-demo", "demo-api-id", "wrong-password"));
            wrong.SetUrl(agent.GetUrl());
            DalnoViaException err = Assert.Throws<DalnoViaException>(() => wrong.GetBalance(""));
            Assert.Equal("Invalid request signature", err.Message);
        }
    }
}
