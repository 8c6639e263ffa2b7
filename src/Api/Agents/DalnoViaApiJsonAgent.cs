/*
 * Each public call chooses an action name and puts its arguments in an ordinal-sorted dictionary,
 * then hands that dictionary to getResponse. buildQuery adds the id, version, account, api id and
 * timestamp fields to it and signs them, and DalnoViaRequest posts it. The raw reply goes through
 * parseResponse and checkError, so callers get a Newtonsoft JObject; a single-currency balance
 * gives a double or a message string instead. The agent keeps only its credentials, version and
 * base URL, and SetUrl changes the target for later calls.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace BrisaRel.Api.Agents
{
    /// <summary>
    /// Signs every request with a SHA-256 hash and posts it as form fields to url + action. A JSON
    /// reply whose status is "ERROR" becomes a DalnoViaException.
    /// </summary>
    public class DalnoViaApiJsonAgent : DalnoViaApiAgent
    {
        /// <summary>
        /// Read on every request: the account name and api id are sent as fields, while the api
        /// password goes only into the hash.
        /// </summary>
        protected DalnoViaAuth auth;

        protected string version = "1.3";
        /// <summary>
        /// getResponse appends the action name directly to this base, so a value given to SetUrl
        /// needs its trailing slash.
        /// </summary>
        protected string url = "https://www.dalnovia.com/api/json/";
        
        public DalnoViaApiJsonAgent(DalnoViaAuth auth)
        {
            this.auth = auth;
        }

        public string GetVersion()
        {
            return version;
        }

        public void SetUrl(string url)
        {
            this.url = url;
        }

        public string GetUrl()
        {
            return url;
        }

        public object GetBalance(string currency)
        {
            SortedDictionary<string, string> parameters;
            // With an empty or null currency the request carries no currency field, and the whole
            // parsed reply is returned at the end.
            if (string.IsNullOrEmpty(currency))
                parameters = null;
            else
            {
                parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
                parameters.Add("currency", currency);
            }

            string response = getResponse("balance", parameters);
            object parsed_response = parseResponse(response);

            // For one currency, the method searches the reply object for a key equal to the code,
            // e.g. "USD". A missing key returns the message string rather than throwing, so
            // callers must check the returned type.
            if (!string.IsNullOrEmpty(currency))
            {
                try
                {
                    JToken value;
                    if (((JObject)parsed_response).TryGetValue(currency, out value))
                    {
                        // This cast throws if the value is not numeric. The exception is rewrapped
                        // below as a DalnoViaException.
                        return (double) value;
                    }

                    return "Invalid Currency Provided";
                }
                catch (Exception err)
                {
                    throw new DalnoViaException(err.Message);
                }
            }

            return parsed_response;
        }

        public object GetFindTransaction(string transactionId)
        {
            SortedDictionary<string, string> parameters;
            // As in GetBalance, an empty id sends the request with no transactionId field.
            if (string.IsNullOrEmpty(transactionId))
                parameters = null;
            else
            {
                parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
                parameters.Add("transactionId", transactionId);
            }

            string response = getResponse("findTransaction", parameters);
            object parsed_response = parseResponse(response);

            return parsed_response;
        }


        public object GetTransfer(string payeeEmail, double amount, string currency, string details)
        {
            SortedDictionary<string, string> parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);

            parameters.Add("payeeEmail", payeeEmail.ToString());
            // The invariant culture keeps the decimal point fixed: 1.5 becomes "1.5" even where
            // the current culture would write "1,5". The hash is then computed over the same text
            // that is posted.
            parameters.Add("amount", amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            parameters.Add("currency", currency.ToString());
            parameters.Add("details", details.ToString());

            string response = getResponse("transfer", parameters);
            object parsed_response = parseResponse(response);

            return parsed_response;
        }


        /// <summary>
        /// A caller-supplied dictionary goes straight to buildQuery, which adds the signing fields
        /// to that same instance. The hash follows that dictionary's own comparer for key order.
        /// Null is allowed and is replaced in getResponse.
        /// </summary>
        public object GetHistory(SortedDictionary<string, string> parameters)
        {
            string response = getResponse("history", parameters);
            object parsed_response = parseResponse(response);

            return parsed_response;
        }

        public object GetSoldSubscriptions(SortedDictionary<string, string> parameters)
        {
            string response = getResponse("soldSubscriptions", parameters);
            object parsed_response = parseResponse(response);

            return parsed_response;
        }

        public object GetPurchasedSubscriptions(SortedDictionary<string, string> parameters)
        {
            string response = getResponse("purchasedSubscriptions", parameters);
            object parsed_response = parseResponse(response);

            return parsed_response;
        }

        public object GetSubscriptionTransactions(SortedDictionary<string, string> parameters)
        {
            string response = getResponse("subscriptionTransactions", parameters);
            object parsed_response = parseResponse(response);

            return parsed_response;
        }

        public object GetCancelSubscription(SortedDictionary<string, string> parameters)
        {
            string response = getResponse("cancelSubscription", parameters);
            object parsed_response = parseResponse(response);

            return parsed_response;
        }

        protected string generateId()
        {
            // Gives the first thirteen characters of a new GUID string: eight hex digits, a hyphen
            // and four hex digits.
            return DalnoViaUtil.Uniqid("", false);
        }

        /// <summary>
        /// Expects a non-null dictionary; getResponse supplies an empty one when a caller passes
        /// null. Any caller field named id, version, account_name, api_id or ts is overwritten.
        /// </summary>
        protected SortedDictionary<string, string> buildQuery(SortedDictionary<string, string> data = null)
        {
            data["id"] = generateId();
            data["version"] = version;
            data["account_name"] = auth.AccountName;
            data["api_id"] = auth.ApiId;
            data["ts"] = DalnoViaUtil.Time().ToString();
            data.Remove("h");

            List<string> aux = new List<string>();
            // Values are taken in the dictionary's key order. For example, the keys {account_name,
            // api_id, currency, id, ts, version} produce the string pass|name|apiId|USD|id|ts|1.3.
            // A previous call's "h" field is removed above and the new one is added afterwards, so it
            // is not part of its own hash.
            foreach (KeyValuePair<string, string> kvp in data)
            {
                aux.Add(kvp.Value);
            }

            // The password leads the joined string but is never sent as a field. The result is 64
            // lowercase hex characters.
            data["h"] = DalnoViaUtil.GetHashSha256(auth.ApiPass + "|" + string.Join("|", aux.ToArray()));

            return data;
        }

        protected string getResponse(string action, SortedDictionary<string, string> data)
        {
            if (data == null)
            {
                data = new SortedDictionary<string, string>(StringComparer.Ordinal);
            }

            // Plain concatenation: with the default base this gives the base followed by
            // "balance", "history" and so on.
            string req_url = url + action;
            data = buildQuery(data);

            // Network and HTTP failures from WebClient propagate unwrapped, because neither this
            // method nor the public callers catch them.
            string response = DalnoViaRequest.HttpPostRequest(req_url, data);

            return response;
        }

        /// <summary>
        /// Any parse or status failure is rethrown as DalnoViaException, carrying only the message
        /// text.
        /// </summary>
        protected object parseResponse(string response)
        {
            object parsed_response = null;

            try
            {
                // Without a target type, a JSON object deserializes to a JObject; checkError
                // rejects anything else.
                parsed_response = JsonConvert.DeserializeObject(response);
                
                checkError(parsed_response);

            }
            catch (Exception err)
            {
                throw new DalnoViaException(err.Message);
            }

            return parsed_response;
        }

        protected void checkError(object response)
        {
            try
            {
                if (response != null)
                {
                    // A reply that is JSON but not an object fails this cast, and the failure
                    // surfaces as a DalnoViaException.
                    JObject JsonObj = (JObject)response;
                    JToken value;
                    // A reply counts as failed only when status is exactly "ERROR"; any other
                    // status passes, and the object goes back to the caller.
                    JsonObj.TryGetValue("status", out value);
                    if (value.ToString().Equals("ERROR"))
                        throw new DalnoViaException(JsonObj["error_message"].ToString());
                }
                else
                {
                    throw new DalnoViaException("Invalid Response Format");
                }
            }
            catch (Exception err)
            {
                throw new DalnoViaException(err.Message);
            }
        }
    }
}
