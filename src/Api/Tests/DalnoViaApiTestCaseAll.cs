/*
 * Runs a fixed sequence of live calls against the API and builds a text report. Run creates a JSON
 * agent from the stored credentials, then passes the report string through each Test method in
 * turn. Every test appends a banner, the request it makes, and either the reply formatted by
 * responseOutputer or the error message. Each case catches only DalnoViaException, so a network
 * failure or any other exception skips all remaining tests and is recorded once by Run's outer
 * catch.
 */
using System;
using BrisaRel.Api.Agents;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace BrisaRel.Api.Tests
{
    public class DalnoViaApiTestCaseAll
    {
        /// <summary>
        /// Shown in the report through DalnoViaAuth.ToString, which masks the password.
        /// </summary>
        protected DalnoViaAuth auth;
        /// <summary>
        /// Run overwrites this before its tests, so only direct calls to the Test methods use the
        /// agent given to the constructor.
        /// </summary>
        protected DalnoViaApiAgent agent;

        public DalnoViaApiTestCaseAll(DalnoViaAuth auth, DalnoViaApiAgent agent)
        {
            this.auth = auth;
            this.agent = agent;
        }

        public string Run()
        {
            // The report accumulates here; after an error it still holds everything written up to
            // that point.
            string o = "";
            try
            {
                // Print test start
                o = "Tests Started" + "\n";

                // Print used credentials
                o = o + "Trying to use API credentials:" + "\n";
                o = o + auth.ToString() + "\n";

                // Start test cases
                o = o + "Creating Json API Agent..." + "\n";
                agent = new DalnoViaApiJsonAgent(auth);
                // The agent does not override ToString, so this prints its type name.
                o = o + "Created Json API Agent: " + agent.ToString() + "\n";
                
                // Each test takes the report so far and returns it with its own section added, so
                // the calls are chained through o.
                o = TestGetBalance(o);
                o = TestGetTransfer(o);
                o = TestGetTransaction(o);
                o = TestGetHistory(o);
                o = TestGetSoldSubscriptions(o);
                o = TestGetPurchasedSubscriptions(o);
                o = TestGetSubscriptionTransactions(o);                
                o = TestGetCancelSubscription(o);                

            }
            catch (Exception err)
            {
                // Reached for exceptions other than DalnoViaException, such as a WebException from
                // a failed request. The tests after the failing one are then skipped.
                o = o + "Error: " + err.Message + "\n";
            }

            return o;
        }

        /// <summary>
        /// Four cases in one method, each in its own try, so one failing currency does not stop the
        /// next.
        /// </summary>
        public string TestGetBalance(string o)
        {
            o = o + "==================================================" + "\n";
            o = o + "Balance Test Case 1" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Getting All Balances..." + "\n";
                // An empty currency makes GetBalance return the whole reply object, which is
                // printed key by key.
                object response = agent.GetBalance("");

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            o = o + "==================================================" + "\n";
            o = o + "Balance Test Case 2" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Getting USD Balance..." + "\n";
                // With a currency, GetBalance returns a double, or the string "Invalid Currency
                // Provided" when the key is absent. responseOutputer prints either one with
                // ToString.
                object response = agent.GetBalance("USD");
                o = o + "USD: " + "\n";
                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            o = o + "==================================================" + "\n";
            o = o + "Balance Test Case 3" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Getting EUR Balance..." + "\n";
                object response = agent.GetBalance("EUR");
                o = o + "EUR: " + "\n";

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            o = o + "==================================================" + "\n";
            o = o + "Balance Test Case 4" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Getting RUS Balance that is not valid..." + "\n";
                // If the reply has no RUS key, this prints the "Invalid Currency Provided" string.
                // An ERROR status from the server lands in the catch below instead.
                object response = agent.GetBalance("RUS");
                o = o + "RUS: " + "\n";

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            return o;
        }

        public string TestGetTransaction(string o)
        {
            o = o + "==================================================" + "\n";
            o = o + "Find Transaction Test Case 1" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                // Each lookup sends the reference as the transactionId field and prints the fields
                // of the reply object.
                string transactionId = "8LH5AB-6JZS1M-5LQ6HN";
                o = o + "Trying to find transaction with reference number: " + transactionId + "\n";

                object response = agent.GetFindTransaction(transactionId);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            o = o + "==================================================" + "\n";
            o = o + "Find Transaction Test Case 2" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                string transactionId = "5GJEX6-Q73LRK-PPHTHG";
                o = o + "Trying to find transaction with reference number: " + transactionId + "\n";

                object response = agent.GetFindTransaction(transactionId);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            o = o + "==================================================" + "\n";
            o = o + "Find Transaction Test Case 3" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                // An empty reference makes GetFindTransaction send no transactionId field at all,
                // so the outcome depends on the server's answer.
                string transactionId = "";
                o = o + "Trying to find transaction with reference number: " + transactionId + "\n";

                object response = agent.GetFindTransaction(transactionId);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            return o;
        }

        /// <summary>
        /// Sends a live transfer of 1 USD. The amount is sent in the invariant culture's number
        /// format.
        /// </summary>
        public string TestGetTransfer(string o)
        {
            o = o + "==================================================" + "\n";
            o = o + "Transfer Test Case 1" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Trying to transfer money:" + "\n";

                string payeeEmail = "receiver@test.com";
                // The invariant-culture conversion in GetTransfer writes the double 1 as "1".
                double amount = 1;
                string currency = "USD";
                string details = ".NET API Payment";

                // replace payee mail to make transfer payment
                object response = agent.GetTransfer(payeeEmail, amount, currency, details);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }


            return o;
        }

        public string TestGetHistory(string o)
        {
            o = o + "==================================================" + "\n";
            o = o + "History Test Case 1" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Trying to get history without additional parameters" + "\n";

                // The agent replaces null parameters with an empty dictionary, so only the signing
                // fields are sent.
                object response = agent.GetHistory(null);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            o = o + "==================================================" + "\n";
            o = o + "History Test Case 2" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Trying to get history with parameters" + "\n";
                // The ordinal comparer gives the same key order, and so the same hash input, as
                // the dictionaries the agent builds itself.
                SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
                // Values are strings because they are posted and hashed as text.
                parameters.Add("iRowsPerPage", "2");

                object response = agent.GetHistory(parameters);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }
            return o;
        }

        public string TestGetSoldSubscriptions(string o)
        {
            o = o + "==================================================" + "\n";
            o = o + "Sold Subscriptions Test Case 1" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Trying to get sold subscriptions without additional parameters" + "\n";

                object response = agent.GetSoldSubscriptions(null);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }

            o = o + "==================================================" + "\n";
            o = o + "Sold Subscriptions Test Case 2" + "\n";
            o = o + "==================================================" + "\n";
            o = o + "Trying to get sold subscriptions with additional parameters" + "\n";
            try
            {
                SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);

                // The agent adds id, version, account_name, api_id, ts and h to this same
                // dictionary, so after the call it holds those fields too.
                parameters.Add("iCurrentPage", "3");
                parameters.Add("iRowsPerPage", "2");

                object response = agent.GetSoldSubscriptions(parameters);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }
            return o;
        }

        /// <summary>
        /// Follows the sold-subscriptions test, asking for page 4 instead of 3.
        /// </summary>
        public string TestGetPurchasedSubscriptions(string o)
        {
            o = o + "==================================================" + "\n";
            o = o + "Purchased Subscriptions Test Case 1" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Trying to get purchased subscriptions without additional parameters" + "\n";

                object response = agent.GetPurchasedSubscriptions(null);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }
            try
            {
                o = o + "==================================================" + "\n";
                o = o + "Purchased Subscriptions Test Case 2" + "\n";
                o = o + "==================================================" + "\n";
                o = o + "Trying to get purchased subscriptions with additional parameters" + "\n";
                SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);

                parameters.Add("iCurrentPage", "4");
                parameters.Add("iRowsPerPage", "2");

                object response = agent.GetPurchasedSubscriptions(parameters);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }
            return o;
        }

        public string TestGetSubscriptionTransactions(string o)
        {
            // This test has a single case and writes no banner. Its first line has no trailing
            // newline, so the reply starts on the same report line.
            try
            {
                o = o + "Trying to get subscription transactions";

                SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
                // The reference goes in the sReferenceNumber field, and the agent signs it along
                // with the fixed fields.
                parameters.Add("sReferenceNumber", "S-5A4CZ9-DP6TC4-YPB3"); //Here Place Subscription Reference Number

                object response = agent.GetSubscriptionTransactions(parameters);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }
            return o;
        }

        public string TestGetCancelSubscription(string o)
        {
            o = o + "==================================================" + "\n";
            o = o + "Cancel Subscription Test Case 1" + "\n";
            o = o + "==================================================" + "\n";
            try
            {
                o = o + "Trying to get cancel subscription" + "\n";

                SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
                // Uses the same field name as the subscription-transactions query but posts to the
                // cancelSubscription action.
                parameters.Add("sReferenceNumber", "S-BVALKQ-KCHHJ8-6E7Z"); //Here Place Subscription Reference ID

                object response = agent.GetCancelSubscription(parameters);

                o = responseOutputer(response, o);
            }
            catch (DalnoViaException err)
            {
                o = o + "Error: " + err.Message + "\n";
            }
            return o;
        }
        /// <summary>
        /// Like the tests, this appends to o and returns it rather than changing any shared state.
        /// </summary>
        protected string responseOutputer(object response, string o)
        {
            // A JObject is listed one top-level key per line. Nested objects or arrays are written
            // as their JSON text, which may span several lines.
            if (response is JObject)
            {
                foreach (KeyValuePair<string, JToken> kvp in (JObject)response)
                {
                    o = o + kvp.Key + " : " + kvp.Value + "\n";
                }
            }
            else
            {
                // Covers the double and message-string results of GetBalance. response is not null
                // here, because checkError rejects a null reply.
                o = o + response.ToString() + "\n";
            }

            return o;
        }
    }
}
