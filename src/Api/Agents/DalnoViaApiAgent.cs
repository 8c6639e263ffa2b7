/*
 * Declares the calls a DalnoVia API client offers: accessors for the version and endpoint URL, a
 * balance lookup, a transaction search, a transfer, and history and subscription queries. The
 * queries take dictionaries the caller builds, and every call returns the parsed reply as object.
 */
using System.Collections.Generic;

namespace BrisaRel.Api.Agents
{
    public interface DalnoViaApiAgent
    {
        string GetVersion();
        void SetUrl(string url);
        string GetUrl();

        object GetBalance(string currency);

        object GetFindTransaction(string transactionId);

        object GetTransfer(string payeeEmail, double amount, string currency, string details);

        object GetHistory(SortedDictionary<string, string> parameters);

        object GetSoldSubscriptions(SortedDictionary<string, string> parameters);

        object GetPurchasedSubscriptions(SortedDictionary<string, string> parameters);

        object GetSubscriptionTransactions(SortedDictionary<string, string> parameters);
        object GetCancelSubscription(SortedDictionary<string, string> parameters);
        
    }
}
