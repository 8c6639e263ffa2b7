/*
 * Runs the library once: it prints the report of DalnoViaApiTestCaseAll, built from API
 * credentials and a JSON agent. It then sends a small order through the SCI callback with store
 * credentials and prints the reply, and finally prints the payment verify hash over three payment
 * fields.
 */
using System;
using System.Collections.Specialized;
using BrisaRel.Api;
using BrisaRel.Api.Agents;
using BrisaRel.Api.Tests;
using BrisaRel.Sci;

namespace BrisaRel.Example
{
    /// <summary>
    /// Uses the library at the default DalnoVia URLs, with the credentials that the stand-in in
    /// stubs/DalnoViaServer is seeded with.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            DalnoViaAuth auth = new DalnoViaAuth("brisarel-demo", "demo-api-id", "demo-api-password");
            DalnoViaApiAgent agent = new DalnoViaApiJsonAgent(auth);
            Console.WriteLine(new DalnoViaApiTestCaseAll(auth, agent).Run());

            DalnoViaCallback callback = new DalnoViaCallback("demo-store", "demo-store-password");
            NameValueCollection order = new NameValueCollection();
            order.Add("amount", "25.00");
            order.Add("currency", "USD");
            order.Add("item_name", "Order 1002");
            Console.WriteLine(callback.GetResponse(order));

            NameValueCollection payment = new NameValueCollection();
            payment.Add("status", "paid");
            payment.Add("amount", "25.00");
            payment.Add("currency", "USD");
            // DalnoViaUtilTests checks that the fields go in ordinal key order, so here the values
            // are hashed as 25.00, USD, paid (amount, currency, status).
            Console.WriteLine("SCI payment hash: " + DalnoViaUtil.GetSciPaymentVerifyHash("demo-store-password", payment));
        }
    }
}
